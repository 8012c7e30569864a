using Valvavan.Infrastructure;

namespace Valvavan.SDK
{
    /// <summary> Asks the key for a burst of RSSI events, 100 ms apart, instead of one a second. </summary>
    public sealed class BoostRssiEventsCommand : BleCommand
    {
        readonly byte count;

        public BoostRssiEventsCommand(byte count) : base(BleMessageCode.BoostRssiEvents)
        {
            this.count = count;
        }

        public override byte[] GetBuffer()
        {
            return new[] { (byte)Code, count };
        }
    }
}
