using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using Valvavan.Infrastructure;

namespace Valvavan.SDK
{
    /// <summary>
    /// Serializes requests to one device. Only one request is in flight; the others wait in
    /// transmitQueue until a response, a failure or a completed fire-and-forget send ends the
    /// current one. Also reassembles fragmented responses and dispatches device events.
    /// </summary>
    public abstract class BleConnectionBase : Logger, IBleConnection
    {
        /// <summary>
        /// One queued request. timeoutTcs exists only for a positive responseTimeout; a response or
        /// a disconnect completes it to end the retry wait.
        /// </summary>
        private class PendingTransmitDesc
        {
            public byte[] requestData;
            public TaskCompletionSource<byte[]> callerTcs;
            public TaskCompletionSource<object> timeoutTcs;
            public int responseTimeout;
        }

        /// <summary>
        /// Реролизует процедуру восстановления фрагментированных пакетов
        /// полученных от устройства
        /// </summary>
        private class FragmentedResponseRecombinator
        {
            /// <summary>
            /// Starts at 32 bytes and doubles when needed. Flush resets only the counts, so the
            /// grown array is reused.
            /// </summary>
            private byte[] buffer = new byte[32];
            private int bufferUsedBytes = 0;
            private byte fragmentCounter = 0;

            /// <summary>
            /// Добавить новый фрагмент полученного пакета.
            /// </summary>
            /// <param name="data">Бинарные данные пакета.
            /// ВНИМАТЕЛЬНО! Используется ссылка на объект. Не портить!</param>
            /// <returns>true, если пакет принят, false, если пакет не валиден и его следует отбросить.</returns>
            public bool PushPacket(byte[] data)
            {
                // data[1] is the fragment index. Fragments must arrive as 0, 1, 2 and so on, and a
                // gap or a repeat rejects the packet.
                if (fragmentCounter != data[1])
                {
                    return false;
                }

                fragmentCounter++;

                var usedOld = bufferUsedBytes;
                // Every fragment carries 2 header bytes, so a 20-byte fragment adds 18 payload
                // bytes.
                bufferUsedBytes += (data.Length - 2);

                if (bufferUsedBytes > buffer.Length)
                {
                    int newSz;
                    // Doubles until the data fits: 32 used plus 18 more needs 50, which gives 64.
                    for (newSz = buffer.Length * 2; newSz < bufferUsedBytes; newSz *= 2)
                        ;
                    Array.Resize(ref buffer, newSz);
                }

                Buffer.BlockCopy(data, 2, buffer, usedOld, data.Length - 2);

                return true;
            }

            /// <summary>
            /// Прервать восстановление фрагментированного ответа без возврата результата
            /// </summary>
            public void Flush()
            {
                bufferUsedBytes = 0;
                fragmentCounter = 0;
            }

            /// <summary>
            /// Прервать восстановление фрагментированного ответа с возвратом результата
            /// </summary>
            /// <param name="data">Полученный ответ</param>
            public void Flush(ref byte[] data)
            {
                // Copies exactly the bytes used, so the result does not share storage with the
                // reused buffer.
                data = new byte[bufferUsedBytes];

                Buffer.BlockCopy(buffer, 0, data, 0, bufferUsedBytes);

                bufferUsedBytes = 0;
                fragmentCounter = 0;
            }

            /// <summary>
            /// Счетчик фрагментов (=0 для пустого буфера)
            /// </summary>
            public bool IsEmptry { get { return fragmentCounter == 0; } }
        }

        /// <summary>
        /// Структура для хранений данных об ожидающих обработки запросах
        /// </summary>
        private struct ConnectAwaiterDesc
        {
            public TaskCompletionSource<object> completionSource;
            public CancellationTokenRegistration cancellationTokenRegistration;
            public CancellationTokenSource timeoutDelayTaskCancellationTokenSource;
        }

        /// <summary>
        /// Дескриптор ответа, находящегося в процессе обработки
        /// </summary>
        PendingTransmitDesc currentTransmit = null;

