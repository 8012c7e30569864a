/*
 * Request body for registering a device: serial number, a Stage byte with its buffer, and host,
 * client, firmware and OS details.
 */
#pragma warning disable CS1591

namespace Valvavan.SDK.Web
{
    public class RegisterDeviceBindingModel
    {
        public string SerialNo { get; set; }
        public byte Stage { get; set; }
        public byte[] Buf { get; set; }
        public string HostName { get; set; }
        public string ClientName { get; set; }
        public string FirmwareVersion { get; set; }
        public string OSVersion { get; set; }
        public int OSCode { get; set; }
    }
}
