// Stand-in for Foundation's NSKeyedArchiver / NSKeyedUnarchiver: turns the dictionaries that the
// daemon and the UI exchange over the message port into bytes and back. Its own compact binary
// format (not Apple's keyed plist); every value carries a type tag, so each node keeps its type.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Foundation
{
    public static class NSKeyedArchiver
    {
        internal static readonly byte[] Magic = Encoding.ASCII.GetBytes("VKA1");

        internal const byte TagNull = 0;
        internal const byte TagString = 1;
        internal const byte TagInt = 2;
        internal const byte TagLong = 3;
        internal const byte TagDouble = 4;
        internal const byte TagBool = 5;
        internal const byte TagData = 6;
        internal const byte TagDate = 7;
        internal const byte TagUuid = 8;
        internal const byte TagDictionary = 9;
        internal const byte TagArray = 10;

        /// <summary> The key under which ArchivedDataWithRootObject stores the root. </summary>
        public static NSString RootObjectKey { get; } = new NSString("root");

        /// <summary> The archive holds one top-level dictionary: { RootObjectKey: root }. </summary>
        public static NSData ArchivedDataWithRootObject(NSObject root)
        {
            if (root == null)
                throw new ArgumentNullException(nameof(root));

            var top = new NSMutableDictionary();
            top.SetValueForKey(root, RootObjectKey);

            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, Encoding.UTF8))
            {
                writer.Write(Magic);
                Write(writer, top);
                writer.Flush();
                return NSData.FromArray(stream.ToArray());
            }
        }

        static void Write(BinaryWriter writer, NSObject value)
        {
            switch (value)
            {
                case NSNull _:
                    writer.Write(TagNull);
                    break;
                case NSString str:
                    writer.Write(TagString);
                    writer.Write(str.ToString());
                    break;
                case NSNumber number:
                    WriteNumber(writer, number);
                    break;
                case NSData data:
                    byte[] bytes = data.ToArray();
                    writer.Write(TagData);
                    writer.Write(bytes.Length);
                    writer.Write(bytes);
                    break;
                case NSDate date:
                    writer.Write(TagDate);
                    writer.Write(date.Value.Ticks);
                    break;
                case NSUuid uuid:
                    writer.Write(TagUuid);
                    writer.Write(uuid.ToGuid().ToByteArray());
                    break;
                case NSDictionary dictionary:
                    var entries = new List<KeyValuePair<NSObject, NSObject>>(dictionary);
                    writer.Write(TagDictionary);
                    writer.Write(entries.Count);
                    foreach (var entry in entries)
                    {
                        Write(writer, entry.Key);
                        Write(writer, entry.Value);
                    }
                    break;
                case NSArray array:
                    var items = new List<NSObject>(array);
                    writer.Write(TagArray);
                    writer.Write(items.Count);
                    foreach (var item in items)
                        Write(writer, item);
                    break;
                default:
                    throw new ArgumentException("cannot archive " + (value?.GetType().Name ?? "a null value"));
            }
        }

        static void WriteNumber(BinaryWriter writer, NSNumber number)
        {
            switch (number.Kind)
            {
                case NSNumber.NumberKind.Int:
                    writer.Write(TagInt);
                    writer.Write(number.Int32Value);
                    break;
                case NSNumber.NumberKind.Long:
                    writer.Write(TagLong);
                    writer.Write(number.Int64Value);
                    break;
                case NSNumber.NumberKind.Double:
                    writer.Write(TagDouble);
                    writer.Write(number.DoubleValue);
                    break;
                default:
                    writer.Write(TagBool);
                    writer.Write(number.BoolValue);
                    break;
            }
        }
    }

    /// <summary>
    /// Reads what NSKeyedArchiver wrote. Dictionaries and arrays come back as the mutable kinds.
    /// The allowed-types list is not checked; bad bytes give null and an error, never an exception.
    /// </summary>
    public class NSKeyedUnarchiver : IDisposable
    {
        const int MaxDepth = 100;

        readonly NSData data;

        /// <summary>
        /// Stored only, and nothing in this stub reads it, whereas Apple's unarchiver with secure
        /// coding on refuses to decode classes outside the allowed set.
        /// </summary>
        public bool RequiresSecureCoding { get; set; }

        public NSKeyedUnarchiver(NSData data)
        {
            this.data = data;
        }

        public NSObject DecodeTopLevelObject(Type[] allowedTypes, string key, out NSError error)
        {
            error = null;
            try
            {
                byte[] bytes = data?.ToArray() ?? new byte[0];
                using (var reader = new BinaryReader(new MemoryStream(bytes), Encoding.UTF8))
                {
                    byte[] magic = reader.ReadBytes(NSKeyedArchiver.Magic.Length);
                    if (!magic.AsSpan().SequenceEqual(NSKeyedArchiver.Magic))
                        throw new FormatException("not a keyed archive");

                    NSDictionary top = Read(reader, 0) as NSDictionary;
                    NSObject value = top?.ValueForKey(new NSString(key ?? ""));
                    if (value == null)
                        error = new NSError("no object under the key " + key);
                    return value;
                }
            }
            catch (Exception ex)
            {
                error = new NSError("cannot decode the archive: " + ex.Message);
                return null;
            }
        }

        static NSObject Read(BinaryReader reader, int depth)
        {
            if (depth > MaxDepth)
                throw new FormatException("nested too deeply");

            byte tag = reader.ReadByte();
            switch (tag)
            {
                case NSKeyedArchiver.TagNull:
                    return NSNull.Null;
                case NSKeyedArchiver.TagString:
                    return new NSString(reader.ReadString());
                case NSKeyedArchiver.TagInt:
                    return new NSNumber(reader.ReadInt32());
                case NSKeyedArchiver.TagLong:
                    return new NSNumber(reader.ReadInt64());
                case NSKeyedArchiver.TagDouble:
                    return new NSNumber(reader.ReadDouble());
                case NSKeyedArchiver.TagBool:
                    return new NSNumber(reader.ReadBoolean());
                case NSKeyedArchiver.TagData:
                    return NSData.FromArray(ReadExactly(reader, reader.ReadInt32()));
                case NSKeyedArchiver.TagDate:
                    return new NSDate(new DateTime(reader.ReadInt64(), DateTimeKind.Utc));
                case NSKeyedArchiver.TagUuid:
                    return new NSUuid(new Guid(ReadExactly(reader, 16)));
                case NSKeyedArchiver.TagDictionary:
                    var dictionary = new NSMutableDictionary();
                    int entryCount = ReadCount(reader);
                    for (int i = 0; i < entryCount; i++)
                    {
                        // Only string keys are accepted here, while Apple's unarchiver restores
                        // dictionaries whose keys are of any archivable class.
                        NSString key = Read(reader, depth + 1) as NSString;
                        NSObject value = Read(reader, depth + 1);
                        if (key == null)
                            throw new FormatException("dictionary key is not a string");
                        dictionary.SetValueForKey(value, key);
                    }
                    return dictionary;
                case NSKeyedArchiver.TagArray:
                    var array = new NSMutableArray();
                    int itemCount = ReadCount(reader);
                    for (int i = 0; i < itemCount; i++)
                        array.Add(Read(reader, depth + 1));
                    return array;
                default:
                    throw new FormatException("unknown type tag " + tag);
            }
        }

        static int ReadCount(BinaryReader reader)
        {
            int count = reader.ReadInt32();
            // Every element takes at least one byte, so a larger count is corrupt.
            if (count < 0 || count > reader.BaseStream.Length - reader.BaseStream.Position)
                throw new FormatException("bad element count");
            return count;
        }

        static byte[] ReadExactly(BinaryReader reader, int length)
        {
            if (length < 0 || length > reader.BaseStream.Length - reader.BaseStream.Position)
                throw new FormatException("bad length");
            return reader.ReadBytes(length);
        }

        /// <summary>
        /// Empty in this stub, whereas Apple's FinishDecoding completes the decoding and tells the
        /// unarchiver's delegate that it has finished.
        /// </summary>
        public void FinishDecoding()
        {
        }

        public void Dispose()
        {
        }
    }
}