        /// <summary>
        /// Синхронизация обработки состояния очереди запросов
        /// </summary>
        private readonly object transmitQueueStateLock = new object();
        /// <summary>
        /// Очередь ожидающих запросов
        /// </summary>
        private readonly Queue<PendingTransmitDesc> transmitQueue = new Queue<PendingTransmitDesc>();

        /// <summary>
        /// Счетчик текущего идентификатора запроса для фрагментированных пакетов
        /// </summary>
        byte fragmentedRequestCounter = 0;

        /// <summary>
        /// Восстановитель (юнификатор) фрагментированных ответов
        /// </summary>
        private readonly FragmentedResponseRecombinator recombinator = new FragmentedResponseRecombinator();

        /// <summary>
        /// Список объектов, ожидающих перехода на заданное состояние.
        /// </summary>
        private readonly List<ConnectAwaiterDesc> connectAwaiters = new List<ConnectAwaiterDesc>();

        ConnectionState state = ConnectionState.Disconnected;

        /// <summary>
        /// true, если во время выполнения обработки операции получен сброс состояния связи,
        /// для предотвращения обработки неsинхронизированного ответа при переходе в длительные операции.
        /// </summary>
        bool pendingConnectionReset = false;

        /// <summary>
        /// Утсройство подключено в режиме Bootloader
        /// </summary>
        public abstract bool IsBoot { get; }

        /// <summary>
        /// Идентификатор устройства
        /// </summary>
        public abstract string DeviceId { get; }

        /// <summary>
        /// Имя устройства
        /// </summary>
        public abstract string DeviceName { get; }

        /// <summary>
        /// Базовый конструктор
        /// </summary>
        /// <param name="name">Короткое имя устройства для идентификации в журнале</param>
        /// <param name="log">Журнал событий</param>
        public BleConnectionBase(string name, ILog log) : base($"Connection ({name})", log)
        {
        }

        /// <summary>
        /// Отправить запрос и ожидать ответа
        /// </summary>
        /// <param name="requestData">Полезные данные запроса (APDU)</param>
        /// <param name="responseTimeout">Таймаут ответа устройства (в мс). Если нет ответа, функция
        /// сгенерирует исключение ValvavanException(ApduError.Timeout).
        /// Если значение -1, считается, что таймаут не предусмотрен (например, отправка комманды
        /// перехода в длительную операцию)</param>
        /// <returns>response data or null if responseTimeout = -1</returns>
        public Task<byte[]> SendRequstAndWaitResponseAsync(byte[] requestData, int responseTimeout)
        {
            if (requestData == null)
                throw new ArgumentNullException(nameof(requestData));

            // Checked before the lock. A disconnect after this point is caught by
            // pendingConnectionReset or fails the request through OnConnectionStateChanged.
            if (state != ConnectionState.Connected)
                throw new ValvavanException(ValvavanErrorCode.DeviceNotConnected);

            // A positive timeout means send with retries. A timeout of 0 sends once and waits for
            // a response with no time limit. A timeout of -1 completes with null as soon as the
            // data is sent.
            PendingTransmitDesc transmit = new PendingTransmitDesc()
            {
                requestData = requestData,
                callerTcs = new TaskCompletionSource<byte[]>(),
                timeoutTcs = responseTimeout > 0 ? new TaskCompletionSource<object>() : null,
                responseTimeout = responseTimeout
            };

            lock (transmitQueueStateLock)
            {
                // After a transport error, new requests fail until the next state change clears
                // the flag.
                if (pendingConnectionReset)
                {
                    throw new ValvavanException(ValvavanErrorCode.DeviceNotConnected);
                }

                // Another request is in flight; whoever finishes that one starts this one.
                if (currentTransmit != null)
                {
                    transmitQueue.Enqueue(transmit);
                    return transmit.callerTcs.Task;
                }

                currentTransmit = transmit;
            }

            // Started outside the lock, so sending never holds transmitQueueStateLock.
            EnterRequestSendLoop(transmit);

            return transmit.callerTcs.Task;
        }

