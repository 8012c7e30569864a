/*
 * Owns a CoreBluetooth central manager and maps its callbacks onto the SDK's connection-manager
 * interface. It keeps one BleConnection per peripheral in a map, scans for new devices, runs a
 * one-off search for a device's boot counterpart and tracks a Bluetooth adapter state. Start must
 * run first, because every other member uses the central manager it creates. Callback handlers
 * look connections up in the map under its lock and call into them outside it, and one discovery
 * mode guarded by discoveryStateLock decides how each advertisement is handled. Events for callers
 * go through Task.Run, so subscribers run on the thread pool rather than inside a CoreBluetooth
 * callback or a held lock.
 */
using System;
using System.Timers;
using System.Collections.Generic;
using Valvavan.SDK;
using CoreBluetooth;
using Foundation;
using System.Threading;
using System.Threading.Tasks;
using Valvavan.Infrastructure;
using System.Linq;

namespace Valvavan.MaciosSDK
{
    public class BleConnectionManager : Logger, IBleConnectionManager
    {
        /// <summary>
        /// Peripherals already reported during the current scan. It drops repeat advertisements and
        /// lets ConnectDiscoveredDeviceAsync find a device by id; it is cleared when a scan starts
        /// and on close or shutdown.
        /// </summary>
        private List<CBPeripheral> _discoveredPeripherals = new List<CBPeripheral>();
        /// <summary>
        /// Registered connections keyed by peripheral; the dictionary itself serves as the lock.
        /// Only peripherals in it get link events forwarded and get a new link request on
        /// disconnect.
        /// </summary>
        private Dictionary<CBPeripheral, BleConnection> peripheralToConnectionMap = new Dictionary<CBPeripheral, BleConnection>();
        private readonly object discoveryStateLock = new object();
        private readonly object adapterStateLock = new object();
        /// <summary>
        /// Milliseconds passed to connections opened from discovery; because the connection checks
        /// twice, it is marked Invalid about 60 s after the request if it never connects.
        /// </summary>
        private const int discoveredDeviceConnectTimeout = 30000;
        private readonly bool optionRestoreIdentifier;
        /// <summary>
        /// Value-type record of the single pending boot search; its contents matter only while the
        /// mode is Boot.
        /// </summary>
        private AwaiterDesc awaiter;
        private DiscoveryMode discoveryMode;
        private CBCentralManager centralManager;
        private BluetoothAdapterState adapterState;

        public BleConnectionManager(bool optionRestoreIdentifier, ILog log)
            : base("Mac/iOS connection manager", log)
        {
            this.optionRestoreIdentifier = optionRestoreIdentifier;
            discoveryMode = DiscoveryMode.Disabled;
            adapterState = BluetoothAdapterState.Unknown;
        }

        #region Event Handlers

        /// <summary>
        /// The lookup happens under the lock and the call outside it, so connection code never runs
        /// while the map is locked.
        /// </summary>
        private void OnPeripheralConnected(object sender, CBPeripheralEventArgs args)
        {
            BleConnection connection = null;

            lock (peripheralToConnectionMap)
            {
                peripheralToConnectionMap.TryGetValue(args.Peripheral, out connection);
            }

            connection?.OnAclConnected();
        }

        private void OnPeripheralDisconnected(object sender, CBPeripheralErrorEventArgs args)
        {
            BleConnection connection = null;

            lock (peripheralToConnectionMap)
            {
                peripheralToConnectionMap.TryGetValue(args.Peripheral, out connection);
            }

            // A disconnect of a registered peripheral queues a new link request before the
            // connection resets itself; peripherals not in the map, removed ones included, are
            // left alone.
            if (connection != null)
            {
                // For IOS Reset connection if disconnect happens
                centralManager.ConnectPeripheral(connection.Peripheral);
                connection.OnAclDisconnected();
            }
        }

