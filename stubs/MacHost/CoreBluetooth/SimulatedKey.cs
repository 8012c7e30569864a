// Stands in for the hardware key itself (not a macOS API): one key from the host settings file,
// reached through its two simulated peripherals, the normal key and its bootloader ("ValvavanBoot-").
// It answers the device protocol (normal and boot commands), keeps its storage tables and firmware
// version, as a real key's flash does, in a file per key identifier in the temp folder (TMPDIR) that
// it saves after each change and loads when it is created, sends RSSI and button events, prints HID
// text and sound requests on standard output, and switches to its bootloader and back for a firmware
// update.
// It keeps its own copy of the protocol numbers.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MacHost;

namespace CoreBluetooth
{
    /// <summary>
    /// Its methods run on the manager's queue: those called by the manager and the peripherals with
    /// central.Sync held; its own queued work (timers, delayed steps) takes the lock itself.
    /// </summary>
    internal sealed class SimulatedKey
    {
        const byte GetProperties = 0x10, Notification = 0x11, HidInput = 0x12, GetOtp = 0x13,
            StorageLookupKey = 0x14, BoostRssiEvents = 0x15, SystemAction = 0x16,
            StorageUsage = 0x20, StorageRead = 0x21, StorageWrite = 0x22, StorageDelete = 0x23,
            StorageDeleteAll = 0x24, StorageFirst = 0x25, StorageNext = 0x26,
            StorageLookupFirst = 0x27, StorageLookupNext = 0x28;
        const byte RssiEvent = 0xA1, ButtonEvent = 0xA2;
        const byte StatusOk = 0, StatusNoData = 1, StatusFailed = 2;
        const byte BootGetVersion = 0x00, BootErase = 0x01, BootInit = 0x02, BootXfer = 0x03,
            BootCommit = 0x04, BootApply = 0x05;
        const byte BootOk = 0xA5, BootWriteError = 0xE3, BootPartial = 0xE4;
        const short TimestampTable = 2, TimestampKey = 6, OtpTable = 37;
        const int Capacity = 32768;

        /// <summary> What the key's flash keeps across restarts of the daemon. </summary>
        sealed class Flash
        {
            public string FirmwareVersion { get; set; }
            public Dictionary<short, SortedDictionary<short, byte[]>> Tables { get; set; }
        }

        readonly CBCentralManager central;
        readonly string flashPath;
        readonly Dictionary<short, SortedDictionary<short, byte[]>> tables = new Dictionary<short, SortedDictionary<short, byte[]>>();
        readonly List<byte> request = new List<byte>();
        int nextFragment;
        byte replyCounter;
        string firmwareVersion;
        Timer rssiTimer;
        int rssiTicks;
        int boostLeft;
        // Delayed steps (replies, reboots) run one after another in this order.
        Task timeline = Task.CompletedTask;
        // Bootloader state: the region being written, the 1024-byte block buffer, committed blocks.
        bool bootRegion;
        readonly byte[] block = new byte[1024];
        int committed;
        byte[] firstBlock;

        public readonly CBPeripheral Normal;
        public readonly CBPeripheral Boot;
        public KeySettings Settings { get; private set; }
        public bool InBootMode;
        public bool Removed;

        public SimulatedKey(CBCentralManager central, Guid id, KeySettings settings)
        {
            this.central = central;
            Normal = central.GetPeripheral(id, false);
            byte[] bootId = MD5.HashData(Encoding.UTF8.GetBytes(id.ToString("D").ToUpperInvariant() + "boot"));
            Boot = central.GetPeripheral(new Guid(bootId), true);
            Normal.Key = this;
            Boot.Key = this;
            Settings = settings;
            firmwareVersion = settings.FirmwareVersion;
            Table(TimestampTable)[TimestampKey] = new byte[8];
            flashPath = Path.Combine(Path.GetTempPath(), $"simulated-key-{id.ToString("D").ToUpperInvariant()}.json");
            if (File.Exists(flashPath))
            {
                Flash flash = JsonSerializer.Deserialize<Flash>(File.ReadAllText(flashPath));
                firmwareVersion = flash.FirmwareVersion;
                foreach (var table in flash.Tables)
                    tables[table.Key] = table.Value;
            }
            Update(settings);
        }

