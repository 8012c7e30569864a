/*
 * Builds a six-byte lookup request. On the reply, a NoData result becomes success with NoData set;
 * otherwise the found record's key is read from bytes 2 and 3.
 */
using System;
using Valvavan.Infrastructure;

namespace Valvavan.SDK
{
    /// <summary>
    /// Finds the first record of a table whose 2-byte field number column holds key. Finding
    /// nothing is not an error: NoData is set instead.
    /// </summary>
    public sealed class StorageLookupCommand : BleCommand
    {
        readonly short table;
        readonly byte column;
        readonly short key;

        public bool NoData { get; private set; }
        public short Key { get; private set; }

        public StorageLookupCommand(short table, byte column, short key) : base(BleMessageCode.StorageLookupKey)
        {
            this.table = table;
            this.column = column;
            this.key = key;
        }

        public override byte[] GetBuffer()
        {
            // Resetting here clears the outcome of an earlier send when the same command is sent
            // again.
            NoData = false;
            Key = 0;

            // Byte 0 holds the code, bytes 1–2 the table, byte 3 the column, and bytes 4–5 the
            // key.
            byte[] buffer = new byte[6];
            buffer[0] = (byte)Code;
            PutValue(table, buffer, 1);
            buffer[3] = column;
            PutValue(key, buffer, 4);
            return buffer;
        }

        public override void OnCommandResponse(byte[] data)
        {
            if (Result == ValvavanErrorCode.NoData)
            {
                NoData = true;
                Result = ValvavanErrorCode.Ok;
            }
            else if (IsSuccessfull)
            {
                // The key sits at bytes 2–3, so a reply shorter than four bytes is reported as a
                // wrong length instead of being read.
                if (data.Length < 4)
                    Result = ValvavanErrorCode.WrongResponseLenght;
                else
                    Key = BitConverter.ToInt16(data, 2);
            }

            base.OnCommandResponse(data);
        }
    }
}
