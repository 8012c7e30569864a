namespace Valvavan.SDK
{
    /// <summary>
    /// An account of the key's password manager: its record key, the keys of its login, apps, URL
    /// and OTP records (0 = none), and their values.
    /// </summary>
    public class PmAccountModel
    {
        public string DeviceId { get; }
        public short Key { get; }
        public string Name { get; set; }
        public short LoginKey { get; set; }
        public string Login { get; set; }
        public short AppsKey { get; set; }
        public string Apps { get; set; }
        public short UrlsKey { get; set; }
        public string Urls { get; set; }
        public short OtpKey { get; set; }

        public PmAccountModel(string deviceId, short key, string name, short loginKey, string login, short appsKey, string apps, short urlsKey, string urls, short otpKey)
        {
            DeviceId = deviceId;
            Key = key;
            Name = name;
            LoginKey = loginKey;
            Login = login;
            AppsKey = appsKey;
            Apps = apps;
            UrlsKey = urlsKey;
            Urls = urls;
            OtpKey = otpKey;
        }
    }
}
