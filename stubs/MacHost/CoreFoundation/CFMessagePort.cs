// Stand-in for CoreFoundation's CFMessagePort (and CFAllocator): the named local/remote ports over
// which the daemon and the UI app exchange requests, replies and events. Here a port is a Unix
// domain socket named after the port in the temp folder (Path.GetTempPath(), so TMPDIR moves it).
// One connection carries one message: request frame = msgid (int32), wants-reply flag (byte),
// data length (int32, -1 = no data), data; reply frame = length (int32, -1 = no data), data.
// Integers are little-endian.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Foundation;

namespace CoreFoundation
{
    public class CFAllocator
    {
        public static CFAllocator Default { get; } = new CFAllocator();

        CFAllocator()
        {
        }
    }

    public class CFMessagePort : IDisposable
    {
        // The CFMessagePortSendRequest result codes.
        const int Success = 0;
        const int SendTimeoutError = -1;
        const int ReceiveTimeoutError = -2;
        const int IsInvalidError = -3;
        const int TransportError = -4;
        const int BecameInvalidError = -5;

        const int AcceptedReadTimeoutMs = 10000;

        readonly string path;
        readonly Func<int, NSData, NSData> callback;
        readonly object sync = new object();
        readonly Queue<Message> pending = new Queue<Message>();
        CFRunLoop loop;
        CFRunLoopSource source;
        bool disposed;

        class Message
        {
            public int MsgId;
            public NSData Data;
            public Socket ReplyTo;
        }

        CFMessagePort(string path, Func<int, NSData, NSData> callback)
        {
            this.path = path;
            this.callback = callback;
        }

        static string PathOf(string name)
        {
            return Path.Combine(Path.GetTempPath(), name);
        }

        static Socket NewSocket()
        {
            return new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        }

