/*
 * Sends the command code and a 16-bit secret number in 3 bytes and, on success, reads the key's
 * computed code as ASCII text.
 */
using System.Text;
using Valvavan.Infrastructure;

namespace Valvavan.SDK
{
    /// <summary> The key computes the current one-time password of a stored OTP secret. </summary>
    public sealed class GetOtpCommand : BleCommand
    {
        readonly short otpKey;

        public string Otp { get; private set; }

        public GetOtpCommand(short otpKey) : base(BleMessageCode.GetOtp)
        {
            this.otpKey = otpKey;
        }

        public override byte[] GetBuffer()
        {
            // Cleared on every send, so a failed reply leaves Otp null.
            Otp = null;
            byte[] buffer = new byte[3];
            buffer[0] = (byte)Code;
            PutValue(otpKey, buffer, 1);
            return buffer;
        }

        public override void OnCommandResponse(byte[] data)
        {
            if (IsSuccessfull)
                Otp = Encoding.ASCII.GetString(data, 2, data.Length - 2);

            base.OnCommandResponse(data);
        }
    }
}
