/*
 * Builds a 20-byte data frame (command code 3) with a packet number in byte 1 and 16 payload bytes
 * at offset 4. The command keeps only a reference to xData and copies it in GetBuffer, so the
 * array must not change until the frame is built.
 */
using System;

namespace Valvavan.SDK
{
    public sealed class BootXferCommand : BootCommand
    {
        byte pn;
        byte[] xData;

        public BootXferCommand(byte[] xData, byte pn) : base(0x03)
        {
            this.xData = xData;
            this.pn = pn;
        }

        public override byte[] GetBuffer()
        {
            byte[] buffer = null;

            buffer = new byte[20];
            buffer[0] = 3;      // код команды
            buffer[1] = pn;     // номер посылки
            Buffer.BlockCopy(xData, 0, buffer, 4, 16);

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