        /// <summary>
        /// Отправить запрос
        /// </summary>
        /// <param name="requestData">Полезные данные запроса (APDU)</param>
        /// <returns>
        /// Promise 
        /// </returns>
        public Task SendRequestAsync(byte[] requestData)
        {
            // Completes with a null result once the data is sent; no response is awaited.
            return SendRequstAndWaitResponseAsync(requestData, -1);
        }

        /// <summary>
        /// Цикл повторных попыток отправки запроса и ожидания ответа
        /// </summary>
        /// <param name="transmit">Дескриптор ожидаемого ответа</param>
        private async void EnterRequestSendLoop(PendingTransmitDesc transmit)
        {
            try
            {
                await SendLoopAsync(transmit);
            }
            catch (Exception ex)
            {
                // A failed send, on a closed link or otherwise, fails the request; escaping this
                // async void method it would end the process.
                HandleTransmitError((ex as ValvavanException)?.ErrorCode ?? ValvavanErrorCode.UnknownError);
            }
        }

        private async Task SendLoopAsync(PendingTransmitDesc transmit)
        {
            if (transmit.responseTimeout <= 0)
            {
                await SendRequestDataAsync(transmit.requestData);

                // With a timeout of 0, currentTransmit stays set until HandleResponse or a
                // disconnect releases it.
                if (transmit.responseTimeout < 0)
                {
                    // No response will release the queue, so the next queued request is started
                    // right away.
                    transmit.callerTcs.SetResultAsync<byte[]>(null);

                    PendingTransmitDesc next = null;

                    lock (transmitQueueStateLock)
                    {
                        if (transmitQueue.Count > 0)
                        {
                            next = transmitQueue.Dequeue();
                            currentTransmit = next;
                        }
                        else
                        {
                            currentTransmit = null;
                        }
                    }

                    if (next != null)
                    {
                        EnterRequestSendLoop(next);
                    }
                }
            }
            else
            {
                // The whole request is resent after every timeout. sendAttempt runs 0 to 4, so
                // there are five sends before ApduErrorTimeout.
                int sendAttempt = 0;
                while (true)
                {
                    await SendRequestDataAsync(transmit.requestData);

                    try
                    {
                        await transmit.timeoutTcs.Task.TimeoutAfter(transmit.responseTimeout);
                        break;
                    }
                    catch (TimeoutException)
                    {
                        if (sendAttempt > 3)
                        {
                            transmit.callerTcs.SetExceptionAsync<byte[]>(new ValvavanException(ValvavanErrorCode.ApduErrorTimeout));

                            // The caller's task has just failed here, so HandleTransmitError only
                            // reports Disconnected. That fails the queued requests and clears
                            // currentTransmit.
                            HandleTransmitError(ValvavanErrorCode.ApduErrorTimeout, true);
                            break;
                        }
                    }

                    sendAttempt++;
                }
            }
        }

        /// <summary>
        /// Отправляет запрос и корректно фрагментирует пакет, если длина
        /// полезных данных >20 байт
        /// </summary>
        /// <param name="data">Бинарные данные запроса</param>
        /// <returns></returns>
        private async Task SendRequestDataAsync(byte[] data)
        {
            if (data.Length <= 20)
            {
                await SendPacketAsync(data);
            }
            else
            {
                // The request id cycles 0 to 7 in the low 3 bits of the first header byte; the
                // first fragmented request gets 1.
                fragmentedRequestCounter = (byte)((fragmentedRequestCounter + 1) % 8);
                bool isLastPacket = false;
                byte fragmentIndex = 0;
                byte[] fragmentPacket = new byte[20];
                int fragmentOffset = 0;

                while (!isLastPacket)
                {
                    int remLen = data.Length - fragmentOffset;
                    // Each fragment holds 18 payload bytes after a 2-byte header. A 40-byte
                    // request goes out as packets of 20, 20 and 6 bytes.
                    isLastPacket = (18 >= remLen);
                    int packetSize = (isLastPacket ? remLen : 18) + 2;

                    // Only the last fragment can be shorter. Full fragments reuse one 20-byte
                    // array, which is rewritten after each send completes.
                    if (packetSize < 20)
                    {
                        fragmentPacket = new byte[packetSize];
                    }

                    // Byte 0 is 0xE0 for any fragment, plus 0x08 on the last one, plus the request
                    // id; byte 1 is the fragment index starting at 0.
                    fragmentPacket[0] = (byte)(
                        0xE0
                        | (isLastPacket ? 0x08 : 0)
                        | fragmentedRequestCounter);
                    fragmentPacket[1] = fragmentIndex++;

                    Buffer.BlockCopy(data, fragmentOffset, fragmentPacket, 2, packetSize - 2);

                    await SendPacketAsync(fragmentPacket);

                    fragmentOffset += 18;
                }
            }
        }

