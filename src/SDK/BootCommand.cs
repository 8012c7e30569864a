/*
 * Base for bootloader commands. Each subclass fills a frame whose byte 0 is its command code, byte
 * 1 a parameter, bytes 2–3 the CRC and the payload from offset 4, then parses the reply through
 * the shared status decoder. Every boot command is sent under BLE message code 0, so replies are
 * matched to a command by comparing the returned code with the subclass's code. Device status
 * bytes are translated into SDK error codes.
 */
using Valvavan.Infrastructure;

namespace Valvavan.SDK
{
    public abstract class BootCommand : BleCommand
    {
        byte bootCommandCode;

        public BootCommand(byte code) : base((BleMessageCode)0)
        {
            bootCommandCode = code;
        }

        public override bool IsMyResponse(byte code)
        {
            return bootCommandCode == code;
        }

        /// <summary>
        /// Computes a CRC-16 (polynomial 0x1021, start value 0xFFFF, byte-wise shift-and-xor form)
        /// over the whole buffer and writes it at offset 2. The CRC bytes are still zero when they
        /// are hashed, so call this only after every other byte is set, because any later change
        /// leaves a frame that no longer matches its CRC.
        /// </summary>
        protected void CalcCrc(byte[] buffer)
        {
            byte bData;
            ushort crc = 0xFFFF;
            for (int i = 0; i < buffer.Length; i++)
            {
                bData = (byte)((crc >> 8) ^ buffer[i]);
                bData ^= (byte)(bData >> 4);
                crc = (ushort)((crc << 8) ^ ((ushort)(bData << 12)) ^ ((ushort)(bData << 5)) ^ ((ushort)bData));
            }

            PutValue(crc, buffer, 2);
        }

        protected bool DecodeGenericBootResponse(byte[] data, int minLenght)
        {
            // A nonzero status byte is checked before the length, so a short error reply still
            // reports the device's status. With minLenght 2, only replies of zero or one byte
            // become WrongResponseLenght; the method returns IsSuccessfull after Result is set.
            if (data.Length >= 2 && data[1] != 0)
            {
                Result = ConvertBootDeviceResult((BootCommandStatus)data[1]);
            }
            else if (data.Length < minLenght)
            {
                Result = ValvavanErrorCode.WrongResponseLenght;
            }
            else
            {
                Result = ValvavanErrorCode.Ok;
            }

            return IsSuccessfull;
        }

        ValvavanErrorCode ConvertBootDeviceResult(BootCommandStatus deviceResult)
        {
            switch (deviceResult)
            {
                case BootCommandStatus.OK:
                    return ValvavanErrorCode.Ok;
                case BootCommandStatus.LOW_BATTERY:
                    return ValvavanErrorCode.DeviceBootCommandStatusLOW_BATTERY;
                case BootCommandStatus.ERASE_REQ:
                    return ValvavanErrorCode.DeviceBootCommandStatusERASE_REQ;
                case BootCommandStatus.WRITE_ERROR:
                    return ValvavanErrorCode.DeviceBootCommandStatusWRITE_ERROR;
                case BootCommandStatus.PARTIAL:
                    return ValvavanErrorCode.DeviceBootCommandStatusPARTIAL;
                case BootCommandStatus.BAD_SIGNATURE:
                    return ValvavanErrorCode.DeviceBootCommandStatusBAD_SIGNATURE;
                case BootCommandStatus.INVALID_ADDR:
                    return ValvavanErrorCode.DeviceBootCommandStatusINVALID_ADDR;
                case BootCommandStatus.TIMEOUT:
                    return ValvavanErrorCode.DeviceBootCommandStatusTIMEOUT;
                case BootCommandStatus.INVALID_HANDLE:
                    return ValvavanErrorCode.DeviceBootCommandStatusINVALID_HANDLE;
                case BootCommandStatus.WRONG_ANSWER:
                    return ValvavanErrorCode.DeviceBootCommandStatusWRONG_ANSWER;
                case BootCommandStatus.LOST_CONNECTION:
                    return ValvavanErrorCode.DeviceBootCommandStatusLOST_CONNECTION;
                // Status values that have no case, including values unknown to the enum, become
                // UndefinedBootManagerError.
                default:
                    return ValvavanErrorCode.UndefinedBootManagerError;
            }
        }
    }
}
