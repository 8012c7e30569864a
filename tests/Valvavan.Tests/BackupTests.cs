/*
 * Tests the daemon's backup and restore of a key's stored accounts, the long operations that run
 * them, and LongOperation on its own. Each backup or restore reserves a long-operation id, sends
 * the request with that id, and then waits for the operation's LongOperationUpdated event that is
 * no longer running. Every event wait starts from a mark on the UI event log taken just before the
 * request, so earlier events are never matched. Decrypt opens a backup file with the password,
 * which lets the tests read the stored records and check which password was used.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Foundation;
using Valvavan.Mac;
using Valvavan.SDK;
using Valvavan.Tests.Harness;
using Xunit;

namespace Valvavan.Tests
{
    /// <summary> Long operations, and the backup and restore of the key's storage. </summary>
    [Collection("Daemon")]
    public class BackupTests
    {
        /// <summary>
        /// Every backup in these tests is made with this password, so Decrypt can open any file
        /// they write.
        /// </summary>
        const string Password = "backup-pw";

        [Fact]
        public void ReserveLongOperationGivesANewIdEachTime()
        {
            using (var host = new DaemonHost())
            {
                int first = host.ReserveLongOperation();
                // Two reservations in a row must give different ids, so operations started one
                // after the other are never confused.
                Assert.NotEqual(first, host.ReserveLongOperation());
            }
        }

        [Fact]
        public void BackupWritesTheIvAndTheEncryptedRecordsAndKeepsItsPassword()
        {
            using (var host = new DaemonHost())
            {
                var id = host.LogonWithKey();
                SaveAccount(host, id);
                Assert.False(HasBackupPassword(host, id));
                string file = Path.Combine(host.Folder, "key.backup");

                // The mark is taken before the request so that every progress event of this backup
                // is counted, including the first.
                int mark = host.Ui.Mark;
                var done = Backup(host, id, file, Password);
                done.AssertOk();
                // Distinct drops repeated progress values: more than one value with a maximum of
                // 100 shows the backup reported progress along the way, not only at its end.
                var progress = host.Ui.Events(ServerEvent.LongOperationUpdated, mark)
                    .Where(x => x.Int("LongOperationId") == done.Int("LongOperationId")).Select(x => x.Double("Progress")).Distinct().ToList();
                Assert.True(progress.Count > 1 && progress.Max() == 100, string.Join(" ", progress));

                // The file only decrypts to a header starting 1, 0, 2, 40 if it was encrypted with
                // Password.
                string records = Decrypt(File.ReadAllBytes(file), Password);
                Assert.Contains("<Table>34</Table>", records);
                // The account's password is stored as Base64 of its UTF-8 bytes, so the plain text
                // "s3cret" itself never appears in the records.
                Assert.Contains(Convert.ToBase64String(Encoding.UTF8.GetBytes("s3cret")), records);
                // A backup made with a password leaves that password saved on the key, which is
                // what lets a later backup run without one.
                Assert.True(HasBackupPassword(host, id));
            }
        }

        [Fact]
        public void BackupWithoutPasswordUsesTheOneSavedOnTheKeyOrFails()
        {
            using (var host = new DaemonHost())
            {
                var id = host.LogonWithKey();
                string file = Path.Combine(host.Folder, "key.backup");
                // With no password given and none saved yet, the backup ends with
                // DevicePasswordIsNotRegistered and no file is written.
                Backup(host, id, file, "").AssertError(ValvavanErrorCode.DevicePasswordIsNotRegistered);
                Assert.False(File.Exists(file));

                Backup(host, id, Path.Combine(host.Folder, "first.backup"), Password).AssertOk();
                // The empty password now falls back to the saved one; the Decrypt below only
                // succeeds if that is Password.
                Backup(host, id, file, "").AssertOk();
                Assert.Contains("<DbRecord>", Decrypt(File.ReadAllBytes(file), Password));
            }
        }

        [Fact]
        public void RestoreBringsBackARemovedAccount()
        {
            using (var host = new DaemonHost())
            {
                var id = host.LogonWithKey();
                int key = SaveAccount(host, id);
                string file = Path.Combine(host.Folder, "key.backup");
                Backup(host, id, file, Password).AssertOk();
                host.Ui.Request(ServerRequest.RemovePmAccount, ("Id", id), ("Key", key)).AssertOk();
                Assert.Null(Account(host, id));

                // Restores from the backup taken before the account was removed.
                var done = Restore(host, id, file, Password);
                done.AssertOk();
                // The end event must report both Progress and TotalProgress as 100.
                Assert.True(done.Double("Progress") == 100 && done.Double("TotalProgress") == 100, done.Double("Progress").ToString());
                // The list is polled every 200 ms, for up to 30 seconds, because the account can
                // show up only after the end event.
                var deadline = DateTime.UtcNow.AddSeconds(30);
                while (Account(host, id) == null)
                {
                    Assert.True(DateTime.UtcNow < deadline, "the account did not come back");
                    Thread.Sleep(200);
                }
                // The account comes back under its old Key, holding its old password.
                Assert.Equal("s3cret", host.Ui.Request(ServerRequest.ReadPasswordFromDevice, ("Id", id), ("Key", key)).Str("Password"));
            }
        }

        [Fact]
        public void StopLongOperationCancelsABackupAndLeavesNoFile()
        {
            using (var host = new DaemonHost())
            {
                var id = host.LogonWithKey();
                string file = Path.Combine(host.Folder, "key.backup");
                int operation = host.ReserveLongOperation();
                int mark = host.Ui.Mark;
                // The request is answered as soon as it is accepted; the backup then runs in the
                // background under the reserved id.
                host.Ui.Request(ServerRequest.BackupDeviceData, ("Id", id), ("LongOperationId", operation), ("FilePath", file), ("Password", Password)).AssertOk();
                // Stop is asked to wait up to 10000 ms for the backup to end.
                host.Ui.Request(ServerRequest.StopLongOperation, ("LongOperationId", operation), ("Timeout", 10000)).AssertOk();

                var done = WaitDone(host, operation, mark);
                // A progress below 50 at the end shows the stop took effect early, not once the
                // work was nearly done.
                Assert.True(done.Bool("IsCanceled") && done.Double("Progress") < 50, done.Double("Progress").ToString());
                Assert.False(File.Exists(file));
            }
        }

        #region Rules

        [Fact]
        public void RestoreRefusesAWrongPasswordAndAFileThatIsNoBackup()
        {
            using (var host = new DaemonHost())
            {
                var id = host.LogonWithKey();
                SaveAccount(host, id);
                string file = Path.Combine(host.Folder, "key.backup");
                Backup(host, id, file, Password).AssertOk();

                string text = Path.Combine(host.Folder, "notes.txt");
                File.WriteAllText(text, "not a backup of any key\n");
                // A wrong password and a file that is not a backup are both refused with the same
                // InvalidBackup code.
                Restore(host, id, file, "wrong-pw").AssertError(ValvavanErrorCode.InvalidBackup);
                Restore(host, id, text, Password).AssertError(ValvavanErrorCode.InvalidBackup);
                // Neither refused restore may touch the key's accounts.
                Assert.NotNull(Account(host, id));
            }
        }

        [Fact]
        public void CancelStopsTheWorkAndWaitsForItsEndOnlyUpToTheTimeout()
        {
            // The operation is used on its own, with no daemon: the work task stands in for
            // whatever would run it.
            var operation = new LongOperation(1);
            int completed = 0;
            operation.Compleated += (sender, e) => completed++;
            operation.Start();
            var work = Task.Run(() =>
            {
                // The work blocks until the cancellation token fires, then takes 300 ms more
                // before it reports Done.
                operation.CancellationToken.WaitHandle.WaitOne();
                Thread.Sleep(300);
                operation.Done();
            });

            var watch = Stopwatch.StartNew();
            // Cancel fires the token and then waits for Done, so it returns after about 300 ms,
            // far inside the 20000 ms it allows.
            operation.Cancel(20000);
            // Done raised the Compleated event exactly once and left the operation stopped and
            // cancelled.
            Assert.True(operation.IsCanceled && !operation.IsRunning && completed == 1);
            Assert.True(watch.ElapsedMilliseconds < 15000);
            work.Wait();

            var stuck = new LongOperation(2);
            stuck.Start();
            watch.Restart();
            // Nothing calls Done for this operation, so Cancel can only return once its 200 ms
            // timeout runs out.
            stuck.Cancel(200);
            // After the timeout the operation is still running but has its cancellation requested;
            // 150 rather than 200 leaves slack for timer precision.
            Assert.True(stuck.IsRunning && stuck.CancellationToken.IsCancellationRequested && watch.ElapsedMilliseconds >= 150);
        }

        #endregion

        #region Helpers

        static NSDictionary Run(DaemonHost host, ServerRequest request, NSUuid id, string file, string password)
        {
            // Each call reserves a fresh id, and the mark is taken before the request so that its
            // end event cannot be missed.
            int operation = host.ReserveLongOperation();
            int mark = host.Ui.Mark;
            host.Ui.Request(request, ("Id", id), ("LongOperationId", operation), ("FilePath", file), ("Password", password)).AssertOk();
            return WaitDone(host, operation, mark);
        }

        static NSDictionary Backup(DaemonHost host, NSUuid id, string file, string password)
        {
            return Run(host, ServerRequest.BackupDeviceData, id, file, password);
        }

        static NSDictionary Restore(DaemonHost host, NSUuid id, string file, string password)
        {
            return Run(host, ServerRequest.RestoreDeviceData, id, file, password);
        }

        /// <summary> Events are sent on separate tasks, with the state at sending: any not running is the end. </summary>
        static NSDictionary WaitDone(DaemonHost host, int operation, int mark)
        {
            // The first event for this id that is no longer running is the end, whatever its error
            // code; the wait gives up after 60 seconds.
            return host.Ui.WaitEvent(ServerEvent.LongOperationUpdated, x => x.Int("LongOperationId") == operation && !x.Bool("IsRunning"), mark, 60000);
        }

        static int SaveAccount(DaemonHost host, NSUuid id)
        {
            // Key 0 asks for a new account; its assigned key is then read back by looking the
            // account up by name.
            host.Ui.Request(ServerRequest.SavePmAccount, ("Id", id), ("Key", 0), ("Name", "Mail"), ("Password", "s3cret"), ("Login", "bob")).AssertOk();
            return Account(host, id).Int("Key");
        }

        static NSDictionary Account(DaemonHost host, NSUuid id)
        {
            // Returns null once no account named "Mail" is stored on the key.
            return host.Ui.Request(ServerRequest.GetPmAccounts, ("Id", id)).List("pmAccounts").FirstOrDefault(x => x.Str("Name") == "Mail");
        }

        static bool HasBackupPassword(DaemonHost host, NSUuid id)
        {
            return host.Ui.Request(ServerRequest.IsHasBackupPassword, ("Id", id)).Bool("IsHasBackupPassword");
        }

        /// <summary> The backup file: a 16-byte IV, then AES-CBC of a 128-byte header (1, 0, 2, 40, ...) and the records' XML. </summary>
        static string Decrypt(byte[] file, string password)
        {
            using (var aes = Aes.Create())
            {
                // The AES key is the password's UTF-8 bytes followed by zero bytes up to 32 bytes:
                // "backup-pw" gives 9 password bytes and 23 zeros, and a password longer than 32
                // bytes is cut to its first 32.
                var key = new byte[32];
                byte[] bytes = Encoding.UTF8.GetBytes(password);
                Array.Copy(bytes, key, Math.Min(bytes.Length, 32));
                aes.Key = key;
                // The first 16 bytes are the IV and everything after them is the ciphertext.
                byte[] plain = aes.DecryptCbc(file.AsSpan(16), file.AsSpan(0, 16));
                Assert.Equal(new byte[] { 1, 0, 2, 40 }, plain.Take(4));
                // The records' XML is everything after the 128-byte header.
                return Encoding.UTF8.GetString(plain, 128, plain.Length - 128);
            }
        }

        #endregion
    }
}
