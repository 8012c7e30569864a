/*
 * Generic response envelope: an error message and numeric code, plus optional byte, string, bool
 * and int payloads whose meaning depends on the call.
 */
using Valvavan.Infrastructure;

#pragma warning disable CS1591

namespace Valvavan.SDK.Web
{
    public class WebApiResponse
    {
        public string ErrorMessage { get; set; }
        public byte[] Buf { get; set; }
        public string StringParam { get; set; }
        public bool BoolParam { get; set; }
        public int IntParam { get; set; }
        public int ErrorCode { get; set; }
    }
}
