// Stand-in for CoreBluetooth's CBCentralManager (macOS): the Bluetooth adapter through which the
// daemon finds and connects its keys. It simulates the adapter and the keys listed in the host
// settings file (MacHost.HostSettings; each key is a SimulatedKey). Every callback goes out on the
// manager's own serial queue (one thread), never from inside the API call that caused it. API calls
// are thread-safe, only take a short lock, and never wait for the queue.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Foundation;
using MacHost;

namespace CoreBluetooth
{
    public class CBCentralManager
    {
        /// <summary>
        /// How long a connection takes to come up, as on real hardware. The daemon polls its link
        /// state every 100 ms while a link is being restarted and must see it down.
        /// </summary>
        const int ConnectDelayMs = 500;

        /// <summary> Guards the state of the manager, its peripherals and their keys. </summary>
        internal readonly object Sync = new object();

        readonly CBCentralManagerDelegate centralDelegate;
        readonly BlockingCollection<Action> actions = new BlockingCollection<Action>();
        readonly Dictionary<Guid, SimulatedKey> keys = new Dictionary<Guid, SimulatedKey>();
        // Every peripheral ever made, so one identifier always gives the same instance.
        readonly Dictionary<Guid, CBPeripheral> peripherals = new Dictionary<Guid, CBPeripheral>();
        readonly HashSet<CBPeripheral> reported = new HashSet<CBPeripheral>();
        CBCentralManagerState state = CBCentralManagerState.Unknown;
        bool started;
        bool scanning;
        int scanSession;

        /// <summary> The queue argument is ignored: callbacks always use the stand-in's own queue. </summary>
        public CBCentralManager(CBCentralManagerDelegate centralDelegate, object queue)
        {
            this.centralDelegate = centralDelegate;
            new Thread(RunQueue) { IsBackground = true, Name = "CoreBluetooth queue" }.Start();

            // On macOS the first state update is queued behind the code that creates the manager, so
            // it arrives after the caller has stored the new manager; a short delay gives the same.
            PostAfter(100, () =>
            {
                HostSettings.Changed += (sender, e) => Post(ApplySettings);
                ApplySettings();
            });
        }

        public CBCentralManagerState State
        {
            get
            {
                lock (Sync)
                    return state;
            }
        }

        /// <summary>
        /// Reports each available peripheral once per call (the service filter and duplicates option
        /// are not simulated), including those that become available later, until StopScan.
        /// </summary>
        public void ScanForPeripherals(CBUUID[] peripheralUuids, PeripheralScanningOptions options)
        {
            lock (Sync)
            {
                scanning = state == CBCentralManagerState.PoweredOn;
                scanSession++;
                reported.Clear();
            }
            Post(Reevaluate);
        }

        public void StopScan()
        {
            lock (Sync)
                scanning = false;
        }

        /// <summary> The peripherals of the keys in the settings (normal or boot) with these ids. </summary>
        public CBPeripheral[] RetrievePeripheralsWithIdentifiers(params NSUuid[] identifiers)
        {
            var found = new List<CBPeripheral>();
            lock (Sync)
            {
                foreach (NSUuid id in identifiers)
                {
                    if (id != null && peripherals.TryGetValue(id.ToGuid(), out CBPeripheral p) &&
                        p.Key != null && !p.Key.Removed && !found.Contains(p))
                        found.Add(p);
                }
            }
            return found.ToArray();
        }

        /// <summary>
        /// Connects after ConnectDelayMs, or later once the peripheral is available; a pending
        /// connection (Connecting) never times out.
        /// </summary>
        public void ConnectPeripheral(CBPeripheral peripheral, PeripheralConnectionOptions options = null)
        {
            lock (Sync)
            {
                if (peripheral.State != CBPeripheralState.Disconnected)
                    return;
                peripheral.State = CBPeripheralState.Connecting;
                peripheral.ConnectAt = Environment.TickCount64 + ConnectDelayMs;
            }
            PostAfter(ConnectDelayMs, Reevaluate);
        }

        /// <summary> Ends a connected or pending link; the disconnect callback follows. </summary>
        public void CancelPeripheralConnection(CBPeripheral peripheral)
        {
            lock (Sync)
            {
                if (peripheral.State == CBPeripheralState.Disconnected)
                    return;
                DropLink(peripheral);
            }
            Post(() => Safe(() => centralDelegate.DisconnectedPeripheral(this, peripheral, null)));
        }

        internal void Post(Action action)
        {
            actions.Add(action);
        }

        internal void PostAfter(int delayMs, Action action)
        {
            Task.Delay(Math.Max(0, delayMs)).ContinueWith(t => Post(action));
        }

