/*
 * Wraps one CoreBluetooth peripheral as a packet connection. Once the link is up, it discovers the
 * device's services, picks the write and notify characteristics, subscribes to notifications,
 * reports Connected and passes each notified value on as a packet. BleConnectionManager creates
 * it, relays link events through OnAclConnected, OnAclDisconnected and OnAclConnectionFailure, and
 * calls Destroy on removal. Setup runs as a chain of peripheral callbacks: services discovered,
 * then characteristics discovered, then notification state updated, then values notified. Boot
 * connections use one characteristic for both directions and count as connected once the
 * subscription is confirmed; others wait for the first notified value.
 */
using Valvavan.Infrastructure;
using Valvavan.SDK;
using System;
using System.Linq;
using System.Threading.Tasks;
using CoreBluetooth;
using Foundation;

namespace Valvavan.MaciosSDK
{
    public class BleConnection : BleConnectionBase
    {
        /// <summary>
        /// Peripheral identifier string, the same form the manager reports for discovered devices.
        /// </summary>
        private readonly string deviceId;
        private readonly string deviceName;
        /// <summary>
        /// Set by the manager from the peripheral name; it decides which characteristics are looked
        /// up and what marks the connection as connected.
        /// </summary>
        private readonly bool isBoot;
        private BleConnectionManager connectionManager;
        private CBPeripheral peripheral;
        /// <summary>
        /// Both stay null until characteristic discovery succeeds and become null again after a
        /// disconnect; SendPacketAsync refuses to send while the write one is null. In boot mode
        /// both refer to the same characteristic.
        /// </summary>
        private CBCharacteristic writeCharacteristic;
        private CBCharacteristic notifyCharacteristic;
        private AtomicBool aclConnectionIsEstablished;
        /// <summary>
        /// Set by the first notified value, or for boot connections by the subscription
        /// confirmation; cleared on every disconnect so the next completed setup raises Connected
        /// again.
        /// </summary>
        private bool firstNotificationRecevied = false;
        /// <summary>
        /// Never cleared once set; the first-connect timeout check reads it to decide whether to
        /// retry.
        /// </summary>
        private bool wasConnected = false;
        /// <summary>
        /// Counts timeout checks that found no connection; reset when a first notification arrives.
        /// </summary>
        private uint unsuccessfulReconnectCount = 0;

        #region Initialization

        public BleConnection(BleConnectionManager connectionManager, CBPeripheral peripheral, bool isBoot, int firstConnectTimeout, ILog log)
            : base(peripheral.Name, log)
        {
            this.deviceId = peripheral.Identifier.AsString();
            this.deviceName = peripheral.Name;
            this.isBoot = isBoot;
            this.connectionManager = connectionManager;
            this.peripheral = peripheral;

            peripheral.DiscoveredService += OnServicesDiscovered;
            peripheral.DiscoveredCharacteristic += OnCharacteristicsDiscovered;
            peripheral.UpdatedNotificationState += OnNotificationStateUpdated;
            peripheral.UpdatedCharacterteristicValue += OnCharacteristicNotification;

            // A peripheral that is already linked starts service discovery at once instead of
            // waiting for OnAclConnected.
            if (peripheral.State == CBPeripheralState.Connected)
                TryStartGattInitialization();

            // A positive timeout in milliseconds starts a background check that later retries or
            // invalidates a connection that never reached Connected. Zero or less skips it, which
            // is what the manager passes for known and boot connections.
            if (firstConnectTimeout > 0)
                CheckFirstConnectAfterTimeout(firstConnectTimeout);
        }

        #endregion

        #region Peripheral Event Handling

        internal void OnAclConnected()
        {
            TryStartGattInitialization();
        }

        /// <summary>
        /// Dropping the characteristics makes sends throw until setup runs again. The manager has
        /// already requested a new link before it calls this.
        /// </summary>
        internal void OnAclDisconnected()
        {
            writeCharacteristic = null;
            notifyCharacteristic = null;
            aclConnectionIsEstablished = false;
            firstNotificationRecevied = false;
            OnConnectionStateChanged(ConnectionState.Disconnected);
        }

