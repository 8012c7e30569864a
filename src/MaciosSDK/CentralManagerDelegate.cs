/*
 * Turns CoreBluetooth central-manager delegate callbacks into .NET events that
 * BleConnectionManager subscribes to in Start. Each override wraps its arguments in an event-args
 * object and raises the matching event with the delegate as sender, dropping the central manager
 * argument; with no subscriber, the callback does nothing.
 */
using System;
using Foundation;
using CoreBluetooth;

namespace Valvavan.MaciosSDK
{
    /// <summary>
    /// BleConnectionManager.Start creates one instance, so each central manager has its own set of
    /// subscribers.
    /// </summary>
    public class CentralManagerDelegate : CBCentralManagerDelegate
    {

        public event EventHandler<EventArgs> UpdatedStateEvent;
        public event EventHandler<CBDiscoveredPeripheralEventArgs> DiscoveredPeripheralEvent;
        public event EventHandler<CBPeripheralEventArgs> ConnectedPeripheralEvent;
        public event EventHandler<CBPeripheralErrorEventArgs> DisconnectedPeripheralEvent;
        public event EventHandler<CBPeripheralErrorEventArgs> FailedToConnectPeripheralEvent;
        public event EventHandler<CBWillRestoreEventArgs> WillRestoreStateEvent;

        /// <summary>
        /// Only the restore dictionary is forwarded; the manager reloads known devices from its own
        /// database instead of reading it.
        /// </summary>
        public override void WillRestoreState(CBCentralManager central, NSDictionary dict)
        {
            WillRestoreStateEvent?.Invoke(this, new CBWillRestoreEventArgs(dict));
        }

        public override void UpdatedState(CBCentralManager central)
        {
            UpdatedStateEvent?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// RSSI may be null here; the manager treats that as 0 and drops the advertisement.
        /// </summary>
        public override void DiscoveredPeripheral(CBCentralManager central, CBPeripheral peripheral, NSDictionary advertisementData, NSNumber RSSI)
        {
            DiscoveredPeripheralEvent?.Invoke(this, new CBDiscoveredPeripheralEventArgs(peripheral, advertisementData, RSSI));
        }

        public override void ConnectedPeripheral(CBCentralManager central, CBPeripheral peripheral)
        {
            ConnectedPeripheralEvent?.Invoke(this, new CBPeripheralEventArgs(peripheral));
        }

        /// <summary>
        /// The error argument is passed on, but its subscribers do not read it.
        /// </summary>
        public override void DisconnectedPeripheral(CBCentralManager central, CBPeripheral peripheral, NSError error)
        {
            DisconnectedPeripheralEvent?.Invoke(this, new CBPeripheralErrorEventArgs(peripheral, error));
        }

        public override void FailedToConnectPeripheral(CBCentralManager central, CBPeripheral peripheral, NSError error)
        {
            FailedToConnectPeripheralEvent?.Invoke(this, new CBPeripheralErrorEventArgs(peripheral, error));
        }
    }
}