        /// <summary> The caller holds Sync. </summary>
        internal CBPeripheral GetPeripheral(Guid id, bool isBoot)
        {
            if (!peripherals.TryGetValue(id, out CBPeripheral p))
            {
                p = new CBPeripheral(this, new NSUuid(id), isBoot);
                peripherals[id] = p;
            }
            return p;
        }

        /// <summary>
        /// Runs on the queue: drops links that are no longer available, completes pending
        /// connections, reports newly available peripherals to a running scan, then delivers
        /// the callbacks (outside the lock).
        /// </summary>
        internal void Reevaluate()
        {
            Reevaluate(false);
        }

        void Reevaluate(bool stateChanged)
        {
            var dropped = new List<CBPeripheral>();
            var connected = new List<CBPeripheral>();
            var found = new List<CBPeripheral>();
            int session;
            long wait = 0;
            lock (Sync)
            {
                foreach (CBPeripheral p in peripherals.Values)
                {
                    bool available = IsAvailable(p);
                    if (p.State == CBPeripheralState.Connected && !available)
                    {
                        DropLink(p);
                        dropped.Add(p);
                    }
                    else if (p.State == CBPeripheralState.Connecting && available && p.ConnectAt > Environment.TickCount64)
                    {
                        wait = Math.Max(wait, p.ConnectAt - Environment.TickCount64);
                    }
                    else if (p.State == CBPeripheralState.Connecting && available)
                    {
                        p.State = CBPeripheralState.Connected;
                        p.Link++;
                        connected.Add(p);
                    }
                    if (scanning && available && reported.Add(p))
                        found.Add(p);
                }
                session = scanSession;
            }
            if (wait > 0)
                PostAfter((int)wait, Reevaluate);

            foreach (CBPeripheral p in dropped)
                Safe(() => centralDelegate.DisconnectedPeripheral(this, p, null));
            if (stateChanged)
                Safe(() => centralDelegate.UpdatedState(this));
            foreach (CBPeripheral p in connected)
                Safe(() => centralDelegate.ConnectedPeripheral(this, p));
            foreach (CBPeripheral p in found)
            {
                var advertisement = new NSMutableDictionary();
                NSNumber rssi;
                lock (Sync)
                {
                    // A callback may have stopped the scan in the meantime.
                    if (!scanning || scanSession != session)
                        break;
                    if (p.Name != null)
                        advertisement.SetValueForKey(new NSString(p.Name), new NSString("kCBAdvDataLocalName"));
                    rssi = new NSNumber(p.Key.Settings.Rssi);
                }
                Safe(() => centralDelegate.DiscoveredPeripheral(this, p, advertisement, rssi));
            }
        }

        /// <summary> Runs on the queue: applies the current host settings (adapter and keys). </summary>
        void ApplySettings()
        {
            HostSettings settings = HostSettings.Current;
            bool stateChanged;
            lock (Sync)
            {
                if (!Enum.TryParse(settings.Adapter, true, out CBCentralManagerState newState))
                    newState = CBCentralManagerState.Unknown;
                stateChanged = !started || newState != state;
                started = true;
                state = newState;
                if (state != CBCentralManagerState.PoweredOn)
                    scanning = false;

                var seen = new HashSet<Guid>();
                foreach (KeySettings keySettings in settings.Keys)
                {
                    if (keySettings == null || !Guid.TryParse(keySettings.Identifier, out Guid id) || !seen.Add(id))
                        continue;
                    if (keys.TryGetValue(id, out SimulatedKey key))
                        key.Update(keySettings);
                    else
                        keys[id] = new SimulatedKey(this, id, keySettings);
                }
                foreach (Guid id in keys.Keys.Where(id => !seen.Contains(id)).ToList())
                {
                    keys[id].Removed = true;
                    keys.Remove(id);
                }
            }
            Reevaluate(stateChanged);
        }

        bool IsAvailable(CBPeripheral p)
        {
            return state == CBCentralManagerState.PoweredOn && p.Key != null && !p.Key.Removed &&
                p.Key.Settings.InRange && p.Key.InBootMode == p.IsBoot;
        }

        void DropLink(CBPeripheral p)
        {
            p.State = CBPeripheralState.Disconnected;
            p.Link++;
            p.Notifying = false;
            p.Key?.OnLinkDropped(p);
        }

        internal static void Safe(Action callback)
        {
            try
            {
                callback();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("CoreBluetooth callback failed: " + ex);
            }
        }

        void RunQueue()
        {
            foreach (Action action in actions.GetConsumingEnumerable())
                Safe(action);
        }
    }
}
