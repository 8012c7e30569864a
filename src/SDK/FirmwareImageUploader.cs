/*
 * Reads an update file, checks its header and sends either the bootloader region or the firmware
 * region to a device that is already in bootloader mode. RunAsync parses the header, tries the
 * upload up to three times and disconnects at the end. UpdateImage runs the boot sequence: erase,
 * init, 16-byte data packets with a commit after each block, trailing packets, then apply. It
 * moves longOperation.Progress from 0 to 100 along the way.
 */
using Valvavan.Infrastructure;
using System;
using System.IO;
using System.Threading.Tasks;

namespace Valvavan.SDK
{
    public class FirmwareImageUploader : Logger
    {
        const int UPDATE_FILE_MAGIC = 0x02554644;

        private const int HEADER_SIZE = 48;
        private const int SIGN_SIZE = 1024;
        private const int IV_SIZE = 16;

        readonly string imageFileName;

        public FirmwareImageUploader(string imageFileName, ILog log) : base("FirmwareImageUploader", log)
        {
            this.imageFileName = imageFileName;
        }

        public async Task RunAsync(bool boot, IBleConnection connection, LongOperation longOperation)
        {
            try
            {
                longOperation.Progress = 0;

                byte[] data = File.ReadAllBytes(imageFileName);

                if (BitConverter.ToInt32(data, 0) != UPDATE_FILE_MAGIC)
                    throw new ValvavanException(ValvavanErrorCode.WrongImageFile);

                // Header offsets 32 and 36 give the bootloader region's offset and size, and
                // offsets 40 and 44 give the firmware region's.
                int sdblSize = BitConverter.ToInt32(data, 36);
                int sdblOffset = BitConverter.ToInt32(data, 32);
                int fwSize = BitConverter.ToInt32(data, 44);
                int fwOffset = BitConverter.ToInt32(data, 40);

                // The file must hold both regions plus the header, one block and the vector. For
                // example, fwSize 10000 with no bootloader needs 11088 bytes.
                if (fwSize + sdblSize + HEADER_SIZE + SIGN_SIZE + IV_SIZE > data.Length)
                    throw new ValvavanException(ValvavanErrorCode.WrongImageFile);

                // There are three attempts with a 2 s pause between them. Any exception, including
                // MissingBootloaderInUpdateFile, is retried, and the third failure propagates.
                int tryCount = 3;
                while (tryCount-- > 0)
                {
                    try
                    {
                        if (boot)
                        {
                            if (sdblSize > 0)
                            {
                                await UpdateImage(connection, longOperation, data, sdblOffset, sdblSize, boot);
                            }
                            else
                            {
                                throw new ValvavanException(ValvavanErrorCode.MissingBootloaderInUpdateFile);
                            }
                        }
                        else
                        {
                            if (fwSize > 0)
                            {
                                await UpdateImage(connection, longOperation, data, fwOffset, fwSize, boot);
                            }
                        }
                        return;
                    }
                    catch (Exception)
                    {
                        if (tryCount == 0)
                            throw;
                        await Task.Delay(2000);
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLine(ex);
                throw;
            }
            finally
            {
                // The connection is dropped even on success, so a caller that keeps using the
                // device must reconnect.
                connection.Disconnect();
            }
        }

        async Task UpdateImage(IBleConnection connection, LongOperation longOperation, byte[] data, int offset, int size, bool sdbl)
        {
            // Erase
            var cmdErase = new BootEraseCommand(sdbl);
            await cmdErase.RunAsync(connection, true, 10_000);

            // InProgress stays true after an ERASE_REQ reply. The code then waits up to 20 s for
            // the connection to return and turns a timeout into DeviceEraseTimeout.
            if (cmdErase.InProgress)
            {
                try
                {
                    await connection.WaitForConnect(true, 20_000);
                }
                catch (TimeoutException)
                {
                    throw new ValvavanException(ValvavanErrorCode.DeviceEraseTimeout);
                }
            }

            // Init
            byte[] iv = new byte[IV_SIZE];
            Buffer.BlockCopy(data, offset, iv, 0, iv.Length);
            var cmdInit = new BootInitCommand(iv);
            await cmdInit.RunAsync(connection, true, 10_000);

            // Data
            byte[] xData = new byte[16];
            // Reads 16 vector bytes, blockCount full 1024-byte blocks and a fixed 128-byte tail.
            // For example, size 5264 gives 5 blocks (5120 bytes) with 144 bytes left.
            ushort blockCount = (ushort)(size / SIGN_SIZE);
            ushort crc = 0;
            offset += IV_SIZE; // Skip initial vector
            for (ushort blockNo = 0; blockNo < blockCount; ++blockNo)
            {
                // Each block is sent as 64 packets numbered 0–63 and then committed with the CRC
                // of those same 1024 bytes.
                for (byte i = 0; i < 64; ++i)
                {
                    Buffer.BlockCopy(data, offset + (i * 16), xData, 0, 16);
                    var cmdXfer = new BootXferCommand(xData, i);
                    await cmdXfer.RunAsync(connection, false, 15_000);
                }
                crc = CalcCrc(data, offset, SIGN_SIZE);
                var cmdCommit = new BootCommitCommand(blockNo, crc);
                await cmdCommit.RunAsync(connection, true, 10_000);
                offset += SIGN_SIZE;

                // ProgressDidChange
                longOperation.Progress = (((double)blockNo) / blockCount) * 100;
            }
            // The 128 bytes after the last block go out as packets 0–7 with no commit before
            // apply.
            for (byte i = 0; i < 8; ++i)
            {
                Buffer.BlockCopy(data, offset + (i * 16), xData, 0, 16);
                var cmdXfer = new BootXferCommand(xData, i);
                await cmdXfer.RunAsync(connection, false, 15_000);
            }

            // Apply
            longOperation.Progress = 99;
            var cmdApply = new BootApplyCommand(blockCount);
            await cmdApply.RunAsync(connection, true, 10_000);

            // 100%
            longOperation.Progress = 100;
        }

        /// <summary>
        /// Uses the same CRC-16 as the boot frames, but over a slice and returns the value instead
        /// of writing it.
        /// </summary>
        ushort CalcCrc(byte[] buffer, int offset, int size)
        {
            byte bData;
            ushort crc = 0xFFFF;

            for (int i = offset; i < offset + size; i++)
            {
                bData = (byte)((crc >> 8) ^ buffer[i]);
                bData ^= (byte)(bData >> 4);
                crc = (ushort)((crc << 8) ^ ((ushort)(bData << 12)) ^ ((ushort)(bData << 5)) ^ ((ushort)bData));
            }

            return crc;
        }
    }
}
