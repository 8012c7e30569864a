using Valvavan.Infrastructure;

namespace Valvavan.SDK
{
    public sealed class SystemActionCommand : BleCommand
    {
        public enum Param : byte
        {
            /// <summary> The key drops its link and restarts as its bootloader. </summary>
            GotoBootloader = 1,
        }

        readonly Param param;

        public SystemActionCommand(Param param) : base(BleMessageCode.SystemAction)
        {
            this.param = param;
        }

        public override byte[] GetBuffer()
        {
            return new[] { (byte)Code, (byte)param };
        }
    }
}
