/*
 * Builds the 20-byte init frame (command code 2) that carries a 16-byte initial vector at offset
 * 4. The iv array must hold at least 16 bytes, otherwise Buffer.BlockCopy throws when the frame is
 * built.
 */
using System;

namespace Valvavan.SDK
{
    public sealed class BootInitCommand : BootCommand
    {
        byte[] iv;

        public BootInitCommand(byte[] iv) : base(0x02)
        {
            this.iv = iv;
        }

        public override byte[] GetBuffer()
        {
            byte[] buffer = null;

            buffer = new byte[20];
            buffer[0] = 2;      // код команды
            buffer[1] = 0;
            Buffer.BlockCopy(iv, 0, buffer, 4, 16);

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