        /// <summary>
        /// Handled like a disconnect: the link is requested again and the connection clears its
        /// setup.
        /// </summary>
        private void OnFailedToConnectPeripheral(object sender, CBPeripheralErrorEventArgs args)
        {
            BleConnection connection = null;

            lock (peripheralToConnectionMap)
            {
                peripheralToConnectionMap.TryGetValue(args.Peripheral, out connection);
            }

            if (connection != null)
            {
                // For IOS Reset connection if disconnect happens
                centralManager.ConnectPeripheral(connection.Peripheral);
                connection.OnAclConnectionFailure();
            }
        }

        /// <summary>
        /// In Boot mode, each advertisement is checked only against the awaited name; in the other
        /// modes, Disabled included, it goes through the device filters.
        /// </summary>
        private void OnPeripheralDiscovered(object sender, CBDiscoveredPeripheralEventArgs args)
        {
            if (discoveryMode == DiscoveryMode.Boot)
            {
                if (BleUtils.IsBootNameOf(args.Peripheral.Name, awaiter.nonBootName))
                {
                    // The boot connection gets no first-connect timeout.
                    BleConnection connection = AddConnectionFromPeripheral(args.Peripheral, 0);

                    // awaiter is set
                    awaiter.cancellationTokenRegistration.Dispose();
                    TaskCompletionSource<IBleConnection> completionSource = awaiter.completionSource;

                    // Cleared so the field holds no stale search; disposing a default registration
                    // does nothing.
                    awaiter.nonBootName = null;
                    awaiter.completionSource = null;
                    awaiter.cancellationTokenRegistration = new CancellationTokenRegistration();

                    // Scanning ends here, and a non-boot scan that was switched to Boot is not
                    // resumed.
                    lock (discoveryStateLock)
                    {
                        discoveryMode = DiscoveryMode.Disabled;
                        centralManager.StopScan();
                    }

#pragma warning disable 4014
                    // Completed on the thread pool so continuations of the awaiting caller do not
                    // run inside the CoreBluetooth callback. Completed last, so a caller that
                    // starts a scan or another boot search at once finds the search ended.
                    Task.Run(() => completionSource.TrySetResult(connection));
#pragma warning restore 4014
                }
            }
            else
            {
                // The non-boot filters run in order: a valid device name, a non-zero RSSI (an
                // absent RSSI counts as 0) and a local name in the advertisement data. An
                // advertisement that fails any of them is dropped without a report.
                if (!BleUtils.IsValidDeviceName(args.Peripheral.Name))
                    return;

                sbyte rssi = args.RSSI?.SByteValue ?? 0;
                if (rssi == 0)
                    return;

                bool hasLocalName = false;
                foreach (var advEntry in args.AdvertisementData)
                {
                    if (advEntry.Key as NSString == new NSString("kCBAdvDataLocalName"))
                    {
                        hasLocalName = true;
                        break;
                    }
                }

                if (!hasLocalName)
                    return;


                // The check and the add share the lock, so concurrent callbacks report a
                // peripheral only once per scan.
                lock (_discoveredPeripherals)
                {
                    if (_discoveredPeripherals.Contains(args.Peripheral))
                        return;

                    _discoveredPeripherals.Add(args.Peripheral);
                }

#pragma warning disable 4014
                // The id is the peripheral identifier string that ConnectDiscoveredDeviceAsync
                // expects back.
                Task.Run(() => DiscoveredDeviceAdded?.Invoke(this, new DiscoveredDeviceAddedEventArgs(args.Peripheral.Name, args.Peripheral.Identifier?.AsString(), rssi)));
#pragma warning restore 4014
            }
        }

