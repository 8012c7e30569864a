using Valvavan.Infrastructure;

namespace Valvavan.SDK
{
    /// <summary> One HID setting of the key: what it types (a table record) on which user action. </summary>
    public class HidSettingModel
    {
        public HidDataType DataType { get; }
        public byte TableNo { get; }
        public short ItemKey { get; }
        public HidUserAction Action { get; }
        public byte Flags { get; }
        public byte[] Shortcut { get; }

        public HidSettingModel(HidDataType dataType, byte tableNo, short itemKey, HidUserAction action, byte flags, byte[] shortcut)
        {
            DataType = dataType;
            TableNo = tableNo;
            ItemKey = itemKey;
            Action = action;
            Flags = flags;
            Shortcut = shortcut;
        }
    }
}
