namespace Valvavan.Infrastructure
{
    /// <summary> The user action that triggers a HID setting; stored as byte 4 of the record. </summary>
    public enum HidUserAction : byte
    {
        Unknown = 0,
    }
}
