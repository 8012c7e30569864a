// Stand-in for the web portal the daemon talks to: the sign-in service (logon) and the firmware
// service (list of available images, image download), served on 127.0.0.1 from a JSON settings file.
// Usage: Portal [settings.json]   (default: portal.json in the current folder)
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Portal
{
    class Settings
    {
        public int Port { get; set; } = 8181;
        public List<User> Users { get; set; } = new List<User>();
        public List<FirmwareEntry> Firmware { get; set; } = new List<FirmwareEntry>();
    }

    class User
    {
        public string Login { get; set; }
        public string Password { get; set; }
    }

    class FirmwareEntry
    {
        public int DeviceType { get; set; }
        public string Title { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
        public string Bootloader { get; set; }
        /// <summary> The image file, relative to the settings file's folder. </summary>
        public string File { get; set; }
        public string Changelog { get; set; }
        public string ChangelogContent { get; set; }
    }

    class LogonRequest
    {
        public string Login { get; set; }
        public string Password { get; set; }
    }

    static class Program
    {
        static readonly JsonSerializerOptions readOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        static Settings settings;
        static string baseFolder;
        static string baseUrl;

        static int Main(string[] args)
        {
            string settingsPath = Path.GetFullPath(args.Length > 0 ? args[0] : "portal.json");
            try
            {
                settings = JsonSerializer.Deserialize<Settings>(File.ReadAllText(settingsPath), readOptions);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
            {
                Console.Error.WriteLine($"error: cannot read the settings {settingsPath}: {ex.Message}");
                return 1;
            }
            baseFolder = Path.GetDirectoryName(settingsPath);
            baseUrl = $"http://127.0.0.1:{settings.Port}/";

            var listener = new HttpListener();
            listener.Prefixes.Add(baseUrl);
            listener.Start();
            Console.WriteLine("portal listening on " + baseUrl);

            while (true)
                Handle(listener.GetContext());
        }

        static void Handle(HttpListenerContext context)
        {
            string method = context.Request.HttpMethod;
            string path = context.Request.Url.AbsolutePath;
            int status;
            try
            {
                if (method == "POST" && path == "/api/account/logon")
                    status = Logon(context);
                else if (method == "GET" && path == "/api/firmware")
                    status = FirmwareList(context);
                else if (method == "GET" && path.StartsWith("/files/", StringComparison.Ordinal))
                    status = SendFile(context, path.Substring("/files/".Length));
                else
                    status = Send(context, 404, "text/plain", Encoding.UTF8.GetBytes("not found"));
                context.Response.Close();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"error: {method} {path}: {ex.Message}");
                status = 500;
                try
                {
                    context.Response.StatusCode = status;
                    context.Response.Close();
                }
                catch (Exception)
                {
                    // The answer was already under way or the client went away.
                    context.Response.Abort();
                }
            }
            Console.WriteLine($"{method} {path} {status}");
            Console.Out.Flush();
        }

        static int Logon(HttpListenerContext context)
        {
            LogonRequest logon;
            try
            {
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    logon = JsonSerializer.Deserialize<LogonRequest>(reader.ReadToEnd(), readOptions);
            }
            catch (JsonException)
            {
                logon = null;
            }

            User user = logon?.Login == null ? null : settings.Users.Find(u =>
                string.Equals(u.Login, logon.Login, StringComparison.OrdinalIgnoreCase) && u.Password == logon.Password);
            object answer;
            if (user != null)
                answer = new { ErrorCode = 0, ErrorMessage = (string)null, StringParam = user.Login };
            else
                answer = new { ErrorCode = 1, ErrorMessage = "Wrong login or password" };
            return SendJson(context, answer);
        }

        static int FirmwareList(HttpListenerContext context)
        {
            var list = new List<object>();
            for (int i = 0; i < settings.Firmware.Count; i++)
            {
                FirmwareEntry entry = settings.Firmware[i];
                byte[] hash = MD5.HashData(File.ReadAllBytes(FilePath(entry)));
                list.Add(new
                {
                    entry.DeviceType,
                    entry.Title,
                    entry.Name,
                    entry.Version,
                    entry.Bootloader,
                    Url = baseUrl + "files/" + i,
                    Md5sum = Convert.ToHexStringLower(hash),
                    entry.Changelog,
                    entry.ChangelogContent,
                });
            }
            return SendJson(context, list);
        }

        static int SendFile(HttpListenerContext context, string index)
        {
            if (!int.TryParse(index, out int i) || i < 0 || i >= settings.Firmware.Count)
                return Send(context, 404, "text/plain", Encoding.UTF8.GetBytes("not found"));
            return Send(context, 200, "application/octet-stream", File.ReadAllBytes(FilePath(settings.Firmware[i])));
        }

        static string FilePath(FirmwareEntry entry)
        {
            return Path.Combine(baseFolder, entry.File);
        }

        static int SendJson(HttpListenerContext context, object value)
        {
            return Send(context, 200, "application/json", JsonSerializer.SerializeToUtf8Bytes(value));
        }

        static int Send(HttpListenerContext context, int status, string contentType, byte[] body)
        {
            HttpListenerResponse response = context.Response;
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            return status;
        }
    }
}
