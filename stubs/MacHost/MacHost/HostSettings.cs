// Not a macOS API: the world that the macOS stand-ins simulate (the Bluetooth adapter, the keys in
// range, the login password), read from the JSON file named by the MAC_HOST environment variable.
// The file is read again about twice a second, so a person or a test can change the world while
// the daemon runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;

namespace MacHost
{
    internal sealed class HostSettings
    {
        public string Adapter { get; set; } = "PoweredOn";
        public string ScreenPassword { get; set; } = "";
        public int LatencyMs { get; set; } = 10;
        public List<KeySettings> Keys { get; set; } = new List<KeySettings>();

        static readonly JsonSerializerOptions options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        };

        static readonly object sync = new object();
        static readonly string path = Environment.GetEnvironmentVariable("MAC_HOST");
        static readonly Timer timer;
        static HostSettings current = new HostSettings();
        static string currentText;

        static HostSettings()
        {
            Reload();
            if (!string.IsNullOrEmpty(path))
                timer = new Timer(OnTimer, null, 500, Timeout.Infinite);
        }

        /// <summary> The last settings read successfully (defaults when there is no file yet). </summary>
        public static HostSettings Current
        {
            get
            {
                lock (sync)
                    return current;
            }
        }

        /// <summary> Raised on a timer thread after the file's content has changed and was read. </summary>
        public static event EventHandler Changed;

        static void OnTimer(object state)
        {
            if (Reload())
                Changed?.Invoke(null, EventArgs.Empty);
            timer.Change(500, Timeout.Infinite);
        }

        /// <summary> True when the file changed and parsed; a half-written file keeps the last good settings. </summary>
        static bool Reload()
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                    return false;
                string text = File.ReadAllText(path);
                if (text == currentText)
                    return false;
                HostSettings settings = JsonSerializer.Deserialize<HostSettings>(text, options);
                if (settings == null)
                    return false;
                settings.Keys ??= new List<KeySettings>();
                lock (sync)
                {
                    current = settings;
                    currentText = text;
                }
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is JsonException || ex is UnauthorizedAccessException)
            {
                return false;
            }
        }
    }

    internal sealed class KeySettings
    {
        public string Name { get; set; }
        public string Identifier { get; set; }
        public int Rssi { get; set; } = -60;
        public bool InRange { get; set; } = true;
        public string SerialNumber { get; set; } = "";
        public string Mac { get; set; } = "00:00:00:00:00:00";
        public string FirmwareVersion { get; set; } = "1.0.0";
        public int Battery { get; set; } = 100;
        public int ButtonPresses { get; set; }
        public int ButtonCode { get; set; } = 1;
        public int DeviceType { get; set; } = 1;
        public string SoftdeviceVersion { get; set; } = "6.1.0";
        public string BootloaderVersion { get; set; } = "1.1.0";
        public int Temperature { get; set; } = 25;
    }
}
