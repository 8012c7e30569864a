namespace Valvavan.Infrastructure
{
    /// <summary> What a HID setting of the key types; stored as the first byte of the record. </summary>
    public enum HidDataType : byte
    {
        Unknown = 0,
    }
}
