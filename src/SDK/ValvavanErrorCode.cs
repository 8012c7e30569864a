/*
 * Lists the SDK's error codes, grouped by area and numbered in declaration order from Ok = 0.
 * ValvavanException puts the code's name in its message.
 */
namespace Valvavan.SDK
{
    public enum ValvavanErrorCode
    {
        Ok = 0,
        /// <summary>
        /// Only Ok has a set value and the rest follow by one, so inserting a member shifts the
        /// number of every member after it.
        /// </summary>
        UnknownError,
        Failed,
        Cancelled,

        // Transport
        DeviceNotConnected,
        ApduErrorTimeout,
        MissingDataFragmentInReceivedPacket,
        BleConnectionClosed,
        WrongResponseLenght,

        // Bootloader
        DeviceBootCommandStatusLOW_BATTERY,
        DeviceBootCommandStatusERASE_REQ,
        DeviceBootCommandStatusWRITE_ERROR,
        DeviceBootCommandStatusPARTIAL,
        DeviceBootCommandStatusBAD_SIGNATURE,
        DeviceBootCommandStatusINVALID_ADDR,
        DeviceBootCommandStatusTIMEOUT,
        DeviceBootCommandStatusINVALID_HANDLE,
        DeviceBootCommandStatusWRONG_ANSWER,
        DeviceBootCommandStatusLOST_CONNECTION,
        UndefinedBootManagerError,

        // Firmware update
        WrongImageFile,
        MissingBootloaderInUpdateFile,
        DeviceEraseTimeout,
        DeviceIsAlreadyUpdating,
        FileIsCorrupted,

        // Storage and password manager
        NoData,
        RecordNotFound,
        WrongFieldFormat,
        MissingMandatoryField,
        DuplicateName,
        EmptyPassword,
        DevicePasswordIsNotRegistered,
        InvalidBackup,
        InvalidBackupSignature,

        // Proximity
        ProximityIsNotEnabled,
        ValvavanKeyLogonDisabled,
        ValvavanKeyNotInProximity,
        LoginIsNotDefined,
        PasswordIsNotSaved,
        ErrorSendingCliCommand,
        SettingsPasswordEmpty,
        SettingsLoginEmpty,

        // Devices and session
        DeviceIsNotFound,
        DeviceIsNotBonded,
        /// <summary>
        /// UserSession throws this code when no password manager tracks the key.
        /// </summary>
        DeviceNotFound,
        /// <summary>
        /// Thrown by the session's requests made before a successful logon or after logout.
        /// </summary>
        LogonIsRequired,
    }
}