        static bool IsListening(string path)
        {
            using (Socket probe = NewSocket())
            {
                try
                {
                    probe.Connect(new UnixDomainSocketEndPoint(path));
                    return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Listens on the name; null when a live port already has it (a stale socket file is
        /// removed). The callback runs on the run loop the port's source is added to.
        /// </summary>
        public static CFMessagePort CreateLocalPort(string name, Func<int, NSData, NSData> callback, CFAllocator allocator)
        {
            string path = PathOf(name);
            if (IsListening(path))
                return null;

            Socket listener = NewSocket();
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
                listener.Bind(new UnixDomainSocketEndPoint(path));
                listener.Listen(16);
            }
            catch (Exception ex) when (ex is SocketException || ex is IOException || ex is UnauthorizedAccessException)
            {
                listener.Dispose();
                return null;
            }

            var port = new CFMessagePort(path, callback);
            var thread = new Thread(() => port.AcceptLoop(listener));
            thread.IsBackground = true;
            thread.Name = "CFMessagePort " + name;
            thread.Start();
            return port;
        }

        /// <summary> Null when nobody listens on the name. </summary>
        public static CFMessagePort CreateRemotePort(CFAllocator allocator, string name)
        {
            string path = PathOf(name);
            return IsListening(path) ? new CFMessagePort(path, null) : null;
        }

        public CFRunLoopSource CreateRunLoopSource()
        {
            lock (sync)
                return source ??= new CFRunLoopSource(this);
        }

        /// <summary> Called by CFRunLoop.AddSource: messages go to that loop from now on. </summary>
        internal void Attach(CFRunLoop runLoop)
        {
            lock (sync)
            {
                loop = runLoop;
                while (pending.Count > 0)
                {
                    Message message = pending.Dequeue();
                    loop.Enqueue(() => Dispatch(message));
                }
            }
        }

        /// <summary>
        /// Sends one message; with a non-null replyMode waits up to rcvTimeout seconds for the
        /// reply. 0 on success, a negative CFMessagePort error code otherwise; never throws.
        /// </summary>
        public int SendRequest(int msgid, NSData data, double sendTimeout, double rcvTimeout, NSString replyMode, out NSData replyData)
        {
            replyData = null;
            if (disposed)
                return IsInvalidError;
            using (Socket socket = NewSocket())
            {
                try
                {
                    socket.Connect(new UnixDomainSocketEndPoint(path));
                }
                catch (SocketException)
                {
                    return IsInvalidError;
                }

                try
                {
                    socket.SendTimeout = ToMilliseconds(sendTimeout);
                    byte[] body = data?.ToArray();
                    var frame = new MemoryStream();
                    var writer = new BinaryWriter(frame);
                    writer.Write(msgid);
                    writer.Write((byte)(replyMode != null ? 1 : 0));
                    writer.Write(body?.Length ?? -1);
                    if (body != null)
                        writer.Write(body);
                    writer.Flush();
                    SendAll(socket, frame.ToArray());
                }
                catch (Exception ex)
                {
                    return IsTimeout(ex) ? SendTimeoutError : TransportError;
                }

                if (replyMode == null)
                    return Success;

                try
                {
                    socket.ReceiveTimeout = ToMilliseconds(rcvTimeout);
                    byte[] header = ReadExactly(socket, 4);
                    if (header == null)
                        return BecameInvalidError;
                    int length = BinaryPrimitives.ReadInt32LittleEndian(header);
                    if (length >= 0)
                    {
                        byte[] body = ReadExactly(socket, length);
                        if (body == null)
                            return BecameInvalidError;
                        replyData = NSData.FromArray(body);
                    }
                    return Success;
                }
                catch (Exception ex)
                {
                    return IsTimeout(ex) ? ReceiveTimeoutError : TransportError;
                }
            }
        }

        /// <summary> Releases the port: a remote port sends nothing more. </summary>
        public void Dispose()
        {
            disposed = true;
        }

        void AcceptLoop(Socket listener)
        {
            while (true)
            {
                Socket connection;
                try
                {
                    connection = listener.Accept();
                }
                catch (SocketException ex)
                {
                    Console.Error.WriteLine("CFMessagePort: stopped listening on " + path + ": " + ex.Message);
                    return;
                }
                try
                {
                    connection.ReceiveTimeout = AcceptedReadTimeoutMs;
                    // A connection closed before a full frame (such as the probe of IsListening)
                    // carries no message.
                    byte[] header = ReadExactly(connection, 9);
                    if (header == null)
                    {
                        connection.Dispose();
                        continue;
                    }
                    var message = new Message { MsgId = BinaryPrimitives.ReadInt32LittleEndian(header) };
                    bool wantsReply = header[4] != 0;
                    int length = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(5));
                    if (length >= 0)
                    {
                        byte[] body = ReadExactly(connection, length);
                        if (body == null)
                        {
                            connection.Dispose();
                            continue;
                        }
                        message.Data = NSData.FromArray(body);
                    }
                    if (wantsReply)
                        message.ReplyTo = connection;
                    else
                        connection.Dispose();
                    Post(message);
                }
                catch (Exception)
                {
                    connection.Dispose();
                }
            }
        }

        void Post(Message message)
        {
            lock (sync)
            {
                if (loop == null)
                    pending.Enqueue(message);
                else
                    loop.Enqueue(() => Dispatch(message));
            }
        }

        /// <summary> Runs on the run loop thread: the callback, then the reply to the sender. </summary>
        void Dispatch(Message message)
        {
            NSData reply = null;
            try
            {
                reply = callback(message.MsgId, message.Data);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("CFMessagePort: the callback for message " + message.MsgId + " failed: " + ex);
            }

            if (message.ReplyTo == null)
                return;
            try
            {
                byte[] body = reply?.ToArray();
                var frame = new byte[4 + (body?.Length ?? 0)];
                BinaryPrimitives.WriteInt32LittleEndian(frame, body?.Length ?? -1);
                if (body != null)
                    body.CopyTo(frame, 4);
                SendAll(message.ReplyTo, frame);
            }
            catch (Exception)
            {
                // The sender gave up waiting or went away.
            }
            finally
            {
                message.ReplyTo.Dispose();
            }
        }

        static void SendAll(Socket socket, byte[] bytes)
        {
            int sent = 0;
            while (sent < bytes.Length)
                sent += socket.Send(bytes, sent, bytes.Length - sent, SocketFlags.None);
        }

        /// <summary> Null when the peer closes the connection first. </summary>
        static byte[] ReadExactly(Socket socket, int count)
        {
            var buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = socket.Receive(buffer, read, count - read, SocketFlags.None);
                if (n == 0)
                    return null;
                read += n;
            }
            return buffer;
        }

        static int ToMilliseconds(double seconds)
        {
            // 0 would mean "no timeout" to a socket.
            return (int)Math.Clamp(seconds * 1000, 1, int.MaxValue);
        }

        static bool IsTimeout(Exception ex)
        {
            return ex is SocketException socketException && socketException.SocketErrorCode == SocketError.TimedOut;
        }
    }
}
