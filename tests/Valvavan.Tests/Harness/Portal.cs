using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Valvavan.Tests.Harness
{
    /// <summary>
    /// The portal stand-in, started once for the test run on a free local port, with one user and
    /// one firmware image for device type 1.
    /// </summary>
    public static class Portal
    {
        public const string Login = "alice@example.com";
        public const string Password = "alice-pw";
        public const string FirmwareVersion = "1.3.0";

        static readonly object locker = new object();
        static Process process;

        public static string Url { get; private set; }
        public static string Folder { get; private set; }

        public static void Start()
        {
            lock (locker)
            {
                if (process != null)
                    return;

                Folder = Path.Combine(DaemonHost.BaseTemp, "portal" + Guid.NewGuid().ToString("N").Substring(0, 8));
                Directory.CreateDirectory(Folder);
                File.WriteAllBytes(Path.Combine(Folder, "firmware.img"), FirmwareImage.Build(1, 3, 0));

                int port = GetFreePort();
                Url = $"http://127.0.0.1:{port}/";
                File.WriteAllText(Path.Combine(Folder, "portal.json"), $@"{{
  ""port"": {port},
  ""users"": [ {{ ""login"": ""{Login}"", ""password"": ""{Password}"" }} ],
  ""firmware"": [ {{ ""deviceType"": 1, ""title"": ""Firmware {FirmwareVersion}"", ""name"": ""fw-{FirmwareVersion}"", ""version"": ""{FirmwareVersion}"",
    ""bootloader"": ""1.1.0"", ""file"": ""firmware.img"", ""changelog"": ""fixes"", ""changelogContent"": ""all fixes"" }} ]
}}");

                string portal = Path.Combine(AppContext.BaseDirectory, "Portal.dll");
                var info = new ProcessStartInfo("dotnet", $"exec \"{portal}\" \"{Path.Combine(Folder, "portal.json")}\"")
                {
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                };
                // Waits for the portal's own word: polling the port could connect a socket to
                // itself and take the port before the portal binds it.
                var listening = new ManualResetEventSlim();
                process = Process.Start(info);
                process.OutputDataReceived += (sender, e) =>
                {
                    if (e.Data != null && e.Data.StartsWith("portal listening"))
                        listening.Set();
                };
                process.BeginOutputReadLine();
                AppDomain.CurrentDomain.ProcessExit += (sender, e) => process.Kill();
                Assert.True(listening.Wait(30000), "the portal did not start");
            }
        }

        static int GetFreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    /// <summary>
    /// A firmware image as FirmwareImageUploader reads it: a 48-byte header with the offsets and
    /// sizes of the bootloader and firmware regions, each an IV, 1024-byte blocks and a 128-byte
    /// tail. The simulated key takes its new version from the first bytes of the firmware.
    /// </summary>
    public static class FirmwareImage
    {
        public static byte[] Build(byte major, byte minor, ushort build)
        {
            const int header = 48, regionSize = 16 + 2 * 1024 + 128;
            var image = new byte[header + 2 * regionSize + 1024 + 16];
            new Random(7).NextBytes(image);

            BitConverter.GetBytes(0x02554644).CopyTo(image, 0);
            BitConverter.GetBytes(header).CopyTo(image, 32);
            BitConverter.GetBytes(regionSize).CopyTo(image, 36);
            BitConverter.GetBytes(header + regionSize).CopyTo(image, 40);
            BitConverter.GetBytes(regionSize).CopyTo(image, 44);

            int firmware = header + regionSize + 16;
            image[firmware] = major;
            image[firmware + 1] = minor;
            BitConverter.GetBytes(build).CopyTo(image, firmware + 2);
            return image;
        }
    }
}
