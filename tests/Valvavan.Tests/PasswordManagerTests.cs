/*
 * Tests logon and the password manager through the daemon against the shared portal process, and
 * tests URL normalization and account matching in process. Save sends every account field, with
 * null for each one left out. Account and Logins read the lists the daemon returns, and Found
 * sorts the names of the accounts a lookup matches. Totp computes the codes that the key's OTP is
 * checked against. NoConnection lets a DevicePasswordManager be built around a key that is never
 * connected, so its lookup rules can be tested on lists filled by hand.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Foundation;
using Valvavan.Infrastructure;
using Valvavan.Mac;
using Valvavan.SDK;
using Valvavan.Tests.Harness;
using Xunit;

namespace Valvavan.Tests
{
    /// <summary> The user's logon and the password manager on the key, as the UI uses them. </summary>
    [Collection("Daemon")]
    public class PasswordManagerTests
    {
        /// <summary>
        /// A valid base32 OTP secret, unlike the one the refusal test sends.
        /// </summary>
        const string Secret = "JBFHX9CSUMMI2IFV";

        [Fact]
        public void PmRequestsNeedALogonAndAnswerLogonIsRequiredAfterLogout()
        {
            using (var host = new DaemonHost())
            {
                // Start returns at once if the portal is already running, so each test can call
                // it.
                Harness.Portal.Start();
                var id = host.ConnectKey();
                host.Ui.Request(ServerRequest.GetPmAccounts, ("Id", id)).AssertError(ValvavanErrorCode.LogonIsRequired);
                // A wrong password fails the logon and changes nothing; the next request is still
                // refused.
                Assert.False(host.Ui.Request(ServerRequest.Logon, ("Login", Harness.Portal.Login), ("Password", "wrong"), ("Host", Harness.Portal.Url)).IsOk());
                host.Ui.Request(ServerRequest.GetPmLogins, ("Id", id)).AssertError(ValvavanErrorCode.LogonIsRequired);

                host.Logon();
                // Account requests are made only once the key's data has loaded after logon.
                host.WaitLoaded(id);
                host.Ui.Request(ServerRequest.GetPmAccounts, ("Id", id)).AssertOk();

                // Logging out by login makes the password manager refuse requests again.
                host.Ui.Request(ServerRequest.Logout, ("Login", Harness.Portal.Login)).AssertOk();
                host.Ui.Request(ServerRequest.GetPmAccounts, ("Id", id)).AssertError(ValvavanErrorCode.LogonIsRequired);
            }
        }

        [Fact]
        public void InitializeDeviceLinksTheKeyAndUnregisterDeviceRemovesIt()
        {
            using (var host = new DaemonHost())
            {
                var id = host.LogonWithKey();
                host.Ui.Request(ServerRequest.InitializeDevice, ("Id", id), ("Login", Harness.Portal.Login), ("Password", Harness.Portal.Password)).AssertOk();
                Assert.True(Device(host, id).Bool("IsInitialized"));

                // A wrong password fails to unregister and leaves the key in place; the right one
                // removes it, so Device returns null.
                Assert.False(host.Ui.Request(ServerRequest.UnregisterDevice, ("Id", id), ("Login", Harness.Portal.Login), ("Password", "wrong")).IsOk());
                host.Ui.Request(ServerRequest.UnregisterDevice, ("Id", id), ("Login", Harness.Portal.Login), ("Password", Harness.Portal.Password)).AssertOk();
                Assert.Null(Device(host, id));
            }
        }

        [Fact]
        public void AnAccountIsSavedListedChangedAndRemovedWithItsLogin()
        {
            using (var host = new DaemonHost())
            {
                var id = host.LogonWithKey();
                int mark = host.Ui.Mark;
                // Key 0 saves a new account. The URL is given with scheme and trailing slash, and
                // is listed without them.
                Save(host, id, 0, "Mail", "s3cret", "bob", Secret, "Mail", "https://mail.example.com/").AssertOk();
                host.Ui.WaitEvent(ServerEvent.PmAccountsChanged, x => x.List("newItems").Any(a => a.Str("Name") == "Mail"), mark);
                var account = Account(host, id, "Mail");
                Assert.True(account.Bool("HasOtpSecret"));
                Assert.Equal(("bob", "Mail", "mail.example.com"), (account.Str("Login"), account.Str("Apps"), account.Str("Urls")));
                Assert.Contains("bob", Logins(host, id));

                // The account's Key identifies it for the later change and removal.
                int key = account.Int("Key");
                mark = host.Ui.Mark;
                // A change without a password is accepted; the refusal test shows that a new
                // account without one is not.
                Save(host, id, key, "Webmail", null, "bob").AssertOk();
                host.Ui.WaitEvent(ServerEvent.PmAccountsChanged, x => x.List("changedItems").Any(a => a.Int("Key") == key && a.Str("Name") == "Webmail"), mark);
                Assert.Null(Account(host, id, "Mail"));
                // The change cleared the apps and urls; the next account takes their freed records.
                Save(host, id, 0, "Chat", "pw", "carol", null, "Chat", "chat.example.com").AssertOk();

                mark = host.Ui.Mark;
                host.Ui.Request(ServerRequest.RemovePmAccount, ("Id", id), ("Key", key)).AssertOk();
                // Once no account uses the first login, it also leaves the logins list.
                host.Ui.WaitEvent(ServerEvent.PmAccountsChanged, x => x.List("deletedItems").Any(a => a.Int("Key") == key), mark);
                Assert.Null(Account(host, id, "Webmail"));
                Assert.DoesNotContain("bob", Logins(host, id));

                // The other account's records are still on the key when it is read again.
                mark = host.Ui.Mark;
                host.Restart();
                host.WaitDevice(id, x => x.Bool("IsConnected") && x.Bool("IsPropertiesLoaded"), mark);
                host.WaitLoaded(id);
                // After the restart the logon is repeated, because account requests need it.
                host.Logon();
                var chat = Account(host, id, "Chat");
                Assert.Equal(("Chat", "chat.example.com"), (chat.Str("Apps"), chat.Str("Urls")));
            }
        }

        [Fact]
        public void SaveRefusesAnEmptyNameANewAccountWithoutPasswordAndABadOtpSecret()
        {
            using (var host = new DaemonHost())
            {
                var id = host.LogonWithKey();
                // The empty name, the missing password and the bad secret each fail with their own
                // code, and none of them creates the account.
                Save(host, id, 0, "", "pw", "bob").AssertError(ValvavanErrorCode.MissingMandatoryField);
                Save(host, id, 0, "Mail", null, "bob").AssertError(ValvavanErrorCode.EmptyPassword);
                Save(host, id, 0, "Mail", "pw", "bob", "not base32!").AssertError(ValvavanErrorCode.WrongFieldFormat);
                Assert.Null(Account(host, id, "Mail"));
            }
        }

        [Fact]
        public void PasswordAndOtpAreReadFromTheKey()
        {
            using (var host = new DaemonHost())
            {
                var id = host.LogonWithKey();
                Save(host, id, 0, "Mail", "s3cret", "bob", Secret).AssertOk();
                int key = Account(host, id, "Mail").Int("Key");

                Assert.Equal("s3cret", host.Ui.Request(ServerRequest.ReadPasswordFromDevice, ("Id", id), ("Key", key)).Str("Password"));

                // A 30-second step from Unix time; accepting the steps before and after allows for
                // a step boundary passed between this line and the key's read.
                long step = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
                string otp = host.Ui.Request(ServerRequest.ReadOtpFromDevice, ("Id", id), ("Key", key)).Str("Otp");
                Assert.Contains(otp, new[] { Totp(step - 1), Totp(step), Totp(step + 1) });
            }
        }

        [Fact]
        public void AccountsAreFoundByDomainAppAndLogin()
        {
            using (var host = new DaemonHost())
            {
                var id = host.LogonWithKey();
                Save(host, id, 0, "Mail", "pw", "bob", Secret, null, "https://mail.example.com").AssertOk();
                Save(host, id, 0, "Mail app", "pw", "bob", null, "MailApp").AssertOk();

                // The query domain is a subdomain of the stored URL and the login matches, so only
                // the web account is found.
                Assert.Equal(new[] { "Mail" }, Found(host, ServerRequest.GetPmAccountsByAppInfo, ("Domain", "login.mail.example.com"), ("Login", "bob")));
                // The app name matches despite differing in case.
                Assert.Equal(new[] { "Mail app" }, Found(host, ServerRequest.GetPmAccountsByAppInfo, ("AppName", "mailapp")));
                // The domain matches but the login does not, so nothing is found.
                Assert.Empty(Found(host, ServerRequest.GetPmAccountsByAppInfo, ("Domain", "mail.example.com"), ("Login", "carol")));
                // Both accounts match this query, but only the one saved with an OTP secret is
                // returned.
                Assert.Equal(new[] { "Mail" }, Found(host, ServerRequest.GetOtpAccountsByAppInfo, ("Domain", "mail.example.com"), ("AppName", "MailApp")));
            }
        }

        #region Rules

        [Fact]
        public void NamesAreUniquePerLoginAndLoginsAreReusedIgnoringCase()
        {
            using (var host = new DaemonHost())
            {
                var id = host.LogonWithKey();
                Save(host, id, 0, "Mail", "pw", "bob").AssertOk();
                Save(host, id, 0, "Mail", "pw", "carol").AssertOk();
                // The name clashes with the first login's account, ignoring case, and this login
                // equals that one ignoring case. The same name under the second login was
                // accepted.
                Save(host, id, 0, "MAIL", "pw", "Bob").AssertError(ValvavanErrorCode.DuplicateName);
                // This login differs from the first only in case, so it reuses that login rather
                // than adding a third.
                Save(host, id, 0, "Chat", "pw", "BOB").AssertOk();
                Assert.Equal(new[] { "bob", "carol" }, Logins(host, id).OrderBy(x => x));

                int chat = Account(host, id, "Chat").Int("Key");
                // Renaming an existing account onto another name of the same login, ignoring case,
                // is refused too.
                Save(host, id, chat, "mail", null, "bob").AssertError(ValvavanErrorCode.DuplicateName);
            }
        }

        [Fact]
        public void AnEmptyOtpSecretRemovesTheOtpAndNoSecretKeepsIt()
        {
            using (var host = new DaemonHost())
            {
                var id = host.LogonWithKey();
                Save(host, id, 0, "Mail", "pw", "bob", Secret).AssertOk();
                int key = Account(host, id, "Mail").Int("Key");

                // A null secret leaves the OTP as it was; an empty secret removes it, after which
                // reading an OTP fails.
                Save(host, id, key, "Mail", null, "bob").AssertOk();
                Assert.True(Account(host, id, "Mail").Bool("HasOtpSecret"));
                Save(host, id, key, "Mail", null, "bob", "").AssertOk();
                Assert.False(Account(host, id, "Mail").Bool("HasOtpSecret"));
                Assert.False(host.Ui.Request(ServerRequest.ReadOtpFromDevice, ("Id", id), ("Key", key)).IsOk());
            }
        }

        [Fact]
        public void UrlListsAreStoredWithoutProtocolTrailingSlashAndEmptyItems()
        {
            // Each comma-separated item is trimmed and loses its scheme and one trailing slash;
            // empty items are dropped, while case and paths are kept.
            Assert.Equal("Mail.example.com,app,x.org/a", Utils.NormalizeUrlList("https://Mail.example.com/, app,\n,http://x.org/a/"));
            // When every item is empty the result is an empty string, not null; only a null input
            // gives null.
            Assert.Equal("", Utils.NormalizeUrlList(" , https:// "));
            Assert.Null(Utils.NormalizeUrlList(null));
        }

        [Fact]
        public void AccountsMatchByDomainOrParentDomainAndByEqualsLines()
        {
            // The site carries a scheme, a port and a path, all of which the domain match ignores.
            var site = new AppInfo { Domain = "https://login.mail.example.com:443/x" };
            Assert.True(site.MatchesDomain("mail.example.com"));
            Assert.True(site.MatchesDomain("http://example.com/inbox"));
            // A suffix that does not begin at a label boundary does not match, and neither does a
            // deeper subdomain of the stored domain.
            Assert.False(site.MatchesDomain("ail.example.com"));
            Assert.False(site.MatchesDomain("other.mail.example.com"));

            // The password manager is built around a key that never connects. Its Logins and
            // Accounts lists are filled by hand, so the lookups run only on memory.
            var dpm = new DevicePasswordManager(null, new BleDevice(new NoConnection(), null), 41, null);
            dpm.Logins.Add(new PmLoginModel(1, "bob"));
            dpm.Accounts.Add(new PmAccountModel("k", 1, "Titled", 1, "bob", 1, "title=Inbox - Mail", 0, null, 0));
            dpm.Accounts.Add(new PmAccountModel("k", 2, "Plain", 1, "bob", 2, "Inbox - Mail", 0, null, 3));
            string[] Find(string description, string login = null) => dpm.FindAccountsByAppInfo(
                new AppInfo { Description = description, Login = login }).Select(x => x.Name).ToArray();

            // Part of the title matches only the account whose app line starts with title=. The
            // full text, in any case, matches both accounts.
            Assert.Equal(new[] { "Titled" }, Find("Inbox"));
            Assert.Equal(new[] { "Titled", "Plain" }, Find("inbox - mail"));
            // The login filter ignores case, and a login no account has excludes every match.
            Assert.Equal(new[] { "Titled" }, Find("Inbox", "BOB"));
            Assert.Empty(Find("Inbox", "carol"));
            // Of the two accounts, the OTP lookup returns only Plain.
            Assert.Equal(new[] { "Plain" }, dpm.FindOtpAccountsByAppInfo(new AppInfo { Description = "Inbox - Mail" }).Select(x => x.Name));
        }

        #endregion

        #region Helpers

        static NSDictionary Save(DaemonHost host, NSUuid id, int key, string name, string password, string login,
            string otpSecret = null, string apps = null, string urls = null)
        {
            // All eight fields are always sent, with null for those the caller leaves out.
            return host.Ui.Request(ServerRequest.SavePmAccount, ("Id", id), ("Key", key), ("Name", name), ("Password", password),
                ("Login", login), ("OtpSecret", otpSecret), ("Apps", apps), ("Urls", urls));
        }

        static NSDictionary Account(DaemonHost host, NSUuid id, string name)
        {
            // Null when no account has exactly this name; the comparison is case-sensitive.
            return host.Ui.Request(ServerRequest.GetPmAccounts, ("Id", id)).List("pmAccounts").FirstOrDefault(x => x.Str("Name") == name);
        }

        static string[] Logins(DaemonHost host, NSUuid id)
        {
            return host.Ui.Request(ServerRequest.GetPmLogins, ("Id", id)).List("pmLogins").Select(x => x.Str("Login")).ToArray();
        }

        static NSDictionary Device(DaemonHost host, NSUuid id)
        {
            return DaemonHost.FindDevice(host.Ui.Request(ServerRequest.GetDevices), id);
        }

        static string[] Found(DaemonHost host, ServerRequest request, params (string, object)[] appInfo)
        {
            var reply = host.Ui.Request(request, appInfo);
            reply.AssertOk();
            // Names are sorted so that the daemon's order does not matter to the assertions.
            return reply.List("pmAccountsByAppInfo").Select(x => x.Str("Name")).OrderBy(x => x).ToArray();
        }

        /// <summary> RFC 6238 code of the secret "JBFHX9CSUMMI2IFV" for a 30 s step. </summary>
        static string Totp(long step)
        {
            byte[] secret = { 0x48, 0x65, 0x6C, 0x6C, 0x6F, 0x21, 0xDE, 0xAD, 0xBE, 0xEF };
            // Reversing turns BitConverter's little-endian bytes into the big-endian 8-byte
            // counter that HOTP hashes.
            byte[] counter = BitConverter.GetBytes(step).Reverse().ToArray();
            byte[] hash = HMACSHA1.HashData(secret, counter);
            // SHA-1 yields 20 bytes, so hash[19] is the last one. Its low 4 bits choose an offset
            // of 0 to 15, which keeps offset + 3 within the hash.
            int offset = hash[19] & 15;
            // Four bytes from the offset form a big-endian 31-bit number, with the top bit masked
            // off.
            int code = (hash[offset] & 0x7F) << 24 | hash[offset + 1] << 16 | hash[offset + 2] << 8 | hash[offset + 3];
            // Keeps the last six decimal digits, zero-padded, so 1234 becomes 001234.
            return (code % 1000000).ToString("D6");
        }

        /// <summary> A key that is not connected, for the password manager's in-memory rules. </summary>
        class NoConnection : IBleConnection
        {
            /// <summary>
            /// Always disconnected: its events ignore subscribers, and WaitForConnect completes at
            /// once without connecting.
            /// </summary>
            public string DeviceId { get { return "k"; } }
            public ConnectionState State { get { return ConnectionState.Disconnected; } }
            public string DeviceName { get { return "Valvavan-K"; } }
            public bool IsBoot { get { return false; } }
            public event EventHandler<ConnectionStateChangedEventArgs> ConnectionStateChanged { add { } remove { } }
            public event EventHandler<DeviceEventReceivedEventArgs> DeviceEventReceived { add { } remove { } }
            public Task WaitForConnect(bool reconnect, int timeout = -1, CancellationToken cancellationToken = default(CancellationToken)) { return Task.CompletedTask; }
            public void Disconnect() { }
        }

        #endregion
    }
}