        /// <summary>
        /// States not listed here, such as Resetting or Unknown, map to Unknown.
        /// </summary>
        private void OnCentralManagerStateUpdated(object sender, EventArgs e)
        {
            // Any exception is logged instead of propagating into the delegate callback.
            try
            {
                BluetoothAdapterState newState = BluetoothAdapterState.Unknown;

                switch (centralManager.State)
                {
                    case CBCentralManagerState.PoweredOn:
                        newState = BluetoothAdapterState.LoadingKnownDevices;
                        // Set before the load starts, else a quick load finds the old state, and
                        // the state stays LoadingKnownDevices.
                        State = newState;
#pragma warning disable 4014
                        // Loading runs on the thread pool, and LoadKnownConnections later moves
                        // the state on to PoweredOn.
                        Task.Run(() =>
                        {
                            LoadKnownConnections();
                        });
#pragma warning restore 4014
                        break;
                    case CBCentralManagerState.Unsupported:
                        newState = BluetoothAdapterState.Unsupported;
                        break;
                    case CBCentralManagerState.Unauthorized:
                        newState = BluetoothAdapterState.Unauthorized;
                        break;
                    case CBCentralManagerState.PoweredOff:
                        newState = BluetoothAdapterState.PoweredOff;

                        // This only disconnects; connections stay registered for when power
                        // returns.
                        CloseConnections();
                        break;
                }

                State = newState;
            }
            catch (Exception ex)
            {
                WriteLine(ex, LogErrorSeverity.Error);
            }
        }

        /// <summary>
        /// A state restore reloads known connections the same way as power-on.
        /// </summary>
        private void OnCentralManagerWillRestoreState(object sender, CBWillRestoreEventArgs e)
        {
#pragma warning disable 4014
            Task.Run(() =>
            {
                LoadKnownConnections();
            });
#pragma warning restore 4014
        }

        #endregion

        /// <summary>
        /// Looks up every device in the device database by its stored id. Boot-named peripherals
        /// are skipped; the rest are registered with no first-connect timeout, which also requests
        /// their links.
        /// </summary>
        private void LoadKnownConnections()
        {
            List<NSUuid> nsUuidList = new List<NSUuid>();

            foreach (var parameters in ValvavanCore.DeviceDatabase.GetAll())
                nsUuidList.Add(new NSUuid(parameters.Id));

            foreach (var peripheral in centralManager.RetrievePeripheralsWithIdentifiers(nsUuidList.ToArray()))
            {
                if (BleUtils.IsBootName(peripheral.Name))
                    continue;

                AddConnectionFromPeripheral(peripheral, 0);
            }

            // Only moves to PoweredOn if no other state change happened while loading; the
            // check and the set hold the lock, so a power-off in between is not overwritten.
            lock (adapterStateLock)
            {
                if (State == BluetoothAdapterState.LoadingKnownDevices)
                    State = BluetoothAdapterState.PoweredOn;
            }
        }

        /// <summary>
        /// Always requests the link with disconnection notification, even for a peripheral that is
        /// already registered, and then returns the existing connection; ConnectionAdded is raised
        /// only for a new one. The connection is built inside the map lock, so its constructor may
        /// start service discovery before the event is raised.
        /// </summary>
        private BleConnection AddConnectionFromPeripheral(CBPeripheral peripheral, int firstConnectTimeout)
        {
            centralManager.ConnectPeripheral(peripheral,
                new PeripheralConnectionOptions
                {
                    NotifyOnDisconnection = true,
                });

            bool isBoot = BleUtils.IsBootName(peripheral.Name);

            bool connectionExists = false;
            BleConnection connection = null;

            lock (peripheralToConnectionMap)
            {
                peripheralToConnectionMap.TryGetValue(peripheral, out connection);

                if (connection == null)
                {
                    connection = new BleConnection(this, peripheral, isBoot, firstConnectTimeout, log);
                    peripheralToConnectionMap.Add(peripheral, connection);
                }
                else
                {
                    connectionExists = true;
                }
            }

            if (!connectionExists)
            {
#pragma warning disable 4014
                Task.Run(() => ConnectionAdded?.Invoke(this, new ConnectionAddedEventArgs(connection)));
#pragma warning restore 4014
            }

            return connection;
        }

