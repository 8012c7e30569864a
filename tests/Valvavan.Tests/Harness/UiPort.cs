/*
 * Stands in for the UI app's side of the message ports so tests can drive the daemon. The
 * constructor starts a background thread that opens the client port on that thread's run loop.
 * Every incoming message is decoded into a dictionary and appended to one shared list, which is
 * locked and pulsed on each add. Requests are archived dictionaries sent to the server port, and
 * their replies come back later as messages with the request's code. Callers take a Mark before
 * acting and then wait, test or list only the messages after it. The NS extensions read typed
 * values out of those dictionaries and assert on the Result and ErrorCode fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CoreFoundation;
using Foundation;
using Valvavan.Mac;
using Xunit;

namespace Valvavan.Tests.Harness
{
    /// <summary>
    /// The test's side of the port, as the UI app has it: the client port receives replies and
    /// events on a run loop thread of its own; requests go to the daemon's server port.
    /// </summary>
    public sealed class UiPort
    {
        const string ClientPortName = "com.valvavan.port.client";
        const string ServerPortName = "com.valvavan.port.server";

        /// <summary>
        /// Every message received, in arrival order and never cleared, so a count taken earlier
        /// stays a valid index. The list is also the monitor that OnMessage pulses and TryWaitFor
        /// waits on.
        /// </summary>
        readonly List<(int Code, NSDictionary Data)> messages = new List<(int, NSDictionary)>();
        readonly CFRunLoop loop;

        /// <summary> Opens the client port in the current TMPDIR. </summary>
        public UiPort()
        {
            // The run loop is only known inside the thread, so it is handed out through this
            // variable and the ready event.
            CFRunLoop started = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                var port = CFMessagePort.CreateLocalPort(ClientPortName, OnMessage, null);
                started = CFRunLoop.Current;
                // Adding the source in the common modes lets the loop service the port whichever
                // common mode it runs in.
                started.AddSource(port.CreateRunLoopSource(), CFRunLoop.ModeCommon);
                ready.Set();
                // Run blocks this thread, and it serves messages until Close stops the loop.
                started.Run();
            }) { IsBackground = true };
            thread.Start();
            // Waiting here means the port is listening before the constructor returns, so a
            // request sent right after cannot get a reply with no one to receive it.
            ready.Wait();
            loop = started;
        }

        public void Close()
        {
            loop.Stop();
        }

        /// <summary>
        /// Runs on the run loop thread. A message without data is stored with a null dictionary.
        /// </summary>
        NSData OnMessage(int code, NSData data)
        {
            NSDictionary dictionary = null;
            if (data != null)
            {
                using (var unarchiver = new NSKeyedUnarchiver(data))
                    dictionary = unarchiver.DecodeTopLevelObject(null, NSKeyedArchiver.RootObjectKey.ToString(), out NSError error) as NSDictionary;
            }

            lock (messages)
            {
                messages.Add((code, dictionary));
                // Wakes every waiting TryWaitFor so each one rescans the list for its own code and
                // match.
                Monitor.PulseAll(messages);
            }
            // Returning null sends no data back to the sender; the real reply arrives later as a
            // message of its own.
            return null;
        }

        /// <summary> How many messages have arrived; a mark to wait for later ones. </summary>
        public int Mark
        {
            get
            {
                lock (messages)
                    return messages.Count;
            }
        }

        /// <summary>
        /// Sends the request and returns its reply. Values: string, int, bool, double, NSObject
        /// (an NSUuid for ids), or null to leave the parameter out.
        /// </summary>
        public NSDictionary Request(ServerRequest request, params (string Name, object Value)[] parameters)
        {
            var dictionary = new NSMutableDictionary();
            foreach (var (name, value) in parameters)
                dictionary.SetValueForKey(ToNSObject(value), new NSString(name));

            // The mark is taken before sending: a reply that arrived before a mark taken after
            // Send would be skipped, and the wait would time out.
            int mark = Mark;
            Send((int)request, NSKeyedArchiver.ArchivedDataWithRootObject(dictionary));
            return WaitFor((int)request, null, mark, 30000);
        }

        /// <summary> Sends when the daemon listens; false when it does not (yet). </summary>
        public static bool TrySend(int code, NSData data)
        {
            // A new remote port is looked up on each send. It is null while no server port of that
            // name is registered.
            var port = CFMessagePort.CreateRemotePort(CFAllocator.Default, ServerPortName);
            // The 10 s send and receive timeouts apply to the transport only; the out reply is
            // discarded, and a status of 0 means sent.
            return port != null && port.SendRequest(code, data, 10, 10, NSString.Empty, out NSData reply) == 0;
        }

        static void Send(int code, NSData data)
        {
            Assert.True(TrySend(code, data), "the daemon does not listen");
        }

        /// <summary>
        /// With the default since of 0, an event that arrived before the current action also
        /// satisfies the wait.
        /// </summary>
        public NSDictionary WaitEvent(ServerEvent serverEvent, Func<NSDictionary, bool> match = null, int since = 0, int timeoutMs = 20000)
        {
            return WaitFor((int)serverEvent, match, since, timeoutMs);
        }

        /// <summary> Whether such an event arrives within the time; for what must not happen. </summary>
        public bool HasEvent(ServerEvent serverEvent, Func<NSDictionary, bool> match, int since, int timeoutMs)
        {
            // When nothing matches, this takes the whole timeoutMs, so each negative check costs
            // that long.
            return TryWaitFor((int)serverEvent, match, since, timeoutMs, out NSDictionary data);
        }

        public List<NSDictionary> Events(ServerEvent serverEvent, int since = 0)
        {
            // Returns a copy made under the lock, so later arrivals do not change it.
            lock (messages)
                return messages.Skip(since).Where(x => x.Code == (int)serverEvent).Select(x => x.Data).ToList();
        }

        NSDictionary WaitFor(int code, Func<NSDictionary, bool> match, int since, int timeoutMs)
        {
            Assert.True(TryWaitFor(code, match, since, timeoutMs, out NSDictionary data), $"no message {code} arrived in time");
            return data;
        }

        bool TryWaitFor(int code, Func<NSDictionary, bool> match, int since, int timeoutMs, out NSDictionary data)
        {
            // The deadline is fixed once, so wake-ups for unrelated messages do not lengthen the
            // total wait.
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            lock (messages)
            {
                while (true)
                {
                    // The whole tail after since is rescanned on each wake-up, and the earliest
                    // match wins.
                    var found = messages.Skip(since).Where(x => x.Code == code && (match == null || match(x.Data))).ToList();
                    if (found.Count > 0)
                    {
                        data = found[0].Data;
                        return true;
                    }

                    var left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                    {
                        data = null;
                        return false;
                    }
                    // Releases the lock while waiting and returns on a pulse or when the remaining
                    // time runs out, then loops to rescan.
                    Monitor.Wait(messages, left);
                }
            }
        }

        /// <summary>
        /// NSObject is tested before the plain types, so an NSUuid passes through unchanged. Any
        /// other type, such as a long, throws.
        /// </summary>
        static NSObject ToNSObject(object value)
        {
            switch (value)
            {
                case null: return null;
                case NSObject ns: return ns;
                case string s: return new NSString(s);
                case int i: return new NSNumber(i);
                case bool b: return new NSNumber(b);
                case double d: return new NSNumber(d);
                default: throw new ArgumentException($"no NS type for {value.GetType().Name}");
            }
        }
    }

    /// <summary> Reading values out of decoded replies and events. </summary>
    public static class NS
    {
        public static string Str(this NSDictionary dictionary, string key)
        {
            var value = dictionary.ValueForKey(new NSString(key));
            // An NSNull, a missing key or a value of any other type gives null; an NSUuid gives
            // its string form.
            return value is NSNull ? null : (value as NSString)?.ToString() ?? (value as NSUuid)?.AsString();
        }

        public static int Int(this NSDictionary dictionary, string key)
        {
            // Throws when the key is missing or its value is not an NSNumber, and the same holds
            // for Double and Bool.
            return ((NSNumber)dictionary.ValueForKey(new NSString(key))).Int32Value;
        }

        public static double Double(this NSDictionary dictionary, string key)
        {
            return ((NSNumber)dictionary.ValueForKey(new NSString(key))).DoubleValue;
        }

        public static bool Bool(this NSDictionary dictionary, string key)
        {
            return ((NSNumber)dictionary.ValueForKey(new NSString(key))).BoolValue;
        }

        public static List<NSDictionary> List(this NSDictionary dictionary, string key)
        {
            // Throws if any element of the array is not a dictionary.
            return ((NSArray)dictionary.ValueForKey(new NSString(key))).Cast<NSDictionary>().ToList();
        }

        public static bool IsOk(this NSDictionary reply)
        {
            return reply.Bool("Result");
        }

        public static void AssertOk(this NSDictionary reply)
        {
            // The reply's ErrorMessage becomes the failure text, so a failed request reports the
            // daemon's reason.
            Assert.True(reply.Bool("Result"), reply.Str("ErrorMessage"));
        }

        /// <summary> The reply is an error with this code. </summary>
        public static void AssertError(this NSDictionary reply, Valvavan.SDK.ValvavanErrorCode code)
        {
            // Checks Result first so that a successful reply fails here even when it carries an
            // ErrorCode.
            Assert.False(reply.Bool("Result"));
            Assert.Equal(code, (Valvavan.SDK.ValvavanErrorCode)reply.Int("ErrorCode"));
        }
    }
}
