namespace Valvavan.SDK
{
    /// <summary>
    /// Handler of passkey request for displaying on device / manual input
    /// </summary>
    /// <param name="token">Token for passing on SetDeviceBondingPasskey method</param>
    public delegate void DeviceBongingPasskeyRequestedHandler(IBleConnectionManager sender, ulong token);
}
