// Stand-in for Apple's Foundation framework (Xamarin.Mac binding): the NS* value and collection
// types the daemon builds its port messages from. Plain managed objects, no Objective-C runtime.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Foundation
{
    /// <summary>
    /// An empty base with none of the members of Foundation's NSObject, such as Handle or the
    /// key-value coding methods.
    /// </summary>
    public class NSObject
    {
    }

    public class NSString : NSObject
    {
        public static readonly NSString Empty = new NSString("");

        readonly string value;

        public NSString(string value)
        {
            // A null argument becomes an empty string here, whereas the Xamarin NSString
            // constructor throws ArgumentNullException on null.
            this.value = value ?? "";
        }

        public static implicit operator string(NSString str)
        {
            return str?.value;
        }

        public static bool operator ==(NSString a, NSString b)
        {
            if (ReferenceEquals(a, b))
                return true;
            if (a is null || b is null)
                return false;
            return a.value == b.value;
        }

        public static bool operator !=(NSString a, NSString b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return obj is NSString other && other.value == value;
        }

        public override int GetHashCode()
        {
            return value.GetHashCode();
        }

        public override string ToString()
        {
            return value;
        }
    }

    /// <summary>
    /// Keeps the kind it was made from (int, long, double or bool), so an archive round trip
    /// gives the same kind back; every accessor converts across kinds.
    /// </summary>
    public class NSNumber : NSObject
    {
        public enum NumberKind { Int, Long, Double, Bool }

        public NumberKind Kind { get; }
        readonly long integer;
        readonly double real;

        public NSNumber(int value)
        {
            Kind = NumberKind.Int;
            integer = value;
            real = value;
        }

        public NSNumber(long value)
        {
            Kind = NumberKind.Long;
            integer = value;
            real = value;
        }

        public NSNumber(double value)
        {
            Kind = NumberKind.Double;
            integer = (long)value;
            real = value;
        }

        public NSNumber(bool value)
        {
            Kind = NumberKind.Bool;
            integer = value ? 1 : 0;
            real = integer;
        }

        public int Int32Value => (int)integer;
        public long Int64Value => integer;
        public sbyte SByteValue => (sbyte)integer;
        public double DoubleValue => real;
        public bool BoolValue => Kind == NumberKind.Double ? real != 0 : integer != 0;

        public static explicit operator int(NSNumber number)
        {
            if (number == null)
                throw new InvalidCastException("null NSNumber");
            return number.Int32Value;
        }

        public static explicit operator bool(NSNumber number)
        {
            if (number == null)
                throw new InvalidCastException("null NSNumber");
            return number.BoolValue;
        }

        public override bool Equals(object obj)
        {
            // Equality here also requires the same Kind, so NSNumber(1) and NSNumber(1.0) are not
            // equal; Foundation's NSNumber compares the numeric values and counts them equal.
            return obj is NSNumber other && other.Kind == Kind && other.integer == integer && other.real.Equals(real);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Kind, integer, real);
        }

        public override string ToString()
        {
            switch (Kind)
            {
                // A Bool prints as true or false here; Foundation's description of a boolean
                // NSNumber prints 1 or 0.
                case NumberKind.Bool: return integer != 0 ? "true" : "false";
                case NumberKind.Double: return real.ToString(System.Globalization.CultureInfo.InvariantCulture);
                default: return integer.ToString();
            }
        }
    }

    public class NSNull : NSObject
    {
        public static NSNull Null { get; } = new NSNull();

        NSNull()
        {
        }

        public override string ToString()
        {
            // Prints null, whereas Foundation's NSNull description is <null>.
            return "null";
        }
    }

    public class NSUuid : NSObject
    {
        readonly Guid guid;

        public NSUuid(string uuid)
        {
            guid = Guid.Parse(uuid);
        }

        public NSUuid(Guid guid)
        {
            this.guid = guid;
        }

        /// <summary> Canonical form: upper case with hyphens, as macOS prints identifiers. </summary>
        public string AsString()
        {
            return guid.ToString("D").ToUpperInvariant();
        }

        public Guid ToGuid()
        {
            return guid;
        }

        public override bool Equals(object obj)
        {
            return obj is NSUuid other && other.guid == guid;
        }

        public override int GetHashCode()
        {
            return guid.GetHashCode();
        }

        public override string ToString()
        {
            return AsString();
        }
    }

    public class NSData : NSObject
    {
        readonly byte[] bytes;

        NSData(byte[] bytes)
        {
            this.bytes = bytes;
        }

        public static NSData FromArray(byte[] bytes)
        {
            return new NSData((byte[])bytes.Clone());
        }

        public byte[] ToArray()
        {
            return (byte[])bytes.Clone();
        }

        public int Length => bytes.Length;
    }

    public class NSDate : NSObject
    {
        public DateTime Value { get; }

        public NSDate(DateTime value)
        {
            Value = value.ToUniversalTime();
        }
    }

    public class NSError : NSObject
    {
        public string Description { get; }

        public NSError(string description)
        {
            Description = description;
        }
    }

    public class NSErrorEventArgs : EventArgs
    {
        public NSError Error { get; }

        public NSErrorEventArgs(NSError error)
        {
            Error = error;
        }
    }

    /// <summary> Keys keep their insertion order, so printed and archived dictionaries are stable. </summary>
    public class NSDictionary : NSObject, IEnumerable<KeyValuePair<NSObject, NSObject>>
    {
        protected readonly List<KeyValuePair<NSObject, NSObject>> entries = new List<KeyValuePair<NSObject, NSObject>>();

        /// <summary> Null when the key is absent. </summary>
        public NSObject ValueForKey(NSString key)
        {
            lock (entries)
            {
                foreach (var entry in entries)
                {
                    if (entry.Key.Equals(key))
                        return entry.Value;
                }
            }
            return null;
        }

        public int Count
        {
            get
            {
                lock (entries)
                    return entries.Count;
            }
        }

        public IEnumerator<KeyValuePair<NSObject, NSObject>> GetEnumerator()
        {
            lock (entries)
                return entries.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public override string ToString()
        {
            // Prints one line, keys bare and string values quoted, e.g. {Name: "Ann", Count: 2};
            // Foundation's description instead puts each entry as key = value; on its own line.
            return "{" + string.Join(", ", this.Select(e => $"{e.Key}: {Describe(e.Value)}")) + "}";
        }

        internal static string Describe(NSObject value)
        {
            if (value is NSString)
                return "\"" + value + "\"";
            return value?.ToString() ?? "nil";
        }
    }

    public class NSMutableDictionary : NSDictionary
    {
        /// <summary> Value first, key second, as in the binding; a null value removes the key. </summary>
        public void SetValueForKey(NSObject value, NSString key)
        {
            lock (entries)
            {
                int index = entries.FindIndex(e => e.Key.Equals(key));
                if (index >= 0)
                    entries.RemoveAt(index);
                if (value == null)
                    return;
                if (index >= 0)
                    entries.Insert(index, new KeyValuePair<NSObject, NSObject>(key, value));
                else
                    entries.Add(new KeyValuePair<NSObject, NSObject>(key, value));
            }
        }
    }

    public class NSArray : NSObject, IEnumerable<NSObject>
    {
        protected readonly List<NSObject> items = new List<NSObject>();

        public int Count
        {
            get
            {
                lock (items)
                    return items.Count;
            }
        }

        public NSObject this[int index]
        {
            get
            {
                lock (items)
                    return items[index];
            }
        }

        public IEnumerator<NSObject> GetEnumerator()
        {
            lock (items)
                return items.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public override string ToString()
        {
            // Prints one line with the same quoting as NSDictionary, e.g. ["a", 2, nil];
            // Foundation's array description puts the items in parentheses over several lines.
            return "[" + string.Join(", ", this.Select(NSDictionary.Describe)) + "]";
        }
    }

    public class NSMutableArray : NSArray
    {
        public void Add(NSObject item)
        {
            lock (items)
                items.Add(item);
        }
    }
}
