/*
 * Builds the six-byte apply frame (command code 5, parameter byte 0, the number of committed
 * blocks at offset 4, CRC at offset 2). A reply counts as success when it is at least two bytes
 * long and its status byte is zero.
 */
namespace Valvavan.SDK
{
    public sealed class BootApplyCommand : BootCommand
    {
        ushort blockCount;

        public BootApplyCommand(ushort blockCount) : base(0x05)
        {
            this.blockCount = blockCount;
        }

        public override byte[] GetBuffer()
        {
            byte[] buffer = null;

            buffer = new byte[6];
            buffer[0] = 5;      // код команды
            buffer[1] = 0;
            PutValue(blockCount, buffer, 4);

            CalcCrc(buffer);

            return buffer;
        }

        public override void OnCommandResponse(byte[] data)
        {
            DecodeGenericBootResponse(data, 2);

            base.OnCommandResponse(data);
        }
    }
}
