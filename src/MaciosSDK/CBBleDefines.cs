/*
 * Holds the CoreBluetooth UUIDs used to find the key and talk to it: two versions of its service,
 * two versions of each of its write, notify and boot characteristics, and the standard 16-bit
 * Device Information service.
 */
using CoreBluetooth;

namespace Valvavan.MaciosSDK
{
    /// <summary> GATT identifiers of the key: its service, characteristics and boot service. </summary>
    public static class CBBleDefines
    {
        /// <summary>
        /// Each Old UUID differs from its New counterpart for the same role only in the last
        /// character, so code that accepts both versions must check each pair.
        /// </summary>
        public static readonly CBUUID OldServiceUUID = CBUUID.FromString("6B1E0001-3C4D-4E5F-8A9B-0C1D2E3F4A01");
        public static readonly CBUUID NewServiceUUID = CBUUID.FromString("6B1E0001-3C4D-4E5F-8A9B-0C1D2E3F4A02");
        public static readonly CBUUID DeviceInformationServiceUUID = CBUUID.FromString("180A");

        public static readonly CBUUID OldWriteCharacteristicUUID = CBUUID.FromString("6B1E0002-3C4D-4E5F-8A9B-0C1D2E3F4A01");
        public static readonly CBUUID NewWriteCharacteristicUUID = CBUUID.FromString("6B1E0002-3C4D-4E5F-8A9B-0C1D2E3F4A02");
        public static readonly CBUUID OldNotifyCharacteristicUUID = CBUUID.FromString("6B1E0003-3C4D-4E5F-8A9B-0C1D2E3F4A01");
        public static readonly CBUUID NewNotifyCharacteristicUUID = CBUUID.FromString("6B1E0003-3C4D-4E5F-8A9B-0C1D2E3F4A02");
        public static readonly CBUUID OldBootCharacteristicUUID = CBUUID.FromString("6B1E0004-3C4D-4E5F-8A9B-0C1D2E3F4A01");
        public static readonly CBUUID NewBootCharacteristicUUID = CBUUID.FromString("6B1E0004-3C4D-4E5F-8A9B-0C1D2E3F4A02");
    }
}
