// Stand-in for CoreBluetooth's CBPeripheral, CBService and CBCharacteristic (macOS): a simulated key
// (or its bootloader) as the daemon talks to it over GATT. It offers the key's GATT layout; writes go
// to the SimulatedKey, whose replies and events come back as notifications. Callbacks go out on the
// manager's queue and only while the link that asked for them is still up.
using System;
using System.Collections.Generic;
using System.Text;
using Foundation;

namespace CoreBluetooth
{
    public class CBPeripheral
    {
        static readonly CBUUID DeviceInformationService = CBUUID.FromString("180A");
        static readonly CBUUID SerialNumberString = CBUUID.FromString("2A25");
        static readonly CBUUID KeyService = CBUUID.FromString("6B1E0001-3C4D-4E5F-8A9B-0C1D2E3F4A02");
        static readonly CBUUID KeyWrite = CBUUID.FromString("6B1E0002-3C4D-4E5F-8A9B-0C1D2E3F4A02");
        static readonly CBUUID KeyNotify = CBUUID.FromString("6B1E0003-3C4D-4E5F-8A9B-0C1D2E3F4A02");
        static readonly CBUUID BootCharacteristic = CBUUID.FromString("6B1E0004-3C4D-4E5F-8A9B-0C1D2E3F4A02");

        readonly CBCentralManager central;
        readonly CBService[] gatt;
        volatile CBPeripheralState state;

        // The fields below are guarded by central.Sync.
        internal readonly bool IsBoot;
        internal readonly CBCharacteristic WriteCharacteristic;
        internal readonly CBCharacteristic NotifyCharacteristic;
        internal readonly CBCharacteristic InfoCharacteristic;
        internal SimulatedKey Key;
        /// <summary> Changes on every connect and disconnect, so stale callbacks can be dropped. </summary>
        internal int Link;
        internal bool Notifying;
        /// <summary> Environment.TickCount64 before which a pending connection does not complete. </summary>
        internal long ConnectAt;

        internal CBPeripheral(CBCentralManager central, NSUuid identifier, bool isBoot)
        {
            this.central = central;
            Identifier = identifier;
            IsBoot = isBoot;
            if (isBoot)
            {
                WriteCharacteristic = NotifyCharacteristic = new CBCharacteristic(BootCharacteristic);
                gatt = new[] { new CBService(KeyService, WriteCharacteristic) };
            }
            else
            {
                InfoCharacteristic = new CBCharacteristic(SerialNumberString);
                WriteCharacteristic = new CBCharacteristic(KeyWrite);
                NotifyCharacteristic = new CBCharacteristic(KeyNotify);
                gatt = new[]
                {
                    new CBService(DeviceInformationService, InfoCharacteristic),
                    new CBService(KeyService, WriteCharacteristic, NotifyCharacteristic),
                };
            }
        }

        public string Name { get; internal set; }

        public NSUuid Identifier { get; }

        public CBPeripheralState State
        {
            get { return state; }
            internal set { state = value; }
        }

        /// <summary> Null until the first service discovery. </summary>
        public CBService[] Services { get; private set; }

        public event EventHandler<NSErrorEventArgs> DiscoveredService;
        public event EventHandler<CBServiceEventArgs> DiscoveredCharacteristic;
        public event EventHandler<CBCharacteristicEventArgs> UpdatedNotificationState;
        public event EventHandler<CBCharacteristicEventArgs> UpdatedCharacterteristicValue;

        public void DiscoverServices()
        {
            OnLink(() =>
            {
                Services = gatt;
                DiscoveredService?.Invoke(this, new NSErrorEventArgs(null));
            });
        }

        public void DiscoverCharacteristics(CBService service)
        {
            if (Array.IndexOf(gatt, service) < 0)
                return;
            OnLink(() =>
            {
                service.Characteristics = service.All;
                DiscoveredCharacteristic?.Invoke(this, new CBServiceEventArgs(service));
            });
        }

        /// <summary> Only the serial number characteristic is readable. </summary>
        public void ReadValue(CBCharacteristic characteristic)
        {
            if (characteristic == null || characteristic != InfoCharacteristic)
                return;
            OnLink(() =>
            {
                characteristic.Value = NSData.FromArray(Encoding.ASCII.GetBytes(Key.Settings.SerialNumber ?? ""));
                UpdatedCharacterteristicValue?.Invoke(this, new CBCharacteristicEventArgs(characteristic));
            });
        }

        public void SetNotifyValue(bool enabled, CBCharacteristic characteristic)
        {
            if (characteristic == null || characteristic != NotifyCharacteristic)
                return;
            OnLink(() =>
            {
                bool wasOn;
                lock (central.Sync)
                {
                    wasOn = Notifying;
                    Notifying = enabled;
                }
                UpdatedNotificationState?.Invoke(this, new CBCharacteristicEventArgs(characteristic));
                if (enabled && !wasOn)
                {
                    lock (central.Sync)
                        Key.OnNotificationsEnabled(this);
                }
            });
        }

        /// <summary> Every write goes to the key in order; no write callback is simulated. </summary>
        public void WriteValue(NSData data, CBCharacteristic characteristic, CBCharacteristicWriteType type)
        {
            if (data == null || characteristic == null || characteristic != WriteCharacteristic)
                return;
            byte[] packet = data.ToArray();
            OnLink(() =>
            {
                lock (central.Sync)
                {
                    if (State == CBPeripheralState.Connected)
                        Key.OnPacket(this, packet);
                }
            });
        }

        /// <summary> Runs on the queue: sends packets as notifications, one at a time, while that link is up. </summary>
        internal void Notify(int link, IList<byte[]> packets)
        {
            foreach (byte[] packet in packets)
            {
                lock (central.Sync)
                {
                    if (Link != link || !Notifying)
                        return;
                }
                NotifyCharacteristic.Value = NSData.FromArray(packet);
                CBCentralManager.Safe(() => UpdatedCharacterteristicValue?.Invoke(this, new CBCharacteristicEventArgs(NotifyCharacteristic)));
            }
        }

        /// <summary> Queues the callback if the peripheral is connected, and drops it if the link changes first. </summary>
        void OnLink(Action callback)
        {
            int link;
            lock (central.Sync)
            {
                if (State != CBPeripheralState.Connected)
                    return;
                link = Link;
            }
            central.Post(() =>
            {
                lock (central.Sync)
                {
                    if (Link != link)
                        return;
                }
                callback();
            });
        }
    }

    public class CBService
    {
        internal readonly CBCharacteristic[] All;

        internal CBService(CBUUID uuid, params CBCharacteristic[] characteristics)
        {
            UUID = uuid;
            All = characteristics;
        }

        public CBUUID UUID { get; }

        /// <summary> Null until the service's characteristics are discovered. </summary>
        public CBCharacteristic[] Characteristics { get; internal set; }
    }

    public class CBCharacteristic
    {
        internal CBCharacteristic(CBUUID uuid)
        {
            UUID = uuid;
        }

        public CBUUID UUID { get; }

        public NSData Value { get; internal set; }
    }
}
