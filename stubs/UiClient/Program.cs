// Stand-in for the macOS UI app of the daemon: opens the client message port, sends one request to
// the daemon's server port and prints every reply and event that arrives, one line each.
// Usage: UiClient <Request> [Name=value ...] [--wait SECONDS]
using System;
using System.Globalization;
using System.Threading;
using CoreFoundation;
using Foundation;

namespace UiClient
{
    // Copy of src/Mac/ServerRequest.cs (stubs cannot reference src): the request and reply codes.
    enum ServerRequest
    {
        Ping = 1001,
        StartProximityMonitoring = 1002,
        StopProximityMonitoring = 1003,
        InputTextViaHid = 1004,
        InputPasswordViaHid = 1005,
        InputOtpViaHid = 1006,
        MakeSound = 1007,
        StartDiscovery = 1101,
        StopDiscovery = 1102,
        ConnectDiscoveredDevice = 1103,
        GetAdapterState = 1104,
        GetDevices = 1201,
        InitializeDevice = 1202,
        RemoveDevice = 1203,
        UnregisterDevice = 1204,
        UpdateDevice = 1205,
        GetStorageUsage = 1206,
        GetPmAccounts = 1301,
        GetPmLogins = 1302,
        SavePmAccount = 1303,
        RemovePmAccount = 1304,
        GetPmAccountsByAppInfo = 1305,
        ReadPasswordFromDevice = 1306,
        ReadOtpFromDevice = 1307,
        GetOtpAccountsByAppInfo = 1308,
        Logon = 1401,
        Logout = 1402,
        BackupDeviceData = 1501,
        RestoreDeviceData = 1502,
        IsHasBackupPassword = 1503,
        StopLongOperation = 1601,
        ReserveLongOperation = 1602,
        CheckForFirmwareUpdates = 1701,
        DownLoadFirmware = 1702,
        UpdateFirmware = 1703,
        SkipFirmwareUpdate = 1704,
        GetAvailableFwVersion = 1705,
        LockMac = 1801,
        UnlockMac = 1802,
    }

    // Copy of src/Mac/ServerEvent.cs: the event codes.
    enum ServerEvent
    {
        DeviceDiscovered = 1,
        DeviceLost = 2,
        DiscoveryStopped = 3,
        AdapterStateChanged = 4,
        DevicesUpdated = 5,
        ProximityUpdated = 6,
        DeviceButtonPress = 7,
        PmAccountsChanged = 8,
        LongOperationUpdated = 9,
        FirmwareUpdateAvailable = 10,
    }

    static class Program
    {
        const string ClientPortName = "com.valvavan.port.client";
        const string ServerPortName = "com.valvavan.port.server";
        const int ReplyTimeoutMs = 30000;

        static readonly object sync = new object();
        static ServerRequest request;
        static double waitSeconds;
        static CFRunLoop loop;
        static Timer timer;
        static bool replied;
        static int exitCode = 1;

        static int Main(string[] args)
        {
            var parameters = new NSMutableDictionary();
            try
            {
                ParseArguments(args, parameters);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is FormatException || ex is OverflowException)
            {
                Console.Error.WriteLine("error: " + ex.Message);
                Console.Error.WriteLine("usage: UiClient <Request> [Name=value ...] [--wait SECONDS]");
                return 2;
            }

            CFMessagePort port = CFMessagePort.CreateLocalPort(ClientPortName, OnMessage, null);
            if (port == null)
            {
                Console.Error.WriteLine($"error: the port {ClientPortName} is taken by another process");
                return 1;
            }
            loop = CFRunLoop.Current;
            loop.AddSource(port.CreateRunLoopSource(), CFRunLoop.ModeCommon);

            CFMessagePort server = CFMessagePort.CreateRemotePort(CFAllocator.Default, ServerPortName);
            if (server == null)
            {
                Console.Error.WriteLine($"error: the daemon is not running (nobody listens on {ServerPortName})");
                return 1;
            }
            NSData data = NSKeyedArchiver.ArchivedDataWithRootObject(parameters);
            int result = server.SendRequest((int)request, data, 10.0, 10.0, NSString.Empty, out NSData unused);
            if (result != 0)
            {
                Console.Error.WriteLine($"error: sending {request} to the daemon failed (code {result})");
                return 1;
            }

            // Until the reply: the 30 s limit; after it, the --wait period.
            timer = new Timer(OnTimer, null, ReplyTimeoutMs, Timeout.Infinite);
            loop.Run();
            return exitCode;
        }

