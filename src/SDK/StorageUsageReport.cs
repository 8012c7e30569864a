namespace Valvavan.SDK
{
    /// <summary> Space of the key's storage in bytes, and the number of records it holds. </summary>
    public class StorageUsageReport
    {
        public int TotalSpace { get; }
        public int FreeSpace { get; }
        public int RecordCount { get; }

        public StorageUsageReport(int totalSpace, int freeSpace, int recordCount)
        {
            TotalSpace = totalSpace;
            FreeSpace = freeSpace;
            RecordCount = recordCount;
        }
    }
}
