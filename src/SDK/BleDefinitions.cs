/*
 * Holds two small BLE data types: a device event message with its event code and a settable
 * timestamp, and a collector that reassembles a response split over several packets.
 * BlePartialResponse keys each packet's payload by its index byte and resets when the cyclic
 * number in the low three bits changes. It joins the parts once a packet with the last-packet bit
 * arrives.
 */
using System;
using System.Collections.Generic;

namespace Valvavan.SDK
{
    public class BleMessage
    {
        public Valvavan.Infrastructure.BleEventCode MessageCode { get; set; }
        public DateTimeOffset Timestamp  { get; set; }

        public BleMessage(Valvavan.Infrastructure.BleEventCode code)
        {
            MessageCode = code;
        }
    }

    public class BlePartialResponse
    {
        static byte partialPacketFlag = 0xE0;  // 3-bit
        static byte lastPacketBit = 0x08;

        byte ciclicNo;
        public bool IsLast { get; private set; }
        public bool IsError { get; private set; }
        public byte[] AssembledData { get; private set; }

        public bool IsPartialCommandCode(byte code)
        {
            return ((code & partialPacketFlag) == partialPacketFlag);
        }

        private readonly Dictionary<byte, byte[]> parts = new Dictionary<byte, byte[]>();

        public void Add(byte[] data)
        {
            lock (this)
            {
                // Example: a first byte of 0xE9 gives cyclic number 1, and its 0x08 bit marks the
                // packet as last.
                byte no = (byte)(data[0] & 0x07); // ciclic number

                if (no != ciclicNo)
                {
                    Reset(); 
                }

                ciclicNo = no;

                IsLast = (data[0] & lastPacketBit) == lastPacketBit;
                byte packetNo = data[1];

                byte[] packetData = new byte[data.Length - 2];
                Buffer.BlockCopy(data, 2, packetData, 0, packetData.Length);
                // A repeated index replaces the earlier payload. The first two bytes are header,
                // so a 2-byte packet stores an empty part.
                parts[packetNo] = packetData;

                if (IsLast)
                {
                    Assemble();
                }
            }
        }

        private void Reset()
        {
            IsError = false;
            IsLast = false;
            AssembledData = null;
            parts.Clear();
        }

        private void Assemble()
        {
            byte cnt = 0;
            int sz = 0;
          
            // check missed packets and count total length
            foreach (var item in parts)
            {
                // Keys must come out as 0, 1, 2 and so on in enumeration order; any gap sets
                // IsError and leaves AssembledData null.
                if (item.Key != cnt++)
                {
                    IsError = true;
                    return;
                }

                sz += item.Value.Length;
            }

            AssembledData = new byte[sz];
            
            int offset = 0;
            foreach (var item in parts)
            {
                Buffer.BlockCopy(item.Value, 0, AssembledData, offset, item.Value.Length);
                offset += item.Value.Length;
            }
        }
    }
}
