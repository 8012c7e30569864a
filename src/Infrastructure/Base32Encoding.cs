/*
 * Decodes Base32 text by shifting each character's 5-bit value into an int buffer and emitting a
 * byte whenever 8 or more bits wait there. Bits left over at the end, always fewer than 8, are
 * dropped. Text holding no data throws.
 */
using System;
using System.Collections.Generic;

namespace Valvavan.Infrastructure
{
    /// <summary> RFC 4648 Base32, as OTP secrets are written; case, spaces and padding are ignored. </summary>
    public static class Base32Encoding
    {
        const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

        public static byte[] ToBytes(string base32)
        {
            var result = new List<byte>();
            int buffer = 0;
            int bits = 0;

            foreach (char c in base32.ToUpperInvariant())
            {
                if (c == ' ' || c == '=')
                    continue;

                int value = Alphabet.IndexOf(c);
                if (value < 0)
                    throw new FormatException($"'{c}' is not a Base32 character");

                buffer = (buffer << 5) | value;
                bits += 5;
                if (bits >= 8)
                {
                    bits -= 8;
                    // With "MY" (12 and 24), ten bits gather, bits drops to 2, and 408 >> 2 gives
                    // the byte 102.
                    result.Add((byte)(buffer >> bits));
                }
            }

            if (result.Count == 0)
                throw new FormatException("empty Base32 value");

            return result.ToArray();
        }
    }
}