        /// <summary>
        /// Вызывается при получении ответа.
        /// </summary>
        /// <param name="data">Объединенный массив бинарных данных</param>
        private void HandleResponse(byte[] data)
        {
            PendingTransmitDesc next = null;
            lock (transmitQueueStateLock)
            {
                if (currentTransmit != null)
                {
                    // PendingTransmitDesc awaits responses only if responseTimeout >= 0
                    if (currentTransmit.responseTimeout < 0)
                    {
                        // A response that arrives while a fire-and-forget request is still being
                        // sent is dropped, and the queue is left as it is.
                        return;
                    }

                    // Ends the retry wait in SendLoopAsync before the caller receives the data.
                    currentTransmit.timeoutTcs?.TrySetResult(null);
                    currentTransmit.callerTcs.SetResultAsync(data);
                }

                if (transmitQueue.Count > 0)
                {
                    next = transmitQueue.Dequeue();
                    currentTransmit = next;
                }
                else
                {
                    currentTransmit = null;
                }
            }

            if (next != null)
            {
                EnterRequestSendLoop(next);
            }
        }

        /// <summary>
        /// Вызывается при ошибке транспортного уровня
        /// </summary>
        /// <param name="error">Код ошибки</param>
        /// <param name="timeout">Операция закончилась таймаутом</param>
        private void HandleTransmitError(ValvavanErrorCode error, bool timeout = false)
        {
            // If timeout is true, this member has been called from  EnterRequestSendLoop
            if (!timeout)
            {

                lock (transmitQueueStateLock)
                {
                    // Blocks new requests and incoming packets. OnConnectionStateChanged clears
                    // the flag whenever the state actually changes, including the change to
                    // Disconnected just below.
                    pendingConnectionReset = true;

                    if (currentTransmit != null)
                    {
                        currentTransmit.timeoutTcs?.TrySetResult(null);
                        currentTransmit.callerTcs.SetExceptionAsync<byte[]>(new ValvavanException(error));
                        currentTransmit = null;
                    }
                }
            }

            OnConnectionStateChanged(ConnectionState.Disconnected);
        }

        /// <summary>
        /// Событие изменения состояния связи
        ///
        /// Don't call Dispose() in this event handler!
        /// </summary>
        public event EventHandler<ConnectionStateChangedEventArgs> ConnectionStateChanged;

        /// <summary>
        /// Событие получения данных от устройства
        /// </summary>
        public event EventHandler<DeviceEventReceivedEventArgs> DeviceEventReceived;
        
        /// <summary>
        /// Текущее состояние подключения
        /// </summary>
        public ConnectionState State { get { return state; } }