        static void ParseArguments(string[] args, NSMutableDictionary parameters)
        {
            bool haveRequest = false;
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                if (arg == "--wait")
                {
                    if (i + 1 >= args.Length)
                        throw new ArgumentException("--wait needs a number of seconds");
                    waitSeconds = double.Parse(args[++i], CultureInfo.InvariantCulture);
                    if (!(waitSeconds >= 0 && waitSeconds < int.MaxValue / 1000))
                        throw new ArgumentException("--wait needs a number of seconds >= 0");
                }
                else if (!haveRequest)
                {
                    if (!Enum.TryParse(arg, true, out request) || !Enum.IsDefined(typeof(ServerRequest), request))
                        throw new ArgumentException("unknown request " + arg);
                    haveRequest = true;
                }
                else
                {
                    int equals = arg.IndexOf('=');
                    if (equals <= 0)
                        throw new ArgumentException("expected Name=value, got " + arg);
                    string name = arg.Substring(0, equals);
                    parameters.SetValueForKey(ParseValue(name, arg.Substring(equals + 1)), new NSString(name));
                }
            }
            if (!haveRequest)
                throw new ArgumentException("no request named");
        }

        /// <summary> Types a value the way the daemon reads it; a known prefix forces the type. </summary>
        static NSObject ParseValue(string name, string text)
        {
            int colon = text.IndexOf(':');
            if (colon > 0)
            {
                string rest = text.Substring(colon + 1);
                switch (text.Substring(0, colon))
                {
                    case "int": return new NSNumber(int.Parse(rest, CultureInfo.InvariantCulture));
                    case "long": return new NSNumber(long.Parse(rest, CultureInfo.InvariantCulture));
                    case "double": return new NSNumber(double.Parse(rest, CultureInfo.InvariantCulture));
                    case "bool": return new NSNumber(bool.Parse(rest));
                    case "uuid": return new NSUuid(rest);
                    case "str": return new NSString(rest);
                }
            }
            if (name == "Id")
                return new NSUuid(text);
            if (int.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int number))
                return new NSNumber(number);
            if (bool.TryParse(text, out bool flag))
                return new NSNumber(flag);
            return new NSString(text);
        }

        /// <summary> Runs on the run loop: prints the message and returns at once (no reply data). </summary>
        static NSData OnMessage(int msgid, NSData data)
        {
            Console.WriteLine(NameOf(msgid) + " " + Describe(data));
            Console.Out.Flush();

            lock (sync)
            {
                if (msgid == (int)request && !replied)
                {
                    replied = true;
                    exitCode = 0;
                    timer.Change((long)(waitSeconds * 1000), Timeout.Infinite);
                }
            }
            return null;
        }

        static void OnTimer(object state)
        {
            lock (sync)
            {
                if (!replied)
                    Console.Error.WriteLine($"error: no reply to {request} within {ReplyTimeoutMs / 1000} s");
                loop.Stop();
            }
        }

        static string NameOf(int msgid)
        {
            if (Enum.IsDefined(typeof(ServerEvent), msgid))
                return ((ServerEvent)msgid).ToString();
            if (Enum.IsDefined(typeof(ServerRequest), msgid))
                return ((ServerRequest)msgid).ToString();
            return msgid.ToString(CultureInfo.InvariantCulture);
        }

        static string Describe(NSData data)
        {
            if (data == null)
                return "null";
            using (var unarchiver = new NSKeyedUnarchiver(data))
            {
                NSObject root = unarchiver.DecodeTopLevelObject(new[] { typeof(NSObject) }, NSKeyedArchiver.RootObjectKey.ToString(), out NSError error);
                unarchiver.FinishDecoding();
                return root?.ToString() ?? "undecodable (" + error.Description + ")";
            }
        }
    }
}