        /// <summary>
        /// A failed link attempt is handled exactly like a disconnect.
        /// </summary>
        internal void OnAclConnectionFailure()
        {
            OnAclDisconnected();
        }

        /// <summary>
        /// Scans every discovered service and keeps the last match of each kind. Without the secure
        /// service, the connection is marked Invalid and setup stops here.
        /// </summary>
        private void OnServicesDiscovered(object sender, Foundation.NSErrorEventArgs args)
        {
            CBService secureService = null;
            CBService deviceInfoService = null;
            foreach (CBService service in peripheral.Services)
            {
                if (service.UUID == CBBleDefines.OldServiceUUID || service.UUID == CBBleDefines.NewServiceUUID)
                {
                    secureService = service;
                }
                else if (service.UUID == CBBleDefines.DeviceInformationServiceUUID)
                {
                    deviceInfoService = service;
                }
            }

            if (secureService != null)
            {
                if (deviceInfoService != null)  //iOS doesn't let resolve characteristics on two services simultaneously 
                    peripheral.DiscoverCharacteristics(deviceInfoService);
                peripheral.DiscoverCharacteristics(secureService);
            }
            else
            {
                OnConnectionStateChanged(ConnectionState.Invalid);
            }
        }

        /// <summary>
        /// Handles the characteristic results of both services requested above, telling them apart
        /// by service UUID.
        /// </summary>
        private void OnCharacteristicsDiscovered(object sender, CBServiceEventArgs args)
        {
            if (args.Service.UUID == CBBleDefines.DeviceInformationServiceUUID)
            {
                // An empty device information service is ignored. The read's result arrives
                // through the value-update event, which OnCharacteristicNotification drops because
                // it is not the notify characteristic.
                if (args.Service.Characteristics.Length == 0) 
                    return;

                //Read Device Serial if available 
                peripheral.ReadValue(args.Service.Characteristics[0]);
            }
            else if (args.Service.UUID == CBBleDefines.OldServiceUUID || args.Service.UUID == CBBleDefines.NewServiceUUID)
            {
                // A boot device exposes a single characteristic for both directions; the first
                // matching one is taken.
                if (isBoot)
                {
                    foreach (CBCharacteristic ch in args.Service.Characteristics)
                    {
                        if (ch.UUID == CBBleDefines.OldBootCharacteristicUUID || ch.UUID == CBBleDefines.NewBootCharacteristicUUID)
                        {
                            writeCharacteristic = ch;
                            notifyCharacteristic = ch;
                            break;
                        }
                    }
                }
                else
                {
                    // Non-boot devices have separate write and notify characteristics; if a UUID
                    // appears twice, the later one wins.
                    foreach (CBCharacteristic ch in args.Service.Characteristics)
                    {
                        if (ch.UUID == CBBleDefines.OldWriteCharacteristicUUID || ch.UUID == CBBleDefines.NewWriteCharacteristicUUID)
                        {
                            writeCharacteristic = ch;
                        }
                        else if (ch.UUID == CBBleDefines.OldNotifyCharacteristicUUID || ch.UUID == CBBleDefines.NewNotifyCharacteristicUUID)
                        {
                            notifyCharacteristic = ch;
                        }
                    }
                }

                if (writeCharacteristic == null || notifyCharacteristic == null)
                {
                    OnConnectionStateChanged(ConnectionState.Invalid);
                    return;
                }

                // Enabling notifications leads to OnNotificationStateUpdated, and for non-boot
                // devices the first notified value completes setup.
                peripheral.SetNotifyValue(true, notifyCharacteristic);
            }
        }

        /// <summary>
        /// Only boot connections treat the subscription confirmation as connected; this path leaves
        /// unsuccessfulReconnectCount unchanged.
        /// </summary>
        private void OnNotificationStateUpdated(object sender, CBCharacteristicEventArgs args)
        {
            if (isBoot)
            {
                firstNotificationRecevied = true;
                wasConnected = true;
                OnConnectionStateChanged(ConnectionState.Connected);
            }
        }

