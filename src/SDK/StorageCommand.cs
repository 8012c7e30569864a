/*
 * Sends a storage request as the code byte followed by the caller's parameter bytes, and keeps the
 * reply's payload in Data.
 */
using System;
using Valvavan.Infrastructure;

namespace Valvavan.SDK
{
    /// <summary> One storage request of BleDbStorage; Data is the reply after the status byte. </summary>
    internal sealed class StorageCommand : BleCommand
    {
        readonly byte[] parameters;

        public byte[] Data { get; private set; }

        public StorageCommand(BleMessageCode code, byte[] parameters) : base(code)
        {
            this.parameters = parameters;
        }

        public override byte[] GetBuffer()
        {
            // Cleared on each build, so Data only ever holds the reply to the latest request.
            Data = null;
            byte[] buffer = new byte[1 + parameters.Length];
            buffer[0] = (byte)Code;
            parameters.CopyTo(buffer, 1);
            return buffer;
        }

        public override void OnCommandResponse(byte[] data)
        {
            // Skips the first two reply bytes; a 5-byte reply gives a 3-byte Data.
            Data = new byte[data.Length - 2];
            Buffer.BlockCopy(data, 2, Data, 0, Data.Length);

            base.OnCommandResponse(data);
        }
    }
}
