/*
 * Sends the command code followed by the text's UTF-8 bytes, with no length field or terminator.
 */
using System.Text;
using Valvavan.Infrastructure;

namespace Valvavan.SDK
{
    /// <summary> Makes the key type the text as a keyboard. </summary>
    public sealed class HidInputCommand : BleCommand
    {
        readonly string text;

        public HidInputCommand(string text) : base(BleMessageCode.HidInput)
        {
            this.text = text;
        }

        public override byte[] GetBuffer()
        {
            // UTF-8 can use several bytes per character, so the buffer is sized from the encoded
            // bytes, not from the text length.
            byte[] textBytes = Encoding.UTF8.GetBytes(text);
            byte[] buffer = new byte[1 + textBytes.Length];
            buffer[0] = (byte)Code;
            textBytes.CopyTo(buffer, 1);
            return buffer;
        }
    }
}