        /// <summary>
        /// The map entry is removed first, so the disconnect caused by Destroy finds nothing to
        /// reconnect; subscribers receive the destroyed connection.
        /// </summary>
        private void RemoveConnection(BleConnection connection)
        {
            lock (peripheralToConnectionMap)
            {
                peripheralToConnectionMap.Remove(connection.Peripheral);
            }

            connection.Destroy();

#pragma warning disable 4014
            Task.Run(() => ConnectionRemoved?.Invoke(this, new ConnectionRemovedEventArgs(connection)));
#pragma warning restore 4014
        }

        /// <summary>
        /// BleConnection calls this to cancel its own link.
        /// </summary>
        internal void CentralManager_CancelPeripheralConnection(CBPeripheral perihperal)
        {
            centralManager.CancelPeripheralConnection(perihperal);
        }

        #region IBleConnectionManager implementation

        /// <summary>
        /// Throws on a second call. Handlers are attached before the central manager exists, so its
        /// first state callback reaches OnCentralManagerStateUpdated.
        /// </summary>
        public void Start()
        {
            if (centralManager != null)
                throw new InvalidOperationException("ConnectionManager has been started yet");

            CentralManagerDelegate centralManagerDelegate = new CentralManagerDelegate();
            centralManagerDelegate.UpdatedStateEvent += OnCentralManagerStateUpdated;
            centralManagerDelegate.DiscoveredPeripheralEvent += OnPeripheralDiscovered;
            centralManagerDelegate.ConnectedPeripheralEvent += OnPeripheralConnected;
            centralManagerDelegate.DisconnectedPeripheralEvent += OnPeripheralDisconnected;
            centralManagerDelegate.FailedToConnectPeripheralEvent += OnFailedToConnectPeripheral;
            centralManagerDelegate.WillRestoreStateEvent += OnCentralManagerWillRestoreState;

            if (optionRestoreIdentifier)
            {
                centralManager = new CBCentralManager(centralManagerDelegate, null);
            }
            else
            {
                centralManager = new CBCentralManager(centralManagerDelegate, null);
            }

        }

        /// <summary>
        /// The runtime type must match exactly, so a derived class is rejected.
        /// </summary>
        public void RemoveConnection(IBleConnection connection)
        {
            if (connection.GetType() != typeof(BleConnection))
                throw new ArgumentException("invalid connection object");

            RemoveConnection(connection as BleConnection);
        }

        public event EventHandler<ConnectionAddedEventArgs> ConnectionAdded;

        public event EventHandler<ConnectionRemovedEventArgs> ConnectionRemoved;

        /// <summary>
        /// Clearing the list first means devices seen in an earlier scan are reported again. The
        /// scan covers every service, and CoreBluetooth filters out duplicates.
        /// </summary>
        public void StartDiscovery()
        {
            lock (discoveryStateLock)
            {
                lock (_discoveredPeripherals)
                {
                    _discoveredPeripherals.Clear();
                }

                discoveryMode = DiscoveryMode.NonBoot;
                centralManager.ScanForPeripherals((CBUUID[])null,
                    new PeripheralScanningOptions() { AllowDuplicatesKey = false });
            }
        }

        public void StopDiscovery()
        {
            lock (discoveryStateLock)
            {
                discoveryMode = DiscoveryMode.Disabled;
                centralManager.StopScan();
            }
        }

        public event EventHandler<DiscoveredDeviceAddedEventArgs> DiscoveredDeviceAdded;

        /// <summary>
        /// Subscriptions are accepted and discarded; neither this event nor DiscoveryStopped is
        /// ever raised here.
        /// </summary>
        public event EventHandler<DiscoveredDeviceRemovedEventArgs> DiscoveredDeviceRemoved
        {
            add { }
            remove { }
        }

        public event EventHandler DiscoveryStopped
        {
            add { }
            remove { }
        }

