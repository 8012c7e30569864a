using CoreFoundation;

namespace Valvavan.Mac
{
    public static class Program
    {
        /// <summary> Starts the daemon and serves the UI's port on this thread's run loop. </summary>
        public static void Main(string[] args)
        {
            var daemon = new Daemon();
            daemon.Init();
            CFRunLoop.Current.Run();
        }
    }
}
