// Stand-in for CoreBluetooth's CBUUID (macOS): the identifier of a GATT service or characteristic,
// compared by value, so the daemon can recognise the key's services and characteristics.
using System;
using System.Globalization;

namespace CoreBluetooth
{
    public class CBUUID
    {
        // 16-bit UUIDs are short forms of 0000xxxx-0000-1000-8000-00805F9B34FB.
        const string BaseSuffix = "-0000-1000-8000-00805F9B34FB";

        readonly Guid value;

        CBUUID(Guid value)
        {
            this.value = value;
        }

        /// <summary> Accepts the 128-bit form ("6B1E0001-3C4D-...") and the 16-bit form ("180A"). </summary>
        public static CBUUID FromString(string uuid)
        {
            if (uuid != null && uuid.Length == 4)
            {
                ushort shortForm = ushort.Parse(uuid, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                return new CBUUID(Guid.Parse(shortForm.ToString("X8") + BaseSuffix));
            }
            return new CBUUID(Guid.Parse(uuid));
        }

        public static bool operator ==(CBUUID a, CBUUID b)
        {
            if (ReferenceEquals(a, b))
                return true;
            if (a is null || b is null)
                return false;
            return a.value == b.value;
        }

        public static bool operator !=(CBUUID a, CBUUID b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return obj is CBUUID other && other.value == value;
        }

        public override int GetHashCode()
        {
            return value.GetHashCode();
        }
    }
}