        /// <summary>
        /// Values from other characteristics, such as the device information read, are dropped. The
        /// first value after each setup raises Connected before the packet is delivered, so
        /// subscribers see the state change before the first packet.
        /// </summary>
        private void OnCharacteristicNotification(object sender, CBCharacteristicEventArgs args)
        {
            if (args.Characteristic == notifyCharacteristic)
            {
                if (!firstNotificationRecevied)
                {
                    firstNotificationRecevied = true;
                    wasConnected = true;
                    unsuccessfulReconnectCount = 0;
                    OnConnectionStateChanged(ConnectionState.Connected);
                }

                byte[] data = notifyCharacteristic.Value.ToArray();
                OnPacketReceived(data);
            }
        }

        #endregion

        private void TryStartGattInitialization()
        {
            InitializeGatt();
        }

        private void InitializeGatt()
        {
            peripheral.DiscoverServices();
        }

        /// <summary>
        /// Runs detached as async void. For example, with 30000 ms and no connection after 30 s,
        /// the count becomes 1, the link is cancelled, and the manager's disconnect handler
        /// requests it again. If there is still no connection after another 30 s, the count reaches
        /// 2 and the connection becomes Invalid, about 60 s after the first request.
        /// </summary>
        private async void CheckFirstConnectAfterTimeout(int timeout)
        {
            await Task.Delay(timeout);

            // A destroyed connection has nothing left to retry.
            if (!wasConnected && connectionManager != null)
            {
                unsuccessfulReconnectCount++;

                if(unsuccessfulReconnectCount >= 2)
                {
                    OnConnectionStateChanged(ConnectionState.Invalid);
                }
                else
                {
                    //try to connect to device again
                    Disconnect();
                    // This call is not awaited; it starts the next delay and returns.
                    CheckFirstConnectAfterTimeout(timeout);
                }
            }
        }

        /// <summary>
        /// Cancels the link, unsubscribes from the peripheral and drops every reference; the null
        /// manager also ends any pending timeout check. The manager removes the map entry before
        /// calling this, so the resulting disconnect callback finds no connection and requests no
        /// new link.
        /// </summary>
        internal void Destroy()
        {
            if (peripheral != null)
            {
                connectionManager.CentralManager_CancelPeripheralConnection(peripheral);

                peripheral.DiscoveredService -= OnServicesDiscovered;
                peripheral.DiscoveredCharacteristic -= OnCharacteristicsDiscovered;
                peripheral.UpdatedNotificationState -= OnNotificationStateUpdated;
                peripheral.UpdatedCharacterteristicValue -= OnCharacteristicNotification;
            }

            connectionManager = null;
            peripheral = null;
            writeCharacteristic = null;
            notifyCharacteristic = null;
        }

        #region BleConnectionBase implementation

        /// <summary>
        /// Writes without response, so the returned task is already complete and says nothing about
        /// delivery. Throws BleConnectionClosed while setup has not finished or after the link
        /// dropped.
        /// </summary>
        protected override Task SendPacketAsync(byte[] data)
        {
            if (writeCharacteristic == null)
                throw new ValvavanException(ValvavanErrorCode.BleConnectionClosed);

            peripheral.WriteValue(NSData.FromArray(data), writeCharacteristic, CBCharacteristicWriteType.WithoutResponse);
            return Task.FromResult<object>(null);
        }

        /// <summary>
        /// Only cancels the link and blocks sends; the object stays registered. The manager
        /// requests a new link for every registered peripheral on disconnect, so a new connect
        /// attempt follows.
        /// </summary>
        public override void Disconnect()
        {
            connectionManager.CentralManager_CancelPeripheralConnection(peripheral);
            writeCharacteristic = null;
            notifyCharacteristic = null;
        }

        #endregion

        public override string DeviceId
        {
            get
            {
                return deviceId;
            }
        }

        public override string DeviceName
        {
            get
            {
                return deviceName;
            }
        }

        public override bool IsBoot
        {
            get
            {
                return isBoot;
            }
        }

        /// <summary>
        /// The manager uses this as its map key and for link requests.
        /// </summary>
        internal CBPeripheral Peripheral
        {
            get
            {
                return peripheral;
            }
        }
    }
}
