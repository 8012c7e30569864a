/*
 * Supplies Mac-specific values for IEnvironment: the constructor fills every property from fixed
 * values or from the current user's folders, machine name and OS version. All properties stay
 * settable, so callers can change any of them after construction.
 */
using Valvavan.Infrastructure;
using Valvavan.SDK;
using System;
using System.IO;
using System.Reflection;

namespace Valvavan.Mac
{
    public class MacEnvironment : IEnvironment
    {
        public short AppsTableNo { get; set; }
        public string BackupFolderPath { get; set; }
        public string ClientName { get; set; }
        public string DebugLogPath { get; set; }
        public string MachineName { get; set; }
        public OSCode OSCode { get; set; }
        public string OSVersion { get; set; }
        public string WebApiUrl { get; set; }
        public bool WriteDebugLog { get; set; }
        public string DefaultWebApiUrl { get; set; }
        public string AppSettingsFolderPath { get; set; }
        public string UserSettingsFolderPath { get; set; }

        public MacEnvironment()
        {
            AppsTableNo = 41;
            // DoNotVerify returns the application data path even when that folder does not exist,
            // so nothing is created here; app and user settings share one folder.
            AppSettingsFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify) + "/Valvavan Safe/Settings";
            UserSettingsFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify) + "/Valvavan Safe/Settings";
            // Backup and log folders sit under the user's personal folder.
            BackupFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "valvavan/backup");
            ClientName = "Valvavan Safe for Mac " + Assembly.GetEntryAssembly().GetName().Version;
            DebugLogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "valvavan/logs");
            MachineName = Environment.MachineName;
            OSCode = OSCode.Mac;
            OSVersion = Environment.OSVersion.ToString();
            DefaultWebApiUrl = "https://portal.keyvault.example/";
            // WebApiUrl starts equal to the default, and setting WebApiUrl later leaves
            // DefaultWebApiUrl unchanged.
            WebApiUrl = DefaultWebApiUrl;
        }
    }
}
