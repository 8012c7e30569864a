using Valvavan.Infrastructure;

namespace Valvavan.SDK
{
    /// <summary> Makes the key play a sound pattern; the four values shape the pattern. </summary>
    public sealed class NotificationCommand : BleCommand
    {
        public enum CommandParam : byte
        {
            PlayPatternNow = 1,
        }

        readonly CommandParam param;
        readonly byte[] values;

        public NotificationCommand(CommandParam param, byte value1, byte value2, byte value3, byte value4)
            : base(BleMessageCode.Notification)
        {
            this.param = param;
            values = new[] { value1, value2, value3, value4 };
        }

        public override byte[] GetBuffer()
        {
            return new[] { (byte)Code, (byte)param, values[0], values[1], values[2], values[3] };
        }
    }
}