        /// <summary>
        /// The id must be a peripheral identifier string from DiscoveredDeviceAdded, and only
        /// peripherals seen since the list was last cleared are found. Success means the link was
        /// requested and the connection registered, not that it is connected; the 30 s timeout then
        /// governs the retry and invalidation.
        /// </summary>
        public Task<BleDeviceConnectResult> ConnectDiscoveredDeviceAsync(string discoveredDeviceId, DeviceBongingPasskeyRequestedHandler passkeyRequestedHandler)
        {
            NSUuid peripheralUuid = new NSUuid(discoveredDeviceId);
            CBPeripheral peripheral = null;

            lock (_discoveredPeripherals)
            {
                peripheral = _discoveredPeripherals.Find((that) => that.Identifier.Equals(peripheralUuid));
            }

            if (peripheral == null)
                return Task.FromResult(BleDeviceConnectResult.DeviceIsNotDiscovered);

            AddConnectionFromPeripheral(peripheral, discoveredDeviceConnectTimeout);
            return Task.FromResult(BleDeviceConnectResult.Success);
        }

        public void SetDeviceBondingPasskey(ulong token, uint passkey)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Resolves to the boot connection whose name matches this device. A registered one is
        /// returned at once; otherwise a Boot-mode scan runs until OnPeripheralDiscovered completes
        /// the task or cancellation ends it. Only one such search may run at a time.
        /// </summary>
        public Task<IBleConnection> ConnectCorrespondingBootAsync(IBleConnection _nonBootConnection, CancellationToken cancellationToken)
        {
            if (_nonBootConnection.GetType() != typeof(BleConnection))
                throw new ArgumentException("invalid connection object");

            BleConnection nonBootConnection = _nonBootConnection as BleConnection;

            // A token that is already cancelled throws here synchronously instead of returning a
            // faulted task.
            if (cancellationToken.IsCancellationRequested)
                throw new OperationCanceledException();

            //check whether has boot attached
            lock (peripheralToConnectionMap)
            {
                foreach (var connection in peripheralToConnectionMap.Values)
                {
                    if (BleUtils.IsBootNameOf(connection.DeviceName, nonBootConnection.DeviceName))
                    {
                        return Task.FromResult(connection as IBleConnection);
                    }
                }
            }

            lock (discoveryStateLock)
            {
                // A pending boot search makes a second one throw rather than overwrite the
                // awaiter.
                if (discoveryMode == DiscoveryMode.Boot)
                    throw new InvalidOperationException("discovery already in progress");

                if (discoveryMode == DiscoveryMode.NonBoot)
                {
                    discoveryMode = DiscoveryMode.Boot;
                    centralManager.StopScan();
                    centralManager.ScanForPeripherals((CBUUID[])null, new PeripheralScanningOptions() { AllowDuplicatesKey = false });
                }

                var completionSource = new TaskCompletionSource<IBleConnection>();
                // On cancellation, the scan stops only if the mode is still Boot, and the task
                // then faults with OperationCanceledException. It ends Faulted rather than
                // Canceled, but awaiting it still throws that exception.
                var cancellationTokenRegistration = cancellationToken.Register(() =>
                {
                    lock (discoveryStateLock)
                    {
                        if (discoveryMode == DiscoveryMode.Boot)
                        {
                            discoveryMode = DiscoveryMode.Disabled;
                            centralManager.StopScan();
                        }
                    }
                    completionSource.TrySetException(new OperationCanceledException());
                });

                // The awaiter is filled before scanning starts, so a matching advertisement finds
                // the name to compare with.
                awaiter.nonBootName = nonBootConnection.DeviceName;
                awaiter.completionSource = completionSource;
                awaiter.cancellationTokenRegistration = cancellationTokenRegistration;

                discoveryMode = DiscoveryMode.Boot;
                centralManager.ScanForPeripherals((CBUUID[])null, new PeripheralScanningOptions() { AllowDuplicatesKey = false });

                return completionSource.Task;
            }
        }

