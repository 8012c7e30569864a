namespace Valvavan.SDK
{
    /// <summary> Settings a UI could send to a key; this daemon sends none. </summary>
    public class BleDeviceSettings
    {
    }
}
