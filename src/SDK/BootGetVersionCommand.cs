/*
 * Builds the four-byte version query (command code 0), with the caller's parameter sent unchanged
 * in byte 1 and the frame CRC at offset 2. The reply only sets Result through the generic boot
 * status decoder, which needs at least two bytes.
 */
using System;
using Valvavan.Infrastructure;

namespace Valvavan.SDK
{
    public sealed class BootGetVersionCommand : BootCommand
    {
        byte param;

        public byte DeviceType { get; internal set; }
        public Version FirmwareVersion { get; internal set; }
        public Version SoftdeviceVersion { get; internal set; }
        public Version BootloaderVersion { get; internal set; }

        public BootGetVersionCommand(byte param) : base(0x00)
        {
            this.param = param;
        }

        public override byte[] GetBuffer()
        {
            byte[] buffer = null;

            buffer = new byte[4];
            buffer[0] = 0;      // код команды
            buffer[1] = param;  // параметр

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