        /// <summary> New settings from the file: names, firmware version, one event per button press. </summary>
        public void Update(KeySettings settings)
        {
            if (settings.FirmwareVersion != Settings.FirmwareVersion)
            {
                firmwareVersion = settings.FirmwareVersion;
                SaveFlash();
            }
            for (int i = Settings.ButtonPresses; i < settings.ButtonPresses; i++)
                SendEvent(ButtonEvent, (byte)settings.ButtonCode);
            Settings = settings;
            Normal.Name = settings.Name;
            Boot.Name = settings.Name == null ? null :
                "ValvavanBoot-" + (settings.Name.StartsWith("Valvavan-") ? settings.Name.Substring(9) : settings.Name);
        }

        public void OnLinkDropped(CBPeripheral peripheral)
        {
            if (peripheral != Normal)
                return;
            rssiTimer?.Dispose();
            rssiTimer = null;
            request.Clear();
            nextFragment = 0;
        }

        /// <summary> The normal key sends an RSSI event at once, then one every 1000 ms. </summary>
        public void OnNotificationsEnabled(CBPeripheral peripheral)
        {
            if (peripheral != Normal || !Normal.Notifying || Normal.State != CBPeripheralState.Connected)
                return;
            SendEvent(RssiEvent, (byte)(sbyte)Settings.Rssi);
            rssiTimer?.Dispose();
            rssiTicks = 0;
            boostLeft = 0;
            rssiTimer = new Timer(state => central.Post(OnRssiTick), null, 100, 100);
        }

        public void OnPacket(CBPeripheral peripheral, byte[] packet)
        {
            if (packet.Length == 0)
                return;
            if (peripheral == Boot)
            {
                OnBootFrame(packet);
                return;
            }
            if ((packet[0] & 0xE0) != 0xE0)
            {
                request.Clear();
                nextFragment = 0;
                OnRequest(packet);
                return;
            }
            // A fragment: byte 1 is its index; a wrong index drops the message being gathered.
            if (packet.Length < 2)
                return;
            if (packet[1] != (byte)nextFragment)
            {
                request.Clear();
                nextFragment = 0;
                if (packet[1] != 0)
                    return;
            }
            nextFragment++;
            request.AddRange(packet.Skip(2));
            if ((packet[0] & 0x08) != 0)
            {
                byte[] message = request.ToArray();
                request.Clear();
                nextFragment = 0;
                if (message.Length > 0)
                    OnRequest(message);
            }
        }

        void OnRequest(byte[] message)
        {
            byte[] reply;
            try
            {
                reply = Answer(message);
            }
            catch (Exception ex) when (ex is IndexOutOfRangeException || ex is ArgumentException)
            {
                reply = new[] { message[0], StatusFailed };
            }
            Reply(Normal, Fragment(reply));
            if (message[0] == SystemAction && reply[1] == StatusOk)
                Later(100, () => SwitchMode(true));
        }

