namespace Valvavan.Infrastructure
{
    /// <summary>
    /// First byte of a request to the key; the reply starts with the same byte, then a status
    /// byte (0 ok, 1 no data, 2 failed), then the reply data. Codes stay below 0xA0: the event range
    /// starts there and fragments start at 0xE0.
    /// </summary>
    public enum BleMessageCode : byte
    {
        GetProperties = 0x10,
        Notification = 0x11,
        HidInput = 0x12,
        GetOtp = 0x13,
        StorageLookupKey = 0x14,
        BoostRssiEvents = 0x15,
        SystemAction = 0x16,

        StorageUsage = 0x20,
        StorageRead = 0x21,
        StorageWrite = 0x22,
        StorageDelete = 0x23,
        StorageDeleteAll = 0x24,
        StorageFirst = 0x25,
        StorageNext = 0x26,
        StorageLookupFirst = 0x27,
        StorageLookupNext = 0x28,
    }
}
