namespace Valvavan.Infrastructure
{
    /// <summary>
    /// First byte of a packet the key sends on its own; BleUtils.IsEvent tells these apart from
    /// replies.
    /// </summary>
    public enum BleEventCode : byte
    {
        /// <summary> Param 1: the RSSI the key measures, as a signed byte. </summary>
        Rssi = 0xA1,
        /// <summary> Param 1: the button press code. </summary>
        ButtonPressed = 0xA2,
    }
}
