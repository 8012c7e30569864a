/*
 * Creates a local CFMessagePort when constructed and adds its source to the current thread's run
 * loop, so requests from the UI reach HandlePortCallBack only while that run loop runs. Each
 * request is logged, and its NSData is unarchived with secure coding into an NSDictionary that may
 * hold only the listed Foundation types. The request type and that dictionary, which may be null,
 * are then passed to the derived class's ExecuteRequest. Outgoing messages go through
 * SendDataToPort, which looks up the client port again for every send. HandlePortCallBack writes
 * to log, so a derived class has to assign it before the first request arrives.
 */
using CoreFoundation;
using Foundation;
using Valvavan.SDK;
using System;

namespace Valvavan.Mac
{
    public abstract class PortDaemon
    {
        private static readonly string ServerPortName = "com.valvavan.port.server";
        private static readonly string ClientPortName = "com.valvavan.port.client";
        private static readonly double PortSendTimeout = 10.0;
        private static readonly double PortReceiveTimeout = 10.0;

        /// <summary>
        /// Only these classes may appear in an incoming archive; decoding anything else fails and
        /// yields no dictionary.
        /// </summary>
        private static readonly Type[] ParameterTypes =
        {
            typeof(NSDictionary),
            typeof(NSArray),
            typeof(NSString),
            typeof(NSNumber),
            typeof(NSNull),
            typeof(NSData),
            typeof(NSDate),
        };

        /// <summary>
        /// Makes concurrent SendDataToPort calls run one at a time.
        /// </summary>
        private readonly object sendLocker = new object();
        
        protected EventLogger log;

        private CFMessagePort inPort;
        private CFRunLoopSource loop;

        protected PortDaemon()
        {
            // The port is registered under a fixed name, so a second instance in the same session
            // cannot take the same name.
            inPort = CFMessagePort.CreateLocalPort(ServerPortName, HandlePortCallBack, null);
            loop = inPort.CreateRunLoopSource();
            CFRunLoop.Current.AddSource(loop, CFRunLoop.ModeCommon);
        }

        public static NSObject GetNSObject(string value)
        {
            // A null string becomes NSNull, because a Foundation collection cannot hold a null
            // value.
            if (value == null)
                return NSNull.Null;

            return new NSString(value);
        }

        public static NSObject GetNSObject(int value)
        {
            return new NSNumber(value);
        }

        public static NSObject GetNSObject(bool value)
        {
            return new NSNumber(value);
        }

        public static NSObject GetNSObject(Version value)
        {
            return new NSString(value.ToString(3));
        }

        public static NSObject GetNSObject(long value)
        {
            return new NSNumber(value);
        }

        public static NSObject GetNSObject(double value)
        {
            return new NSNumber(value);
        }

        internal void SendDataToPort(int type, NSData data)
        {
            lock (sendLocker)
            {
                using (CFMessagePort outPort = CFMessagePort.CreateRemotePort(CFAllocator.Default, ClientPortName))
                {
                    // With no client listening, the message is dropped without an error.
                    if (outPort == null)
                        return;
                    // Waits up to 10 s to send and 10 s for a reply, and the reply is discarded.
                    outPort.SendRequest(type, data, PortSendTimeout, PortReceiveTimeout, NSString.Empty, out NSData responce);
                }
            }
        }

        /// <summary> Handles requests from the UI. </summary>
        public NSData HandlePortCallBack(int type, NSData parameters)
        {
            // The cast is only for logging; a number outside ServerRequest prints as that number.
            log.WriteLine("Daemon", $"<<< request from UI: {(ServerRequest)type}");

            NSDictionary paramsDict = UnarchiveParameters(parameters);
            ExecuteRequest(type, paramsDict);

            return null;
        }

        private static NSDictionary UnarchiveParameters(NSData data)
        {
            if (data == null)
                return null;

            using (var unarchiver = new NSKeyedUnarchiver(data))
            {
                unarchiver.RequiresSecureCoding = true;
                // A decoding error is ignored, and a failure or a root that is not a dictionary
                // makes the result null.
                NSObject root = unarchiver.DecodeTopLevelObject(ParameterTypes, NSKeyedArchiver.RootObjectKey.ToString(), out NSError error);
                unarchiver.FinishDecoding();
                return root as NSDictionary;
            }
        }

        protected abstract void ExecuteRequest(int type, NSDictionary parameters);
    }
}
