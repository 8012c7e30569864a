/*
 * Holds the SDK's shared services in static properties. LoadConfig has to run before Initialize,
 * which hands DeviceDatabase to the device and proximity managers. Start needs the connection
 * manager that Initialize stores. Both databases work from one settings object, and a change in
 * either rewrites the whole file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Valvavan.SDK
{
    /// <summary>
    /// The SDK's single instance: LoadConfig reads the settings file, Initialize builds the
    /// managers on the platform objects the daemon hands in, Start starts the Bluetooth side.
    /// </summary>
    public static class ValvavanCore
    {
        const string SettingsFileName = "settings.json";

        /// <summary> What the settings file holds. </summary>
        class Settings
        {
            /// <summary>
            /// These defaults keep the lists non-null when the file has no such section.
            /// </summary>
            public List<DeviceParameters> Devices { get; set; } = new List<DeviceParameters>();
            public List<KeyValueParameter> Parameters { get; set; } = new List<KeyValueParameter>();
        }

        /// <summary>
        /// Serializes file writes coming from the two databases' change events. The read in
        /// LoadConfig takes no lock.
        /// </summary>
        static readonly object settingsLocker = new object();
        static Settings settings;
        static string settingsPath;
        static ILog log;
        static IBleConnectionManager connectionManager;

        public static IBleDeviceDatabase DeviceDatabase { get; private set; }
        public static IBleDevicesManager BleDevicesManager { get; private set; }
        public static ILongOperationsManager LongOperationsManager { get; private set; }
        public static IProximityMonitorsManager ProximityMonitorsManager { get; private set; }
        public static IPasswordManager PasswordManager { get; private set; }

        internal static IKeyValueParameterDatabase KeyValueParameterDatabase { get; private set; }
        internal static IEnvironment Environment { get; private set; }
        internal static IBleConnectionManager ConnectionManager
        {
            get { return connectionManager; }
        }

        /// <summary> Reads the settings file, creating it when it is missing. </summary>
        public static void LoadConfig(IEnvironment environment, ILog log)
        {
            Environment = environment;
            ValvavanCore.log = log;
            settingsPath = Path.Combine(environment.AppSettingsFolderPath, SettingsFileName);

            if (File.Exists(settingsPath))
                settings = JsonConvert.DeserializeObject<Settings>(File.ReadAllText(settingsPath)) ?? new Settings();
            else
                settings = new Settings();

            var deviceDatabase = new DeviceDatabase(settings.Devices);
            // Any Changed event of the device database rewrites the whole settings file.
            deviceDatabase.Changed += (sender, e) => SaveConfig();
            DeviceDatabase = deviceDatabase;

            var parameterDatabase = new KeyValueParameterDatabase(settings.Parameters);
            parameterDatabase.Changed += (sender, e) => SaveConfig();
            KeyValueParameterDatabase = parameterDatabase;

            // A missing file is written at once with the default empty settings.
            if (!File.Exists(settingsPath))
                SaveConfig();
        }

        static void SaveConfig()
        {
            try
            {
                lock (settingsLocker)
                {
                    // Creates the settings folder on the first save; CreateDirectory does nothing
                    // when the folder exists.
                    Directory.CreateDirectory(Path.GetDirectoryName(settingsPath));
                    File.WriteAllText(settingsPath, JsonConvert.SerializeObject(settings, Formatting.Indented));
                }
            }
            catch (Exception ex)
            {
                // File and serialization errors are logged, not thrown, so a failed save leaves
                // the change in memory only. The log may be null.
                log?.WriteLine(nameof(ValvavanCore), ex);
            }
        }

        public static void Initialize(IEnvironment environment, ILog log, IBleConnectionManager connectionManager, IBleDeviceFactory deviceFactory,
            ILinkLossNotification linkLossNotification, IWorkstationLockerUnlocker lockerUnlocker)
        {
            Environment = environment;
            ValvavanCore.log = log;
            ValvavanCore.connectionManager = connectionManager;

            // Each manager is built after the ones it takes: the password and proximity managers
            // take the devices manager, and the proximity manager also takes the password manager.
            BleDevicesManager = new BleDevicesManager(connectionManager, deviceFactory, DeviceDatabase, log);
            PasswordManager = new PasswordManager(BleDevicesManager, environment.AppsTableNo, log);
            ProximityMonitorsManager = new ProximityMonitorsManager(BleDevicesManager, DeviceDatabase, lockerUnlocker, PasswordManager, log);
            LongOperationsManager = new LongOperationsManager();
        }

        public static void Start()
        {
            connectionManager.Start();
        }

        public static void DisableProximityMonitoring()
        {
            // Only sets a flag on the proximity manager; what the flag stops is decided there.
            ProximityMonitorsManager.TemporaryDisabled = true;
        }

        public static void EnableProximityMonitoring()
        {
            ProximityMonitorsManager.TemporaryDisabled = false;
        }
    }
}
