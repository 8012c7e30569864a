/*
 * Hashing and random helpers: the MD5 of a file read as a stream, and a buffer of bytes from the
 * cryptographic random generator.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Valvavan.Infrastructure
{
    public static class CryptUtils
    {
        /// <summary> Lower-case hex MD5 of the file's bytes. </summary>
        public static string GetFileMd5Hash(string filePath)
        {
            using (var stream = File.OpenRead(filePath))
            {
                return Convert.ToHexString(MD5.HashData(stream)).ToLowerInvariant();
            }
        }

        public static byte[] CreateRandomBuf(int size)
        {
            return RandomNumberGenerator.GetBytes(size);
        }
    }
}
