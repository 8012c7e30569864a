// Stand-in for the ScreenLockerBinding native library (macOS screen lock and virtual keyboard) that
// the daemon uses to lock the Mac and to type the password into its login screen. Here a pretend
// login screen, shared by every instance in the process: it prints each change on standard output
// and accepts the screenPassword of the host settings file (MacHost.HostSettings).
using System;
using System.Text;
using Foundation;
using MacHost;

namespace ScreenLockerBinding
{
    public enum HDLockMethod
    {
        User,
    }

    public class HDScreenManager
    {
        static readonly object sync = new object();
        static readonly StringBuilder typed = new StringBuilder();
        static bool locked;

        public bool IsScreenLocked
        {
            get
            {
                lock (sync)
                    return locked;
            }
        }

        public void LockScreenWithMethod(HDLockMethod method)
        {
            lock (sync)
            {
                if (locked)
                    return;
                locked = true;
                typed.Clear();
                Print("screen locked");
            }
        }

        /// <summary> Wakes the display; the pretend screen has nothing to wake. </summary>
        public void WakeUp()
        {
        }

        internal static void Type(string text)
        {
            lock (sync)
            {
                if (locked)
                    typed.Append(text);
            }
        }

        /// <summary> Enter: unlocks when the typed text is the password, else clears it. </summary>
        internal static void Enter()
        {
            lock (sync)
            {
                if (!locked)
                    return;
                if (typed.ToString() == (HostSettings.Current.ScreenPassword ?? ""))
                {
                    locked = false;
                    Print("screen unlocked");
                }
                else
                {
                    Print("wrong password");
                }
                typed.Clear();
            }
        }

        static void Print(string text)
        {
            Console.WriteLine(text);
            Console.Out.Flush();
        }
    }

    public class HDVirtualKeyboardManager
    {
        const int EnterKey = 52;

        /// <summary> Only Enter (52) changes the pretend screen; other keys such as Shift (56) do nothing. </summary>
        public void PressButton(int keyCode)
        {
            if (keyCode == EnterKey)
                HDScreenManager.Enter();
        }

        public void TypeString(NSString text)
        {
            HDScreenManager.Type(text);
        }
    }
}