        /// <summary>
        /// При вызове при изменении состояния связи
        /// </summary>
        /// <param name="newState">Новое состояние связи</param>
        protected void OnConnectionStateChanged(ConnectionState newState)
        {
            // Does nothing when the state is unchanged, so repeated Disconnected reports fail the
            // queue only once.
            if (State != newState)
            {
                ConnectionState oldState = State;
                state = newState;

                // notify
                if (ConnectionStateChanged != null)
                {
                    // Handlers run on the thread pool, so successive notifications may reach them
                    // in any order.
                    Task.Run(() => ConnectionStateChanged?.Invoke(this, new ConnectionStateChangedEventArgs(oldState, newState)));
                }

                if (newState == ConnectionState.Connected)
                { 
                    // look for any WaitForConnect() locks and release them
                    pendingConnectionReset = false;

                    // Every WaitForConnect caller is released at once, and the list is emptied.
                    lock (connectAwaiters)
                    {
                        foreach (var awaiter in connectAwaiters)
                        {
                            // Unregister does not wait for a cancel callback that runs now and
                            // waits for this lock.
                            awaiter.cancellationTokenRegistration.Unregister();
                            awaiter.timeoutDelayTaskCancellationTokenSource?.Cancel();
                            awaiter.completionSource.SetResultAsync<object>(null);
                        }

                        connectAwaiters.Clear();
                    }
                }
                else
                {
                    // Ресет цепочки распознавания длинных ответов
                    recombinator.Flush();

                    // The queue is failed under the lock, so a request that is admitted later sees
                    // the new state or finds an empty queue.
                    pendingConnectionReset = false;

                    lock (transmitQueueStateLock)
                    {
                        // Ресет очереди ожидающих команд и текущей команды, если она есть
                        if (currentTransmit != null)
                        {
                            currentTransmit.timeoutTcs?.TrySetResult(null);
                            currentTransmit.callerTcs.SetExceptionAsync(new ValvavanException(ValvavanErrorCode.DeviceNotConnected));
                            currentTransmit = null;
                        }

                        // Queued requests fail with DeviceNotConnected without ever being sent.
                        foreach (var awaiter in transmitQueue)
                        {
                            awaiter.callerTcs.SetExceptionAsync(new ValvavanException(ValvavanErrorCode.DeviceNotConnected));
                        }

                        transmitQueue.Clear();
                    }
                }
            }
        }

        /// <summary>
        /// Вызывается при получении кадра данных
        /// </summary>
        /// <param name="data">Полученные бинарные данные</param>
        protected void OnPacketReceived(byte[] data)
        {
            if (data == null)
                return;

            // Пакет гарантированно между 1 и 20 байт
            if (data.Length < 1 || data.Length > 20)
                return;

            // Packets between a transport error and the next state change are dropped.
            if (pendingConnectionReset)
            {
                // Wait for connect
                return;
            }

            // Events are handled before any fragment check and never touch the request queue.
            if (BleUtils.IsEvent(data[0]))
            {
                BleEventCode code = (BleEventCode)data[0];

                // Уведомить слушателей
                byte param1 = data.Length > 1 ? data[1] : (byte)0;
                // Parameter bytes that are absent read as 0.
                byte param2 = data.Length > 2 ? data[2] : (byte)0;

                Task.Run(() =>
                    {
                        DeviceEventReceived?.Invoke(this, new DeviceEventReceivedEventArgs(code, param1, param2));
                    });
            }
            else if (IsBoot && data.Length > 1 && data[0] == 0x03 && data[1] == 0xE1)
            {
                // Silicn labs bug! they send response 0x03E1 after receiving 02E1 even in BLE mode!!!

                // NEVER send this. This response always is respond to 0x0203.
                // This operation is not sent in common mode and not in CRC\STAY mode
                return;
            }
            else if ((data[0] & 0xE0) != 0xE0)
            {
                // ignore packet if not first fragment in non-fragmented mode
                if (recombinator.IsEmptry)
                {
                    // A packet without the fragment marker is a whole response.
                    HandleResponse(data);
                }
                else
                {
                    // A plain packet in the middle of a fragmented response ends the connection.
                    HandleTransmitError(ValvavanErrorCode.MissingDataFragmentInReceivedPacket);
                }

                return;
            }
            else
            {
                // in fragmented mode
                bool success = recombinator.PushPacket(data);
                if (!success)
                {
                    // A missing or repeated fragment ends the connection, and the partial data is
                    // dropped on the state change.
                    HandleTransmitError(ValvavanErrorCode.MissingDataFragmentInReceivedPacket);
                    return;
                }

                // is end of fragment?
                if ((data[0] & 0x08) == 0x08)
                {
                    // The last fragment carries 0x08, and the joined payload is handed on as one
                    // response.
                    byte[] buffer = null;
                    recombinator.Flush(ref buffer);
                    HandleResponse(buffer);
                }
            } 
        }

