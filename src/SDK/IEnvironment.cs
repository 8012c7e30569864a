using Valvavan.Infrastructure;

namespace Valvavan.SDK
{
    /// <summary> Platform parameters holder </summary>
    public interface IEnvironment
    {
        /// <summary>
        /// Folder for local backup of the data
        /// </summary>
        string BackupFolderPath { get; set; }
        
        /// <summary>
        /// Name of the client software that uses the SDK
        /// </summary>
        string ClientName { get; set; }

        /// <summary>
        /// Path to a log file, that helps in firmware debugging
        /// </summary>
        string DebugLogPath { get; set; }

        /// <summary>
        /// Folder for user data and config
        /// </summary>
        string AppSettingsFolderPath { get; set; }

        /// <summary>
        /// Retrieves the NetBIOS name of the local computer.
        /// </summary>
        string MachineName { get; set; }
        
        /// <summary>
        /// Operating system version
        /// </summary>
        string OSVersion { get; set; }
        
        /// <summary>
        /// The platform as a code, next to the readable OSVersion string.
        /// </summary>
        OSCode OSCode { get; set; }

        /// <summary>
        /// URL of WebAPI server
        /// </summary>
        string WebApiUrl { get; set; }

        /// <summary>
        /// Default URL of WebAPI server
        /// </summary>
        string DefaultWebApiUrl { get; set; }

        /// <summary>
        /// A flag that sits next to DebugLogPath.
        /// </summary>
        bool WriteDebugLog { get; set; }

        /// <summary>
        /// The number of the Firmware Password Manager table used to store application specific data
        /// </summary>
        short AppsTableNo { get; set; }
    }
}
