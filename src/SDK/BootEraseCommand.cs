namespace Valvavan.SDK
{
    /// <summary>
    /// Byte 1 selects what is erased: 1 for boot, 0 for firmware.
    /// </summary>
    public sealed class BootEraseCommand : BootCommand
    {
        bool boot;

        // Если true - стирание еще не произошло, необходимо подождать
        public bool InProgress { get; private set; }

        //<boot:uint8> (0: off, 1: on)
        public BootEraseCommand(bool boot) : base(0x01)
        {
            this.boot = boot;

            InProgress = true;
        }


        public override byte[] GetBuffer()
        {
            byte[] buffer = null;

            buffer = new byte[4];
            buffer[0] = 1;      // код команды
            if (boot)    // boot
                buffer[1] = 1;
            else         // firmware
                buffer[1] = 0;

            CalcCrc(buffer);

            return buffer;
        }

        public override void OnCommandResponse(byte[] data)
        {
            if (DecodeGenericBootResponse(data, 2))
            {
                InProgress = false;
            }
            else if (data.Length > 1 && data[1] == (byte)BootCommandStatus.ERASE_REQ)
            {
                // ERASE_REQ is not an error here: Result is reset to Ok and InProgress stays
                // true, so the uploader waits on the connection.
                InProgress = true;
                Result = ValvavanErrorCode.Ok;
            }
            else
            {
                InProgress = false;
            }

            base.OnCommandResponse(data);
        }
    }
}