        byte[] Answer(byte[] m)
        {
            var r = new List<byte> { m[0], StatusOk };
            switch (m[0])
            {
                case GetProperties:
                    r.AddRange(Properties());
                    break;
                case Notification:
                    Print($"sound pattern {m[1]} ({m[2]}, {m[3]}, {m[4]}, {m[5]})");
                    break;
                case HidInput:
                    Print($"HID input \"{Encoding.UTF8.GetString(m, 1, m.Length - 1)}\"");
                    break;
                case GetOtp:
                    Table(OtpTable).TryGetValue(Short(m, 1), out byte[] otpRecord);
                    if (otpRecord == null || otpRecord.Length < 1)
                        r[1] = StatusNoData;
                    else
                        r.AddRange(Totp(otpRecord.AsSpan(1, Math.Min(otpRecord[0], otpRecord.Length - 1)).ToArray()));
                    break;
                case StorageLookupKey:
                    int field = m[3] * 2;
                    short wanted = Short(m, 4);
                    var match = Table(Short(m, 1)).FirstOrDefault(e => e.Value.Length >= field + 2 && Short(e.Value, field) == wanted);
                    if (match.Value == null)
                        r[1] = StatusNoData;
                    else
                        r.AddRange(ShortBytes(match.Key));
                    break;
                case BoostRssiEvents:
                    boostLeft = m[1];
                    break;
                case SystemAction:
                    if (m[1] != 1)
                        r[1] = StatusFailed;
                    break;
                case StorageUsage:
                    r.AddRange(BitConverter.GetBytes(Capacity));
                    r.AddRange(BitConverter.GetBytes(Capacity - Used()));
                    // The record count leaves out the key's own timestamp record.
                    r.AddRange(ShortBytes((short)tables.Where(t => t.Key != TimestampTable).Sum(t => t.Value.Count)));
                    break;
                case StorageRead:
                    if (Table(Short(m, 1)).TryGetValue(Short(m, 3), out byte[] record))
                        r.AddRange(record);
                    else
                        r[1] = StatusNoData;
                    break;
                case StorageWrite:
                    short key = Write(Short(m, 1), Short(m, 3), m.AsSpan(5).ToArray());
                    if (key == 0)
                        r[1] = StatusFailed;
                    else
                        r.AddRange(ShortBytes(key));
                    break;
                case StorageDelete:
                    Table(Short(m, 1)).Remove(Short(m, 3));
                    Touch(Short(m, 1));
                    break;
                case StorageDeleteAll:
                    Table(Short(m, 1)).Clear();
                    Touch(Short(m, 1));
                    break;
                case StorageFirst:
                    AddRecord(r, Table(Short(m, 1)).FirstOrDefault());
                    break;
                case StorageNext:
                    short after = Short(m, 3);
                    AddRecord(r, Table(Short(m, 1)).FirstOrDefault(e => e.Key > after));
                    break;
                case StorageLookupFirst:
                    AddRecord(r, Lookup(Short(m, 1), m[3], short.MinValue, m.AsSpan(4).ToArray()));
                    break;
                case StorageLookupNext:
                    AddRecord(r, Lookup(Short(m, 1), m[3], Short(m, 4), m.AsSpan(6).ToArray()));
                    break;
                default:
                    r[1] = StatusFailed;
                    break;
            }
            return r.ToArray();
        }

        /// <summary> Writes the tables and the firmware version to the key's file, whole or not at all. </summary>
        void SaveFlash()
        {
            string temp = flashPath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(new Flash { FirmwareVersion = firmwareVersion, Tables = tables }));
            File.Move(temp, flashPath, true);
        }

        byte[] Properties()
        {
            var p = new List<byte> { (byte)Settings.DeviceType };
            p.AddRange(VersionBytes(firmwareVersion));
            p.AddRange(VersionBytes(Settings.SoftdeviceVersion));
            p.AddRange(VersionBytes(Settings.BootloaderVersion));
            p.Add((byte)Settings.Battery);
            p.Add((byte)(sbyte)Settings.Temperature);
            p.Add((byte)(Settings.Battery <= 15 ? 3 : 1));
            byte[] mac = new byte[6];
            string[] macParts = (Settings.Mac ?? "").Split(':', '-');
            for (int i = 0; i < 6 && i < macParts.Length; i++)
                byte.TryParse(macParts[i], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out mac[i]);
            p.AddRange(mac);
            // Chip id (8 bytes) and chip hardware id (4 bytes) are taken from the identifier.
            p.AddRange(Normal.Identifier.ToGuid().ToByteArray().Take(12));
            p.AddRange(Encoding.ASCII.GetBytes(Settings.SerialNumber ?? ""));
            return p.ToArray();
        }

        /// <summary> Key 0 takes the smallest free key; returns 0 when no key is free or the storage is full. </summary>
        short Write(short tableNo, short key, byte[] data)
        {
            SortedDictionary<short, byte[]> table = Table(tableNo);
            if (key == 0)
            {
                for (short k = 1; k > 0 && key == 0; k++)
                {
                    if (!table.ContainsKey(k))
                        key = k;
                }
                if (key == 0)
                    return 0;
            }
            int oldCost = table.TryGetValue(key, out byte[] old) ? 4 + old.Length : 0;
            if (Used() - oldCost + 4 + data.Length > Capacity)
                return 0;
            table[key] = data;
            Touch(tableNo);
            return key;
        }

