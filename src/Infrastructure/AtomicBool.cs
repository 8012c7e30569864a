using System.Threading;

namespace Valvavan.Infrastructure
{
    /// <summary> A flag read and written with full fences, for fields shared between callback threads. </summary>
    public struct AtomicBool
    {
        int value;

        public bool Value
        {
            get { return Volatile.Read(ref value) != 0; }
            set { Volatile.Write(ref this.value, value ? 1 : 0); }
        }

        public static implicit operator AtomicBool(bool value)
        {
            return new AtomicBool { Value = value };
        }

        public static implicit operator bool(AtomicBool value)
        {
            return value.Value;
        }
    }
}
