// Stand-in for CoreFoundation's CFRunLoop and CFRunLoopSource: the per-thread loop on which the
// message port callbacks of the daemon (and of the UI stand-in) run. A plain work queue that
// Run() drains on the calling thread until Stop() is called.
using System;
using System.Collections.Generic;
using System.Threading;
using Foundation;

namespace CoreFoundation
{
    public class CFRunLoop
    {
        [ThreadStatic]
        static CFRunLoop current;

        readonly Queue<Action> work = new Queue<Action>();
        bool stopRequested;

        CFRunLoop()
        {
        }

        /// <summary> The loop of the calling thread, made on first use. </summary>
        public static CFRunLoop Current => current ??= new CFRunLoop();

        /// <summary> Modes are not modelled: every source is served in every mode. </summary>
        public static NSString ModeCommon { get; } = new NSString("kCFRunLoopCommonModes");

        public void AddSource(CFRunLoopSource source, NSString mode)
        {
            source.Port.Attach(this);
        }

        internal void Enqueue(Action action)
        {
            lock (work)
            {
                work.Enqueue(action);
                Monitor.PulseAll(work);
            }
        }

        /// <summary>
        /// Runs the queued work on the calling thread until Stop(); a Stop() made while the loop
        /// was not running makes the next Run() return at once.
        /// </summary>
        public void Run()
        {
            while (true)
            {
                Action action;
                lock (work)
                {
                    while (work.Count == 0 && !stopRequested)
                        Monitor.Wait(work);
                    if (stopRequested)
                    {
                        stopRequested = false;
                        return;
                    }
                    action = work.Dequeue();
                }
                action();
            }
        }

        public void Stop()
        {
            lock (work)
            {
                stopRequested = true;
                Monitor.PulseAll(work);
            }
        }
    }

    public class CFRunLoopSource
    {
        internal CFMessagePort Port { get; }

        internal CFRunLoopSource(CFMessagePort port)
        {
            Port = port;
        }
    }
}