        /// <summary>
        /// Cancels the boot link and polls every 100 ms until the state leaves Connected. The
        /// manager's disconnect handler requests the link again, so the same connection object is
        /// returned to be reused once it reconnects.
        /// </summary>
        public async Task<IBleConnection> ReconnectBootAsync(IBleConnection _connection, CancellationToken cancellationToken)
        {
            if (_connection.GetType() != typeof(BleConnection))
                throw new ArgumentException("invalid connection object");

            BleConnection connection = _connection as BleConnection;

            if (!connection.IsBoot)
                throw new ArgumentException("connection must be boot");

            centralManager.CancelPeripheralConnection(connection.Peripheral);

            while (connection.State == ConnectionState.Connected)
                await Task.Delay(100);

            return _connection;
        }

        public Task ReleaseBootAsync(IBleConnection _connection)
        {
            if (_connection.GetType() != typeof(BleConnection))
                throw new ArgumentException("invalid connection object");

            BleConnection connection = _connection as BleConnection;

            if (!connection.IsBoot)
                throw new ArgumentException("connection must be boot");

            // Unregistered and destroyed, so its link is not requested again.
            RemoveConnection(connection);
            return Task.FromResult<Object>(null);
        }


        /// <summary>
        /// Stops any scan and forgets discovered peripherals. Connections are disconnected but stay
        /// registered, so the disconnect handler requests their links again.
        /// </summary>
        public void CloseConnections()
        {
            lock (discoveryStateLock)
            {
                if (discoveryMode != DiscoveryMode.Disabled)
                {
                    discoveryMode = DiscoveryMode.Disabled;

                    centralManager.StopScan();
                }
            }

            lock (_discoveredPeripherals)
            {
                _discoveredPeripherals.Clear();
            }

            lock (peripheralToConnectionMap)
            {
                foreach (var connection in peripheralToConnectionMap.Values)
                    connection.Disconnect();
            }
        }

        /// <summary>
        /// Works like CloseConnections, except that every connection is unregistered and destroyed.
        /// </summary>
        public void Shutdown()
        {
            lock (discoveryStateLock)
            {
                if (discoveryMode != DiscoveryMode.Disabled)
                {
                    discoveryMode = DiscoveryMode.Disabled;

                    centralManager.StopScan();
                }
            }

            lock (_discoveredPeripherals)
            {
                _discoveredPeripherals.Clear();
            }

            lock (peripheralToConnectionMap)
            {
                // A copy is iterated because RemoveConnection removes entries from the map; it
                // re-enters the map lock on the same thread.
                foreach (var connection in peripheralToConnectionMap.Values.ToArray())
                {
                    RemoveConnection(connection);
                }
            }
        }

        public void Restart()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Raises AdapterStateChanged only on an actual change, with the states of that change.
        /// </summary>
        public BluetoothAdapterState State
        {
            get
            {
                return adapterState;
            }
            // Comparing and setting happen under the lock, and the event carries the old and new
            // values captured here. Each event goes through Task.Run, so two quick changes may
            // reach subscribers out of order.
            private set
            {
                lock (adapterStateLock)
                {
                    if (adapterState != value)
                    {
                        BluetoothAdapterState oldAdapterState = adapterState;
                        adapterState = value;
#pragma warning disable 4014
                        Task.Run(() =>
                        {
                            AdapterStateChanged?.Invoke(this, new AdapterStateChangedEventArgs(oldAdapterState, value));
                        });
#pragma warning restore 4014
                    }
                }
            }
        }

        public bool SupportsDiscoveryAndDeviceManagement
        {
            get
            {
                return true;
            }
        }

        public event EventHandler<AdapterStateChangedEventArgs> AdapterStateChanged;

        #endregion

        /// <summary>
        /// As a struct held in a field, its members are assigned in place on that field.
        /// </summary>
        private struct AwaiterDesc
        {
            public string nonBootName;
            public TaskCompletionSource<IBleConnection> completionSource;
            public CancellationTokenRegistration cancellationTokenRegistration;
        }

        /// <summary>
        /// Disabled means no scan, NonBoot is general discovery that reports new devices, and Boot
        /// scans for one boot counterpart.
        /// </summary>
        private enum DiscoveryMode
        {
            Disabled,
            NonBoot,
            Boot,
        }
    }
}