        /// <summary>
        /// Подождать установления соединения
        /// </summary>
        /// <param name="reconnect">Отменить текущее подключение и дождаться нового подключения</param>
        /// <param name="timeout">Время ожидания в мс. -1, если нет ограничения</param>
        /// <param name="cancellationToken">Токен отмены</param>
        /// <returns></returns>
        public Task WaitForConnect(bool reconnect, int timeout, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Returns a completed task when the state is not Disconnected and reconnect is false.
            // Otherwise the task completes on the next change to Connected, fails with
            // TimeoutException on timeout, or fails with OperationCanceledException on cancel.
            lock (connectAwaiters)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    throw new OperationCanceledException();
                }

                if ((state != ConnectionState.Disconnected) && !reconnect)
                {
                    return Task.FromResult<object>(null);
                }

                var completionSource = new TaskCompletionSource<object>();
                var ctr = cancellationToken.Register(() =>
                {
                    OnConnectAwaitCanceled(completionSource);
                });

                CancellationTokenSource delayCancellationSource = null;
                if (timeout != -1)
                {
                    delayCancellationSource = new CancellationTokenSource();
                    // The continuation runs whether the delay elapses or is cancelled.
                    // OnConnectAwaitTimeout acts only while the awaiter is still listed.
                    Task.Delay(timeout, delayCancellationSource.Token)
                        .ContinueWith((task) =>
                        {
                            OnConnectAwaitTimeout(completionSource);
                        });
                }

                // add to pending awaiters
                var desc = new ConnectAwaiterDesc
                {
                    completionSource = completionSource,
                    cancellationTokenRegistration = ctr,
                    timeoutDelayTaskCancellationTokenSource = delayCancellationSource
                };
                connectAwaiters.Add(desc);

                return completionSource.Task;
            }
        }

        /// <summary>
        /// Вызывается при отмене токена
        /// </summary>
        /// <param name="completionSource"></param>
        private void OnConnectAwaitCanceled(TaskCompletionSource<object> completionSource)
        {
            lock (connectAwaiters)
            {
                // Cancel, timeout and connect each look the awaiter up by its completion source.
                // The first one completes and removes it, and the others find nothing.
                var index = connectAwaiters.FindIndex(that => (that.completionSource == completionSource));
                if (index >= 0)
                {
                    var item = connectAwaiters[index];
                    item.timeoutDelayTaskCancellationTokenSource?.Cancel();
                    connectAwaiters.RemoveAt(index);
                    completionSource.SetExceptionAsync<object>(new OperationCanceledException());
                }
            }
        }

        /// <summary>
        /// Вызывается по таймауту. Для предотвращения утечки памяти нужно применить обработчик таймаута или токен отмены только к одной из задач:
        /// Task.Delay() или Task.Wait()
        /// </summary>
        /// <param name="completionSource"></param>
        private void OnConnectAwaitTimeout(TaskCompletionSource<object> completionSource)
        {
            lock (connectAwaiters)
            {
                var index = connectAwaiters.FindIndex(that => (that.completionSource == completionSource));
                if (index >= 0)
                {
                    var item = connectAwaiters[index];

                    // cancel cancellationToken registration
                    item.cancellationTokenRegistration.Unregister();
                    connectAwaiters.RemoveAt(index);
                    completionSource.SetExceptionAsync<object>(new TimeoutException());
                }
            }
        }

        /// <summary>
        /// Закрыть связь с устройством
        /// </summary>
        public abstract void Disconnect();

        /// <summary>
        /// Отправить порцию данных в устройство
        /// </summary>
        /// <param name="data">Данные. Размер фрагмента должен быть, как правило, не превышать 20</param>
        protected abstract Task SendPacketAsync(byte[] data);
    }
}
