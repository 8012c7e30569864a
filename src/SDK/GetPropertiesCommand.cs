/*
 * Builds a one-byte request and, on a successful reply, decodes fixed offsets into the key's
 * properties. A reply too short for the fixed part becomes an error before anything is read.
 */
using System;
using System.Text;
using Valvavan.Infrastructure;

namespace Valvavan.SDK
{
    /// <summary>
    /// Reads what the key tells about itself. Reply data: device type, firmware, softdevice and
    /// bootloader versions (major, minor, 2-byte build each), battery percent, temperature, flags
    /// (bit 0 dynamic storage, bit 1 low battery), MAC (6), chip id (8), chip hardware id (4), then
    /// the serial number in ASCII.
    /// </summary>
    public sealed class GetPropertiesCommand : BleCommand
    {
        /// <summary>
        /// Bytes 2 to 35 hold the fixed fields, so 36 is both where the serial number starts and
        /// the minimum reply length.
        /// </summary>
        const int SerialNoOffset = 36;

        public byte DeviceType { get; private set; }
        public Version FirmwareVersion { get; private set; }
        public Version SoftdeviceVersion { get; private set; }
        public Version BootloaderVersion { get; private set; }
        public byte BatteryPercent { get; private set; }
        public sbyte Temperature { get; private set; }
        public bool IsSupportsDynamicStorage { get; private set; }
        public bool IsLowBattery { get; private set; }
        public string MAC { get; private set; }
        public string ChipId { get; private set; }
        public string ChipHardwareId { get; private set; }
        public string SerialNo { get; private set; }

        public GetPropertiesCommand() : base(BleMessageCode.GetProperties)
        {
        }

        public override byte[] GetBuffer()
        {
            return new[] { (byte)Code };
        }

        public override void OnCommandResponse(byte[] data)
        {
            // A 36-byte reply passes with an empty serial number; a shorter one sets Result to
            // WrongResponseLenght.
            if (IsSuccessfull && data.Length < SerialNoOffset)
                Result = ValvavanErrorCode.WrongResponseLenght;

            if (IsSuccessfull)
            {
                DeviceType = data[2];
                FirmwareVersion = ReadVersion(data, 3);
                SoftdeviceVersion = ReadVersion(data, 7);
                BootloaderVersion = ReadVersion(data, 11);
                BatteryPercent = data[15];
                Temperature = (sbyte)data[16];
                IsSupportsDynamicStorage = (data[17] & 0x01) != 0;
                IsLowBattery = (data[17] & 0x02) != 0;
                // Gives uppercase hex pairs joined by colons, such as "0A:1B:2C:3D:4E:5F".
                MAC = BitConverter.ToString(data, 18, 6).Replace('-', ':');
                // Uppercase hex with no separators: the 8 chip-id bytes give 16 characters and the
                // 4 hardware-id bytes give 8.
                ChipId = Convert.ToHexString(data, 24, 8);
                ChipHardwareId = Convert.ToHexString(data, 32, 4);
                SerialNo = Encoding.ASCII.GetString(data, SerialNoOffset, data.Length - SerialNoOffset);
            }

            base.OnCommandResponse(data);
        }

        static Version ReadVersion(byte[] data, int offset)
        {
            // The build takes two bytes in machine order; on a little-endian host, the bytes 1, 2,
            // 0x34, 0x12 read as 1.2.4660.
            return new Version(data[offset], data[offset + 1], BitConverter.ToUInt16(data, offset + 2));
        }
    }
}
