namespace Valvavan.SDK
{
    /// <summary>
    /// Positive values are status bytes returned by the device. Negative values are failures on
    /// this side where no valid status byte arrived.
    /// </summary>
    public enum BootCommandStatus
    {
        OK               = 0xA5, ///< No error
        LOW_BATTERY      = 0xE1, ///< Battery low
        ERASE_REQ        = 0xE2, ///< No clean flash
        WRITE_ERROR      = 0xE3, ///< Error write
        PARTIAL          = 0xE4, ///< Incomplete flash
        BAD_SIGNATURE    = 0xE5, ///< Bad authentication
        INVALID_ADDR     = 0xE6, ///< Error address
        TIMEOUT        = -1,   ///< Response timeout
        INVALID_HANDLE = -2,   ///< Invalid characteristic handle
        WRONG_ANSWER   = -3,   ///< Invalid response
        LOST_CONNECTION = -4,  ///< Connection lost
    }
}
