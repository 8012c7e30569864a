using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Valvavan.Infrastructure;

namespace Valvavan.SDK
{
    /// <summary>
    /// The key's storage: tables of records, each record a key (short) and bytes. Every call is a
    /// command to the key, so a key that is not connected throws DeviceNotConnected. The
    /// GetFirst/GetNext and LookupFirst/LookupNext pairs are cursors of this instance: Next goes on
    /// from the record the last First or Next of the same pair returned.
    /// </summary>
    public class BleDbStorage
    {
        readonly BleDevice device;

        short cursorTable;
        short cursorKey;

        short lookupTable;
        byte lookupField;
        string lookupValue;
        short lookupKey;

        public BleDbStorage(BleDevice device)
        {
            this.device = device;
        }

        public async Task<StorageUsageReport> GetUsageAsync()
        {
            byte[] data = await RunAsync(BleMessageCode.StorageUsage);
            if (data == null || data.Length < 10)
                return null;

            return new StorageUsageReport(BitConverter.ToInt32(data, 0), BitConverter.ToInt32(data, 4), BitConverter.ToUInt16(data, 8));
        }

        #region Cursors

        /// <summary> The record with the smallest key, or null when the table is empty. </summary>
        public async Task<Tuple<short, byte[]>> GetFirstRecordAsync(short table)
        {
            cursorTable = table;
            return ToCursorRecord(await RunAsync(BleMessageCode.StorageFirst, table));
        }

        /// <summary> The record after the cursor's, or null at the end of the table. </summary>
        public async Task<Tuple<short, byte[]>> GetNextRecordAsync()
        {
            return ToCursorRecord(await RunAsync(BleMessageCode.StorageNext, cursorTable, cursorKey));
        }

        public async Task<Tuple<short, string>> GetFirstRecordAsStringAsync(short table)
        {
            return ToStringRecord(await GetFirstRecordAsync(table));
        }

        public async Task<Tuple<short, string>> GetNextRecordAsStringAsync()
        {
            return ToStringRecord(await GetNextRecordAsync());
        }

        /// <summary> The first record whose text from byte field on contains value, ignoring case. </summary>
        public async Task<Tuple<short, string>> LookupFirstStringAsync(short table, byte field, string value)
        {
            lookupTable = table;
            lookupField = field;
            lookupValue = value;
            return ToLookupRecord(await RunAsync(BleMessageCode.StorageLookupFirst, table, field, value));
        }

        public async Task<Tuple<short, string>> LookupNextStringAsync()
        {
            return ToLookupRecord(await RunAsync(BleMessageCode.StorageLookupNext, lookupTable, lookupField, lookupKey, lookupValue));
        }

        Tuple<short, byte[]> ToCursorRecord(byte[] data)
        {
            if (data == null)
                return null;

            cursorKey = BitConverter.ToInt16(data, 0);
            return Tuple.Create(cursorKey, data[2..]);
        }

        Tuple<short, string> ToLookupRecord(byte[] data)
        {
            if (data == null)
                return null;

            lookupKey = BitConverter.ToInt16(data, 0);
            return Tuple.Create(lookupKey, Encoding.UTF8.GetString(data, 2, data.Length - 2));
        }

        static Tuple<short, string> ToStringRecord(Tuple<short, byte[]> record)
        {
            return record == null ? null : Tuple.Create(record.Item1, Encoding.UTF8.GetString(record.Item2));
        }

        #endregion

        #region Records

        /// <summary> The record's bytes, or null when there is no such record. </summary>
        public Task<byte[]> ReadAsync(short table, short key)
        {
            return RunAsync(BleMessageCode.StorageRead, table, key);
        }

        public async Task<string> ReadStringAsync(short table, short key)
        {
            byte[] data = await ReadAsync(table, key);
            return data == null ? null : Encoding.UTF8.GetString(data);
        }

        /// <summary>
        /// Key 6 of the TIMESTAMP table: Unix seconds of the last change. Throws NoData when the
        /// key has no such record; 0 gives Constants.UndefinedTimestamp.
        /// </summary>
        public async Task<DateTime> GetModificationTimestampAsync()
        {
            byte[] data = await ReadAsync((short)StorageTable.TIMESTAMP, 6);
            if (data == null || data.Length < 8)
                throw new ValvavanException(ValvavanErrorCode.NoData);

            return DateTime.UnixEpoch.AddSeconds(BitConverter.ToInt64(data, 0));
        }

        public Task DeleteAsync(short table, short key)
        {
            return RunAsync(BleMessageCode.StorageDelete, table, key);
        }

        public Task DeleteAllAsync(short table)
        {
            return RunAsync(BleMessageCode.StorageDeleteAll, table);
        }

        /// <summary>
        /// Writes the record and returns its key; key 0 makes the key take a free one. The other
        /// overloads lay their fields out in order, numbers little-endian, text in UTF-8.
        /// </summary>
        public async Task<short> WriteAsync(short table, short key, byte[] data)
        {
            byte[] reply = await RunAsync(BleMessageCode.StorageWrite, table, key, data);
            return BitConverter.ToInt16(reply, 0);
        }

        public Task<short> WriteAsync(short table, short key, long value)
        {
            return WriteAsync(table, key, Pack(value));
        }

        public Task<short> WriteAsync(short table, short key, string value)
        {
            return WriteAsync(table, key, Pack(value));
        }

        /// <summary> A length byte followed by the data, as OTP secrets are kept. </summary>
        public Task<short> WriteAsync(short table, short key, byte length, byte[] data)
        {
            return WriteAsync(table, key, Pack(length, data));
        }

        /// <summary> An apps or URL list: the account's key, then the text. </summary>
        public Task<short> WriteAsync(short table, short key, short accountKey, string text)
        {
            return WriteAsync(table, key, Pack(accountKey, text));
        }

        /// <summary> An account: its login and OTP keys, then its name. </summary>
        public Task<short> WriteAsync(short table, short key, short loginKey, short otpKey, string name)
        {
            return WriteAsync(table, key, Pack(loginKey, otpKey, name));
        }

        /// <summary> A HID setting: type, table, table key, user action and flags. </summary>
        public Task<short> WriteAsync(short table, short key, byte type, byte tableNo, short tableKey, byte userAction, byte flags)
        {
            return WriteAsync(table, key, Pack(type, tableNo, tableKey, userAction, flags));
        }

        public Task<short> WriteAsync(short table, short key, byte type, byte tableNo, short tableKey, byte userAction, byte flags, byte[] shortcut)
        {
            return WriteAsync(table, key, Pack(type, tableNo, tableKey, userAction, flags, shortcut));
        }

        #endregion

        /// <summary> Runs one storage command; null when the key answers that there is no data. </summary>
        async Task<byte[]> RunAsync(BleMessageCode code, params object[] fields)
        {
            var command = new StorageCommand(code, Pack(fields));
            try
            {
                await command.RunAsync(device);
                return command.Data;
            }
            catch (ValvavanException ex) when (ex.ErrorCode == ValvavanErrorCode.NoData)
            {
                return null;
            }
        }

        static byte[] Pack(params object[] fields)
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                foreach (object field in fields)
                {
                    switch (field)
                    {
                        case byte b: writer.Write(b); break;
                        case short s: writer.Write(s); break;
                        case long l: writer.Write(l); break;
                        case string text: writer.Write(Encoding.UTF8.GetBytes(text)); break;
                        case byte[] bytes: writer.Write(bytes); break;
                        default: throw new ArgumentException($"cannot store a {field?.GetType().Name ?? "null"}");
                    }
                }
                writer.Flush();
                return stream.ToArray();
            }
        }
    }
}