        /// <summary> Bytes taken: each record costs 4 plus its length. </summary>
        int Used()
        {
            return tables.Values.Sum(t => t.Values.Sum(v => 4 + v.Length));
        }

        /// <summary>
        /// Follows each storage change: a change to any other table stores the time in the
        /// timestamp table, then the flash is saved.
        /// </summary>
        void Touch(short tableNo)
        {
            if (tableNo != TimestampTable)
            {
                byte[] time = new byte[8];
                BinaryPrimitives.WriteInt64LittleEndian(time, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                Table(TimestampTable)[TimestampKey] = time;
            }
            SaveFlash();
        }

        KeyValuePair<short, byte[]> Lookup(short tableNo, int offset, short after, byte[] value)
        {
            string text = Encoding.UTF8.GetString(value);
            return Table(tableNo).FirstOrDefault(e => e.Key > after && offset <= e.Value.Length &&
                Encoding.UTF8.GetString(e.Value, offset, e.Value.Length - offset).Contains(text, StringComparison.OrdinalIgnoreCase));
        }

        static void AddRecord(List<byte> reply, KeyValuePair<short, byte[]> record)
        {
            if (record.Value == null)
            {
                reply[1] = StatusNoData;
                return;
            }
            reply.AddRange(ShortBytes(record.Key));
            reply.AddRange(record.Value);
        }

        SortedDictionary<short, byte[]> Table(short tableNo)
        {
            if (!tables.TryGetValue(tableNo, out SortedDictionary<short, byte[]> table))
            {
                table = new SortedDictionary<short, byte[]>();
                tables[tableNo] = table;
            }
            return table;
        }

        /// <summary> RFC 6238: HMAC-SHA1 over the 30-second step count, 6 digits. </summary>
        static byte[] Totp(byte[] secret)
        {
            byte[] counter = new byte[8];
            BinaryPrimitives.WriteInt64BigEndian(counter, DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30);
            byte[] hash = HMACSHA1.HashData(secret, counter);
            int offset = hash[hash.Length - 1] & 0x0F;
            int code = (BinaryPrimitives.ReadInt32BigEndian(hash.AsSpan(offset)) & 0x7FFFFFFF) % 1000000;
            return Encoding.ASCII.GetBytes(code.ToString("D6"));
        }

        /// <summary> Boot frames are never fragmented; a frame with a wrong CRC is ignored. </summary>
        void OnBootFrame(byte[] f)
        {
            if (f.Length < 4)
                return;
            byte[] check = (byte[])f.Clone();
            check[2] = 0;
            check[3] = 0;
            if (Crc16(check) != BinaryPrimitives.ReadUInt16LittleEndian(f.AsSpan(2)))
                return;

            byte status = BootOk;
            switch (f[0])
            {
                case BootGetVersion:
                    break;
                case BootErase:
                    bootRegion = f[1] == 1;
                    committed = 0;
                    firstBlock = null;
                    break;
                case BootInit:
                    Array.Clear(block);
                    committed = 0;
                    firstBlock = null;
                    break;
                case BootXfer:
                    if (f.Length >= 20 && f[1] < 64)
                        Array.Copy(f, 4, block, f[1] * 16, 16);
                    return;
                case BootCommit:
                    if (f.Length >= 8 && BinaryPrimitives.ReadUInt16LittleEndian(f.AsSpan(4)) == committed &&
                        BinaryPrimitives.ReadUInt16LittleEndian(f.AsSpan(6)) == Crc16(block))
                    {
                        if (committed == 0)
                            firstBlock = (byte[])block.Clone();
                        committed++;
                    }
                    else
                    {
                        status = BootWriteError;
                    }
                    break;
                case BootApply:
                    if (f.Length < 6 || BinaryPrimitives.ReadUInt16LittleEndian(f.AsSpan(4)) != committed)
                        status = BootPartial;
                    break;
                default:
                    return;
            }
            Reply(Boot, new[] { new[] { f[0], status } });
            if (f[0] == BootApply && status == BootOk)
                Later(300, Reboot);
        }

        /// <summary>
        /// After an apply: a new bootloader restarts the bootloader (its link drops); new firmware
        /// takes the version from the first block and the key comes back as the normal key.
        /// </summary>
        void Reboot()
        {
            lock (central.Sync)
            {
                if (!InBootMode)
                    return;
                if (bootRegion)
                {
                    central.CancelPeripheralConnection(Boot);
                    return;
                }
                if (firstBlock != null)
                {
                    firmwareVersion = $"{firstBlock[0]}.{firstBlock[1]}.{BinaryPrimitives.ReadUInt16LittleEndian(firstBlock.AsSpan(2))}";
                    SaveFlash();
                }
            }
            SwitchMode(false);
        }

        /// <summary> Runs on the queue: the key restarts as its bootloader or as the normal key. </summary>
        void SwitchMode(bool boot)
        {
            lock (central.Sync)
            {
                if (Removed)
                    return;
                InBootMode = boot;
                bootRegion = false;
                committed = 0;
                firstBlock = null;
            }
            central.Reevaluate();
        }

        void OnRssiTick()
        {
            lock (central.Sync)
            {
                if (rssiTimer == null)
                    return;
                if (boostLeft > 0)
                    boostLeft--;
                else if (++rssiTicks < 10)
                    return;
                rssiTicks = 0;
                SendEvent(RssiEvent, (byte)(sbyte)Settings.Rssi);
            }
        }

        /// <summary> Events are never fragmented and go out at once, while notifications are on. </summary>
        void SendEvent(byte code, byte parameter)
        {
            if (Normal.State != CBPeripheralState.Connected || !Normal.Notifying)
                return;
            int link = Normal.Link;
            central.Post(() => Normal.Notify(link, new[] { new[] { code, parameter } }));
        }

        /// <summary> A reply goes out latencyMs after the request, after any earlier reply. </summary>
        void Reply(CBPeripheral peripheral, IList<byte[]> packets)
        {
            int link = peripheral.Link;
            Later(HostSettings.Current.LatencyMs, () => peripheral.Notify(link, packets));
        }

        void Later(int delayMs, Action action)
        {
            timeline = timeline.ContinueWith(t => Task.Delay(Math.Max(0, delayMs))).Unwrap()
                .ContinueWith(t => central.Post(action));
        }

        /// <summary> Messages over 20 bytes: [0xE0 | last 0x08 | counter, index, up to 18 bytes]. </summary>
        List<byte[]> Fragment(byte[] message)
        {
            var packets = new List<byte[]>();
            if (message.Length <= 20)
            {
                packets.Add(message);
                return packets;
            }
            replyCounter = (byte)((replyCounter + 1) % 8);
            for (int offset = 0, index = 0; offset < message.Length; offset += 18, index++)
            {
                int size = Math.Min(18, message.Length - offset);
                bool last = offset + size == message.Length;
                byte[] packet = new byte[size + 2];
                packet[0] = (byte)(0xE0 | (last ? 0x08 : 0) | replyCounter);
                packet[1] = (byte)index;
                Array.Copy(message, offset, packet, 2, size);
                packets.Add(packet);
            }
            return packets;
        }

        void Print(string text)
        {
            Console.WriteLine($"key {Settings.Name}: {text}");
            Console.Out.Flush();
        }

        static byte[] VersionBytes(string version)
        {
            string[] parts = (version ?? "").Split('.');
            int Part(int i) => i < parts.Length && int.TryParse(parts[i], out int n) ? n : 0;
            return new[] { (byte)Part(0), (byte)Part(1), (byte)Part(2), (byte)(Part(2) >> 8) };
        }

        /// <summary> CRC-16, polynomial 0x1021, start 0xFFFF. </summary>
        static ushort Crc16(byte[] data)
        {
            ushort crc = 0xFFFF;
            foreach (byte b in data)
            {
                byte x = (byte)((crc >> 8) ^ b);
                x ^= (byte)(x >> 4);
                crc = (ushort)((crc << 8) ^ (x << 12) ^ (x << 5) ^ x);
            }
            return crc;
        }

        static short Short(byte[] data, int offset)
        {
            return BinaryPrimitives.ReadInt16LittleEndian(data.AsSpan(offset));
        }

        static byte[] ShortBytes(short value)
        {
            return BitConverter.GetBytes(value);
        }
    }
}
