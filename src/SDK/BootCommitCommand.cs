/*
 * Builds the eight-byte commit frame (command code 4) that confirms one uploaded block by giving
 * its block number at offset 4 and that block's data CRC at offset 6. The frame CRC goes at offset
 * 2, and the reply is decoded by the generic boot decoder.
 */
namespace Valvavan.SDK
{
    public sealed class BootCommitCommand : BootCommand
    {
        ushort blockNumber;
        ushort blockCrc;

        public BootCommitCommand(ushort blockNumber, ushort blockCrc) : base(0x04)
        {
            this.blockNumber = blockNumber;
            this.blockCrc = blockCrc;
        }

        public override byte[] GetBuffer()
        {
            byte[] buffer = null;

            buffer = new byte[8];
            buffer[0] = 4;      // код команды
            buffer[1] = 0;
            PutValue(blockNumber, buffer, 4);
            PutValue(blockCrc, buffer, 6);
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
