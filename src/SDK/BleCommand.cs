using System.Threading.Tasks;
using Valvavan.Infrastructure;

namespace Valvavan.SDK
{
    /// <summary>
    /// A request to the key and the decoding of its reply. A reply repeats the request's code in
    /// byte 0 and carries the key's status in byte 1 (0 ok, 1 no data, 2 failed); its data
    /// follows. RunAsync throws a ValvavanException with Result unless Result is Ok.
    /// </summary>
    public abstract class BleCommand : IBleCommand
    {
        /// <summary> How long RunAsync(BleDevice) waits for a reply before it sends again. </summary>
        const int ResponseTimeout = 5000;

        const byte StatusOk = 0;
        const byte StatusNoData = 1;

        public BleMessageCode Code { get; set; }

        public ValvavanErrorCode Result { get; protected set; }

        public bool IsSuccessfull
        {
            get { return Result == ValvavanErrorCode.Ok; }
        }

        protected BleCommand(BleMessageCode code)
        {
            Code = code;
        }

        public abstract byte[] GetBuffer();

        public virtual bool IsMyResponse(byte code)
        {
            return code == (byte)Code;
        }

        /// <summary> Called with the whole reply after its status has been decoded into Result. </summary>
        public virtual void OnCommandResponse(byte[] data)
        {
        }

        /// <summary> Little-endian, as every number the key exchanges. </summary>
        protected static void PutValue(ushort value, byte[] buffer, int offset)
        {
            buffer[offset] = (byte)value;
            buffer[offset + 1] = (byte)(value >> 8);
        }

        protected static void PutValue(short value, byte[] buffer, int offset)
        {
            PutValue((ushort)value, buffer, offset);
        }

        public Task RunAsync(BleDevice device)
        {
            return RunAsync(device.Connection, true, ResponseTimeout);
        }

        /// <summary>
        /// Sends the buffer and, with waitResponse, decodes the reply. Each run starts afresh, so
        /// one instance can be run again.
        /// </summary>
        public async Task RunAsync(IBleConnection connection, bool waitResponse, int timeout)
        {
            var bleConnection = connection as BleConnectionBase;
            if (bleConnection == null)
                throw new ValvavanException(ValvavanErrorCode.DeviceNotConnected);

            Result = ValvavanErrorCode.Ok;
            byte[] buffer = GetBuffer();

            if (!waitResponse)
            {
                await bleConnection.SendRequestAsync(buffer);
                return;
            }

            byte[] data = await bleConnection.SendRequstAndWaitResponseAsync(buffer, timeout);

            if (data == null || data.Length < 2)
            {
                Result = ValvavanErrorCode.WrongResponseLenght;
            }
            else if (!IsMyResponse(data[0]))
            {
                // A reply to another request: the exchange with the key is out of step.
                Result = ValvavanErrorCode.Failed;
            }
            else
            {
                if (data[1] == StatusOk)
                    Result = ValvavanErrorCode.Ok;
                else if (data[1] == StatusNoData)
                    Result = ValvavanErrorCode.NoData;
                else
                    Result = ValvavanErrorCode.Failed;

                OnCommandResponse(data);
            }

            if (!IsSuccessfull)
                throw new ValvavanException(Result);
        }
    }
}
