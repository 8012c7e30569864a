// Stand-in for CoreBluetooth's CBCentralManagerDelegate (macOS): the callbacks through which the
// central manager reports the adapter state, discovered keys and link changes to the daemon.
using Foundation;

namespace CoreBluetooth
{
    public class CBCentralManagerDelegate
    {
        public virtual void WillRestoreState(CBCentralManager central, NSDictionary dict)
        {
        }

        public virtual void UpdatedState(CBCentralManager central)
        {
        }

        public virtual void DiscoveredPeripheral(CBCentralManager central, CBPeripheral peripheral, NSDictionary advertisementData, NSNumber RSSI)
        {
        }

        public virtual void ConnectedPeripheral(CBCentralManager central, CBPeripheral peripheral)
        {
        }

        public virtual void DisconnectedPeripheral(CBCentralManager central, CBPeripheral peripheral, NSError error)
        {
        }

        public virtual void FailedToConnectPeripheral(CBCentralManager central, CBPeripheral peripheral, NSError error)
        {
        }
    }
}
