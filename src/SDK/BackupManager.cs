/*
 * Saves the device's stored records to an encrypted file and writes them back from one, reporting
 * progress, errors and completion through a shared LongOperation object. StartBackup and
 * StartRestore each run their work on a background task, take the device lock with a 5000 ms
 * limit, and call BackupAsync or RestoreAsync. Failures become an error code and message on
 * LongOperation instead of exceptions reaching the caller. A backup reads each record of tables 33
 * to 126 into DbRecord items, then writes a clear 16-byte IV followed by AES-CBC ciphertext of a
 * header block and the XML-serialized list. A restore reverses this, checks the header, clears
 * those tables and writes each record back.
 */
using Valvavan.Infrastructure;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace Valvavan.SDK
{
    /// <summary>
    /// Serializable database record structure
    /// </summary>
    [Serializable]
    public class DbRecord
    {
        /// <summary>
        /// Device storage table number
        /// </summary>
        public short Table { get; set; }
        /// <summary>
        /// Device storage record number
        /// </summary>
        public short Key { get; set; }
        /// <summary>
        /// Stored data
        /// </summary>
        public byte[] Data { get; set; }
    }

    public sealed class BackupManager
    {
        readonly BleDevice device;
        /// <summary>
        /// Built from the same device in the constructor; every record read, delete and write goes
        /// through it.
        /// </summary>
        readonly BleDbStorage deviceStorage;
        /// <summary>
        /// Backup creates this file and fails if it already exists; restore opens it for reading.
        /// </summary>
        readonly string filePath;
        /// <summary>
        /// Shared with the caller: it receives progress, the error code and message, and is polled
        /// for cancellation between records and tables.
        /// </summary>
        readonly LongOperation longOperation;

        public BackupManager(BleDevice device, string filePath, LongOperation longOperation)
        {
            this.device = device;
            this.filePath = filePath;
            this.longOperation = longOperation;

            deviceStorage = new BleDbStorage(device);
        }

        /// <summary>
        /// Static, so it can be asked before a BackupManager exists; it returns false when no
        /// password manager is registered for the id.
        /// </summary>
        public static bool IsHasPasswordOnDevice(string deviceId)
        {
            IDevicePasswordManager devicePasswordManager = ValvavanCore.PasswordManager.FindDevicePasswordManager(deviceId);

            return devicePasswordManager != null && devicePasswordManager.IsHasBackupPassword();
        }


        /// <summary>
        /// Returns null when no password manager is found for the device, which StartBackup turns
        /// into DevicePasswordIsNotRegistered.
        /// </summary>
        async Task<string> GetBackupPasswordFromDeviceAsync()
        {
            IDevicePasswordManager devicePasswordManager = ValvavanCore.PasswordManager.FindDevicePasswordManager(device.Id);

            if (devicePasswordManager != null)
            {
                return await devicePasswordManager.GetBackupPasswordFromDeviceAsync();
            }

            return null;
        }

        /// <summary>
        /// Does nothing when no password manager is found for the device.
        /// </summary>
        async Task SaveBackupPasswordToDeviceAsync(string password)
        {
            IDevicePasswordManager devicePasswordManager = ValvavanCore.PasswordManager.FindDevicePasswordManager(device.Id);

            if (devicePasswordManager != null)
            {
                await devicePasswordManager.SaveBackupPasswordToDeviceAsync(password);
            }
        }

        /// <summary>
        /// Returns at once, and the outcome is visible only through longOperation once Done is
        /// called. An empty password means the one stored on the device is used. A given password
        /// is first stored on the device and then used for encryption.
        /// </summary>
        public void StartBackup(string password)
        {
            Task.Run(async () =>
            {
                longOperation.Start();

                bool lockTaken = false;

                try
                {
                    if (string.IsNullOrEmpty(password))
                    {
                        password = await GetBackupPasswordFromDeviceAsync();

                        if (string.IsNullOrEmpty(password))
                            throw new ValvavanException(ValvavanErrorCode.DevicePasswordIsNotRegistered);
                    }
                    else
                    {
                        await SaveBackupPasswordToDeviceAsync(password);
                    }

                    // The password lookup and save happen before the lock is taken. lockTaken lets
                    // Unlock in finally know whether there is anything to release.
                    device.Lock(ref lockTaken, 5000);

                    await BackupAsync(password);
                }
                catch (ValvavanException ex)
                {
                    longOperation.ErrorCode = ex.ErrorCode;
                    longOperation.ErrorMessage = ex.Message;
                }
                catch (Exception ex)
                {
                    // Any other exception, such as the IOException from an existing backup file,
                    // becomes the generic Failed code.
                    longOperation.ErrorCode = ValvavanErrorCode.Failed;
                    longOperation.ErrorMessage = ex.FlattenMessage();
                }
                finally
                {
                    device.Unlock(lockTaken);
                    // Done comes after Unlock, so a caller reacting to Done finds the device lock
                    // already released.
                    longOperation.Done();
                }
            });
        }

        /// <summary>
        /// Nothing is read from the device here: the given password alone derives the decryption
        /// key.
        /// </summary>
        public void StartRestore(string password)
        {
            Task.Run(async () =>
            {
                longOperation.Start();

                bool lockTaken = false;


                try
                {

                    device.Lock(ref lockTaken, 5000);

                    await RestoreAsync(password);
                }
                catch (ValvavanException ex)
                {
                    longOperation.ErrorCode = ex.ErrorCode;
                    longOperation.ErrorMessage = ex.Message;
                }
                catch (Exception ex)
                {
                    longOperation.ErrorCode = ValvavanErrorCode.Failed;
                    longOperation.ErrorMessage = ex.FlattenMessage();
                }
                finally
                {
                    device.Unlock(lockTaken);
                    // Raised in finally, even after a failure or cancel, because tables may
                    // already have been cleared or partly rewritten.
                    device.OnStorageChanged();
                    longOperation.Done();
                }
            });
        }

        async Task BackupAsync(string password)
        {
            var report = await deviceStorage.GetUsageAsync();
            double processedRecords = 0;
            // 94 is the count of tables 33 to 126, and each table adds one progress step after its
            // records. Example: with 10 records the total is 104, and after a first table holding
            // 2 records, progress is 3 / 104 * 100, about 2.9 percent.
            int totalRecords = 94 + report.RecordCount;

            List<DbRecord> records = new List<DbRecord>();

            for (short tableNo = 33;
                tableNo < 127;
                tableNo++)
            {
                // On cancel, the records collected so far are discarded and no file is written.
                if (longOperation.IsCanceled)
                    break;

                var tuple = await deviceStorage.GetFirstRecordAsync(tableNo);
                while (tuple != null)
                {
                    if (longOperation.IsCanceled)
                        break;

                    records.Add(new DbRecord()
                    {
                        Table = tableNo,
                        Key = tuple.Item1,
                        Data = tuple.Item2,
                    });

                    longOperation.Progress = ++processedRecords / totalRecords * 100d;
                    longOperation.TotalProgress = longOperation.Progress; // total - задел на случай, когда будет несколько операций

                    // Called with no table number, it relies on the preceding GetFirstRecordAsync
                    // for this table; a null result ends the loop.
                    tuple = await deviceStorage.GetNextRecordAsync();
                }

                longOperation.Progress = ++processedRecords / totalRecords * 100d;
                longOperation.TotalProgress = longOperation.Progress; // total - задел на случай, когда будет несколько операций
            }

            if (!longOperation.IsCanceled)
            {
                using (Aes aes = Aes.Create())
                {
                    aes.Mode = CipherMode.CBC;
                    // GetKey always returns 32 bytes, so this is AES-256.
                    aes.Key = GetKey(password);
                    // Each file gets a fresh random IV. It is written unencrypted ahead of the
                    // ciphertext because restore needs it before it can decrypt.
                    aes.IV = CryptUtils.CreateRandomBuf(16);

                    XmlSerializer serializer = new XmlSerializer(
                        typeof(List<DbRecord>),
                        new Type[] { typeof(DbRecord) });

                    // CreateNew throws if the file already exists, so an earlier backup is never
                    // overwritten.
                    using (var fileStream = new FileStream(this.filePath, FileMode.CreateNew, FileAccess.Write))
                    {
                        fileStream.Write(aes.IV, 0, aes.IV.Length);

                        using (var cryptoStream = new CryptoStream(fileStream, aes.CreateEncryptor(), CryptoStreamMode.Write))
                        {
                            // BlockSize is in bits (128), so this header is 128 bytes: four set
                            // values followed by zeros. RestoreAsync reads the same length back
                            // and checks the four values.
                            var blockToEncrypt = new byte[aes.BlockSize];
                            blockToEncrypt[0] = 1; // поколение протокола (1 = 2013-2017) (2 = 2017-...)
                            blockToEncrypt[1] = 0; // Flags
                            blockToEncrypt[2] = 2; // Size
                            blockToEncrypt[3] = 40;

                            cryptoStream.Write(blockToEncrypt, 0, blockToEncrypt.Length);

                            // Disposing the CryptoStream flushes the final padded block before the
                            // outer using closes the file.
                            serializer.Serialize(cryptoStream, records);
                        }
                    }
                }
            }

            // Runs for a cancel seen at any check; File.Delete does not throw when the file was
            // never created.
            if (longOperation.IsCanceled)
                File.Delete(this.filePath);
        }

        async Task RestoreAsync(string password)
        {

            await Task.Run(async () =>
            {
                List<DbRecord> records = null;

                using (Aes aes = Aes.Create())
                {
                    aes.Mode = CipherMode.CBC;
                    aes.Key = GetKey(password);

                    XmlSerializer serializer = new XmlSerializer(
                        typeof(List<DbRecord>),
                        new Type[] { typeof(DbRecord) });

                    using (var fileStream = new FileStream(this.filePath, FileMode.Open, FileAccess.Read))
                    {
                        byte[] iv = new byte[16];
                        // Reads the 16-byte IV stored unencrypted at the start of the file.
                        fileStream.Read(iv, 0, iv.Length);
                        aes.IV = iv;

                        // A cryptographic failure, as from a wrong password or a damaged file, is
                        // reported as InvalidBackup. The ValvavanExceptions thrown by the header
                        // checks pass through unchanged.
                        try
                        {
                            using (var cryptoStream = new CryptoStream(fileStream, aes.CreateDecryptor(), CryptoStreamMode.Read))
                            {
                                var decryptedBlock = new byte[aes.BlockSize];
                                // CryptoStream.Read may return fewer bytes than asked on .NET Core
                                cryptoStream.ReadExactly(decryptedBlock, 0, decryptedBlock.Length);

                                // Проверка флагов и прочих данных
                                if (decryptedBlock[1] != 0 || decryptedBlock[2] != 2 || decryptedBlock[3] != 40)
                                {
                                    throw new ValvavanException(ValvavanErrorCode.InvalidBackup);
                                }

                                // Проверка сигнатуры устройства
                                // (1 = 2013-2017) (2 = 2017-...)
                                if (decryptedBlock[0] != 1)
                                {
                                    throw new ValvavanException(ValvavanErrorCode.InvalidBackupSignature);
                                }

                                // Deserialization continues on the decrypting stream right after
                                // the 128-byte header.
                                records = (List<DbRecord>)serializer.Deserialize(cryptoStream);
                            }
                        }
                        catch (CryptographicException)
                        {
                            // Ошибки дешифровки
                            throw new ValvavanException(ValvavanErrorCode.InvalidBackup);
                        }
                    }
                }

                if (records != null)
                {
                    // One step for each cleared table plus one for each record; for example, 50
                    // records give 144 steps.
                    int operationsCount = records.Count + 94;
                    int operationsCompleated = 0;

                    // очистка таблиц
                    for (short tableNo = 33;
                        tableNo < 127;
                        tableNo++)
                    {
                        if (longOperation.IsCanceled)
                            break;

                        // Tables 33 to 126 are emptied before any record is written, so a table
                        // absent from the backup ends up empty. A cancel here or in the write loop
                        // leaves the storage partly cleared or partly refilled.
                        await deviceStorage.DeleteAllAsync(tableNo);

                        longOperation.Progress = (double)++operationsCompleated / operationsCount * 100d;
                        longOperation.TotalProgress = longOperation.Progress; // total - задел на случай, когда будет несколько операций
                    }

                    foreach (DbRecord record in records)
                    {
                        if (longOperation.IsCanceled)
                            break;

                        // Records are written back in file order, to the table and key they were
                        // read from.
                        await deviceStorage.WriteAsync(record.Table, record.Key, record.Data);
                        longOperation.Progress = (double)++operationsCompleated / operationsCount * 100d;
                        longOperation.TotalProgress = longOperation.Progress; // total - задел на случай, когда будет несколько операций
                    }
                }
            });

        }

        /// <summary>
        /// Builds a 32-byte key from the password's UTF-8 bytes: they are copied in, cut off after
        /// 32 and zero-padded when shorter, since XOR with the zero-filled array leaves each byte
        /// unchanged. Example: "abc" gives 0x61 0x62 0x63 followed by 29 zero bytes.
        /// </summary>
        byte[] GetKey(string password)
        {
            byte[] passwordBytes = Encoding.UTF8.GetBytes(password);
            byte[] keyBytes = new byte[32];

            for (int i = 0, count = passwordBytes.Length < keyBytes.Length ? passwordBytes.Length : keyBytes.Length; i < count; i++)
            {
                keyBytes[i] = (byte)(passwordBytes[i] ^ keyBytes[i]);
            }

            return keyBytes;
        }
    }
}
