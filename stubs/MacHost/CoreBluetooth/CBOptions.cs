// Stand-in for CoreBluetooth's connection and scanning option classes (macOS). The simulation
// always notifies disconnections and never reports duplicates, so the values are only kept.
namespace CoreBluetooth
{
    public class PeripheralConnectionOptions
    {
        public bool NotifyOnDisconnection { get; set; }
    }

    public class PeripheralScanningOptions
    {
        public bool AllowDuplicatesKey { get; set; }
    }
}
