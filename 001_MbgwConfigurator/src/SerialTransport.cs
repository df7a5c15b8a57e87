/*
 * Runs a request/reply service protocol with a gateway module over an IChannel: each call packs a
 * numbered frame, retries it, and waits for the matching reply under one gate that serializes all
 * traffic. Settings requests are split into length, data, result-length and result-fetch
 * exchanges. Firmware images are validated locally, then streamed through a prepare, transfer,
 * verify and reboot sequence. After a reboot the transport enters a restarting state whose timer
 * governs what later calls and link probes may do. Dispose cancels a shared lifetime token that
 * every wait and loop observes.
 */
using System.Diagnostics;
using System.Text;

namespace MbgwConfigurator;

public sealed class SerialTransport : IDeviceTransport
{
    private static readonly byte[] Empty = Array.Empty<byte>();

    /// <summary>
    /// Held by every operation from Enter until its finally; ProbeConnection only tries it with
    /// Wait(0) so it never blocks.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly CancellationTokenSource lifetime = new();
    private readonly IChannel channel;
    /// <summary>
    /// Starts at a random 32-bit value taken from a new GUID; Next advances it before every
    /// exchange or session.
    /// </summary>
    private uint transaction = BitConverter.ToUInt32(Guid.NewGuid().ToByteArray(), 0);
    /// <summary>
    /// The request and response limits are defaults that ValidateHello narrows to the module's
    /// reported buffer sizes.
    /// </summary>
    private int disposed, requestLimit = Protocol.RequestMax, responseLimit = 65534;
    private bool unavailable, restarting;
    /// <summary>
    /// Stopwatch timestamps, accessed through Interlocked because ProbeConnection reads them
    /// without holding the gate.
    /// </summary>
    private long lastReply, readRequestStart;
    /// <summary>
    /// Set to 1 only while a GET Request holds the gate.
    /// </summary>
    private int readRequestActive;
    private readonly int readHealthDeadlineMs;
    public int DeviceType { get; private set; }
    public int ExpectedDeviceType { get; set; }
    public bool IsBcmbus => DeviceType == 1702;
    private Stopwatch? restartTimer;
    private readonly int replyTimeoutMs, restartGraceMs, restartRecoveryMs;

    /// <summary>
    /// Defaults: 1800 ms reply timeout, 2000 ms restart grace, 60000 ms restart recovery, 2500 ms
    /// read-health deadline.
    /// </summary>
    public SerialTransport(IChannel channel) : this(channel, 1800, 2000, 60000, 2500) { }

    internal SerialTransport(IChannel channel, int replyTimeoutMs, int restartGraceMs,
        int restartRecoveryMs, int readHealthDeadlineMs = 2500)
    {
        if (replyTimeoutMs < 1 || restartGraceMs < 0 || restartRecoveryMs <= restartGraceMs || readHealthDeadlineMs < 1)
            throw new ArgumentOutOfRangeException();
        this.readHealthDeadlineMs = readHealthDeadlineMs;
        this.channel = channel;
        this.replyTimeoutMs = replyTimeoutMs;
        this.restartGraceMs = restartGraceMs;
        this.restartRecoveryMs = restartRecoveryMs;
    }

    /// <summary>
    /// Called under the gate before an operation. After Reboot or an upload, a call past the
    /// recovery time ends the restart state as lost. Before that, non-GET calls are refused, and
    /// GET waits out the rest of the grace. For example, a GET 500 ms after a reboot sleeps 1500
    /// ms. It then clears unavailable so Exchange may try the module again.
    /// </summary>
    private void PrepareRequest(string method)
    {
        lifetime.Token.ThrowIfCancellationRequested();
        if (!restarting) return;
        if (restartTimer!.ElapsedMilliseconds >= restartRecoveryMs)
        {
            restarting = false;
            unavailable = true;
            throw new IOException("Связь после перезагрузки не восстановилась. Проверьте режим Service: " +
                (IsBcmbus ? "X16 = 0, X1 = 0" : "ползунок SW2 от ON") + " и подключитесь заново.");
        }
        if (method != "GET") throw new IOException("Устройство перезагружается. Дождитесь восстановления связи перед записью настроек.");
        var remaining = restartGraceMs - (int)restartTimer.ElapsedMilliseconds;
        // WaitOne returns true only when Dispose cancelled the lifetime, turning the wait into an
        // OperationCanceledException.
        if (remaining > 0 && lifetime.Token.WaitHandle.WaitOne(remaining)) lifetime.Token.ThrowIfCancellationRequested();
        unavailable = false;
    }
    /// <summary>
    /// Wraps around and skips zero, so 0xFFFFFFFF is followed by 1; UploadFirmware relies on a
    /// session id of 0 meaning no session was opened.
    /// </summary>
    private uint Next() { transaction = unchecked(transaction + 1); return transaction == 0 ? ++transaction : transaction; }
    /// <summary>
    /// Cancelling the lifetime wakes a blocked Wait with OperationCanceledException.
    /// </summary>
    private void Enter() { lifetime.Token.ThrowIfCancellationRequested(); gate.Wait(lifetime.Token); }

    /// <summary>
    /// Sends one frame and waits for a reply with the same transaction and offset. Success is
    /// command|128 and returns its data; command|192 is a device error whose code is the first data
    /// byte. For command 2 these are 130 and 194. Command 6 defaults to one attempt and others to
    /// three, so with default timeouts a dead link takes 3 × 1800 ms.
    /// </summary>
    private byte[] Exchange(byte command, uint tx, ushort offset, byte[] data, int timeoutMs = 0, int attempts = 0)
    {
        lifetime.Token.ThrowIfCancellationRequested();
        if (unavailable) throw new IOException("Связь с модулем потеряна. Отключитесь и подключитесь заново.");
        var frame = Protocol.Pack(command, tx, offset, data);
        var tries = attempts > 0 ? attempts : command == 6 ? 1 : 3;
        for (var attempt = 0; attempt < tries; attempt++)
        {
            lifetime.Token.ThrowIfCancellationRequested();
            // Each attempt drops buffered input and uses a fresh parser, so bytes from an earlier
            // attempt cannot be combined with the new reply.
            channel.Discard();
            var parser = new Protocol.Parser();
            channel.Write(frame);
            var timer = Stopwatch.StartNew();
            while (timer.ElapsedMilliseconds < (timeoutMs > 0 ? timeoutMs : replyTimeoutMs))
            {
                lifetime.Token.ThrowIfCancellationRequested();
                try
                {
                    int b = channel.ReadByte();
                    if (b < 0) throw new IOException("Соединение закрыто");
                    var reply = parser.Feed((byte)b);
                    // Frames for other transactions or offsets, such as late replies to an earlier
                    // attempt, are skipped.
                    if (reply is null || reply.Transaction != tx || reply.Offset != offset) continue;
                    if (reply.Command == (command | 192))
                        throw new DeviceCommandException(command, reply.Data.Length == 0 ? 0 : reply.Data[0], data);
                    if (reply.Command == (command | 128))
                    { lifetime.Token.ThrowIfCancellationRequested(); Interlocked.Exchange(ref lastReply, Stopwatch.GetTimestamp()); return reply.Data; }
                }
                catch (TimeoutException) { }
            }
        }
        // After every attempt times out, later Exchange calls fail at once until PrepareRequest,
        // ProbeConnection, Reboot or UploadFirmware's abort clears this flag.
        unavailable = true;
        throw new TimeoutException("Модуль не отвечает.\nПроверьте питание и RS-485.\n\nMBGW15: COM1, SW2 — от ON.\nBCMBUS: X16\u00A0=\u00A00, X1\u00A0=\u00A00.");
    }

    /// <summary>
    /// Header: bytes 0–3 are the declared length, 4–5 the checksum, 6–7 the model. Size limits and
    /// the header length depend on the model (1715 or 1702). The two words at the header end must
    /// pass range checks against the model's base address. For model 1715 the second word must be
    /// odd, at least 0x80F0400, and below 0x80F0000 plus the image length.
    /// </summary>
    internal static void ValidateFirmware(byte[] image, int model)
    {
        int flash = model == 1715 ? 768 * 1024 : 256 * 1024;
        int header = model == 1715 ? 1024 : 512;
        if ((model != 1715 && model != 1702) || image is null || image.Length < 8)
            throw new IOException("Недопустимый размер файла прошивки.");
        if (Protocol.U16(image, 6) != model) throw new IOException("Прошивка предназначена для другого устройства.");
        if (image.Length <= header + 8 || image.Length > flash) throw new IOException("Недопустимый размер файла прошивки.");
        var declared = BitConverter.ToUInt32(image, 0);
        var recordedModel = Protocol.U16(image, 6);
        if (declared != (uint)image.Length) throw new IOException("Размер файла не соответствует заголовку прошивки.");
        if (recordedModel != model) throw new IOException("Прошивка предназначена для другого устройства.");
        ushort crc = 0xffff;
        for (int i = 0; i < image.Length; i++)
        {
            // Bytes 4 and 5 hold the stored checksum, so they count as zero when it is recomputed.
            crc ^= i is 4 or 5 ? (byte)0 : image[i];
            for (int bit = 0; bit < 8; bit++) crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xa001 : crc >> 1);
        }
        if (crc != Protocol.U16(image, 4)) throw new IOException("Файл прошивки повреждён: неверная контрольная сумма.");
        var appBase = BitConverter.ToUInt32(image, header);
        var vector = BitConverter.ToUInt32(image, header + 4);
        var expectedBase = (uint)(model == 1715 ? 0x80F0000 : 0x80D0000);
        if (appBase is < 0x20000000 or > 0x23FC0000 || (vector & 1) == 0 || vector < expectedBase + header ||
            vector >= expectedBase + image.Length) throw new IOException("Файл не содержит допустимого приложения для этого модуля.");
    }
    /// <summary>
    /// Command 7 reply must be 8 bytes with byte 0 equal to 1, 160 at offset 2 (the chunk size
    /// UploadFirmware sends), and a nonzero capacity at offset 4. Device error code 1 or 2 means no
    /// support; other errors propagate.
    /// </summary>
    internal bool FirmwareSupported()
    {
        Enter();
        try
        {
            PrepareRequest("GET");
            var reply = Exchange(7, Next(), 0, Empty);
            if (reply.Length != 8 || reply[0] != 1 ||
                Protocol.U16(reply, 2) != 160 || BitConverter.ToUInt32(reply, 4) == 0)
                throw new IOException("Модуль вернул несовместимые параметры обновления по RS-485.");
            return true;
        }
        catch (DeviceCommandException ex) when (ex.Command == 7 && ex.Code is 1 or 2) { return false; }
        finally { gate.Release(); }
    }

    internal void UploadFirmware(byte[] image, Action<int, string> progress, CancellationToken cancel)
    {
        // Fails unless Hello has already set DeviceType, because ValidateFirmware rejects any
        // model other than 1715 and 1702.
        ValidateFirmware(image, DeviceType);
        Enter();
        uint session = 0;
        bool committed = false;
        byte stage = 7;
        try
        {
            PrepareRequest("POST"); cancel.ThrowIfCancellationRequested();
            var info = Exchange(7, Next(), 0, Empty);
            // The capacity at offset 4 must hold the whole image.
            if (info.Length != 8 || info[0] != 1 || Protocol.U16(info, 2) != 160 ||
                BitConverter.ToUInt32(info, 4) < image.Length)
                throw new IOException("Установленная прошивка не поддерживает обновление через RS-485. Первое обновление выполните через Ethernet или программатор.");
            session = Next(); var metadata = image.AsSpan(0, 32).ToArray();
            // Bit 0 of byte 1 signals a session still open, which command 12 releases first.
            if ((info[1] & 1) != 0)
            {
                stage = 12; progress(0, "Освобождение предыдущей сессии…");
                Exchange(12, session, 0, Empty, 3000, 2);
            }
            var waiting = Stopwatch.StartNew();
            while (true)
            {
                cancel.ThrowIfCancellationRequested();
                try
                {
                    stage = 8;
                    progress(0, "Подготовка памяти модуля…");
                    Exchange(8, session, 0, metadata, 30000, 2);
                    break;
                }
                catch (DeviceCommandException ex) when (ex.Code is 2 or 7 or 8)
                {
                    if (waiting.ElapsedMilliseconds >= 35000) throw new IOException("Подсистема обновления не освободилась за 35 секунд. Завершите передачу через Ethernet или повторите попытку после перезапуска модуля.");
                    progress(0, ex.Code == 2 ? "Ожидаем завершения предыдущей сессии…" : "Подсистема обновления занята. Ожидаем освобождения…");
                    if (cancel.WaitHandle.WaitOne(1000)) cancel.ThrowIfCancellationRequested();
                }
            }
            // Data starts after the 32 bytes already sent as metadata. Each chunk is a 4-byte
            // offset plus up to 160 bytes. For a 1000-byte image the first chunk ends at 192 and
            // reports 192 * 95 / 1000 = 18 percent.
            for (int offset = 32; offset < image.Length;)
            {
                cancel.ThrowIfCancellationRequested(); lifetime.Token.ThrowIfCancellationRequested();
                var n = Math.Min(160, image.Length - offset);
                var chunk = new byte[4 + n];
                Array.Copy(BitConverter.GetBytes((uint)offset), chunk, 4);
                Array.Copy(image, offset, chunk, 4, n);
                stage = 9;
                Exchange(9, session, 0, chunk, 3000, 0); offset += n;
                progress(offset * 95 / image.Length, "Передача прошивки…");
            }
            cancel.ThrowIfCancellationRequested(); progress(96, "Проверка образа на модуле…");
            stage = 10;
            Exchange(10, session, 0, Empty, 15000, 0); committed = true;
            progress(100, "Образ проверен. Перезагрузка модуля…");
            // The reboot reply may be lost while the module resets, so failures are ignored; the
            // restart state then gates later calls.
            try { Exchange(6, Next(), 0, Empty, 2000, 1); } catch (IOException) { } catch (TimeoutException) { }
            unavailable = false; restarting = true; restartTimer = Stopwatch.StartNew();
        }
        catch (Exception ex)
        {
            // An opened but uncommitted session is aborted with command 11, even after a timeout
            // marked the link unavailable; its own errors are swallowed so the original exception
            // propagates.
            if (session != 0 && !committed) { unavailable = false; try { Exchange(11, session, 0, Empty, 3000, 1); } catch { } }
            if (ex is TimeoutException)
            {
                // Stages 7 and 12 both fall to the default readiness wording.
                var operation = stage switch { 10 => "проверки образа", 9 => "передачи файла", 8 => "подготовки памяти", _ => "проверки готовности" };
                throw new TimeoutException($"Модуль не ответил на этапе {operation}. Обновление не подтверждено. Проверьте состояние модуля и подключитесь заново.", ex);
            }
            throw;
        }
        finally { gate.Release(); }
    }

    public void Hello()
    {
        Enter(); try { ValidateHello(Exchange(1, Next(), 0, Empty)); } finally { gate.Release(); }
    }
    /// <summary>
    /// An 8-byte reply holds the device type, max receive and max transmit sizes as 16-bit values,
    /// then 192 and 1. The type must stay the same across reconnects and match ExpectedDeviceType
    /// when that is set. The limits are capped, so a reported transmit size of 65535 becomes 65534.
    /// </summary>
    private void ValidateHello(byte[] reply)
    {
        if (reply.Length != 8 || reply[7] != 1 || reply[6] != 192) throw new IOException("Несовместимый модуль или версия сервисного протокола");
        int deviceType = Protocol.U16(reply, 0), maxRx = Protocol.U16(reply, 2), maxTx = Protocol.U16(reply, 4);
        if ((deviceType != 1715 && deviceType != 1702) ||
            maxRx < 1024 || maxTx < 1024 ||
            (DeviceType != 0 && DeviceType != deviceType) ||
            (ExpectedDeviceType != 0 && ExpectedDeviceType != deviceType))
            throw new IOException("Подключено другое устройство. Выберите вкладку MBGW15 или BCMBUS и повторите подключение.");
        DeviceType = deviceType; requestLimit = Math.Min(Protocol.RequestMax, maxRx); responseLimit = Math.Min(65534, maxTx);
    }
    /// <summary>
    /// Never blocks. When the gate is busy, it reports Lost only for a GET that is not in the
    /// restart state and whose newer timestamp is at least the deadline old. For example, a GET
    /// started 3000 ms ago with its last reply 2600 ms ago is 2600 ≥ 2500 and counts as Lost.
    /// </summary>
    internal LinkProbe ProbeConnection()
    {
        lifetime.Token.ThrowIfCancellationRequested();
        if (!gate.Wait(0))
        {
            if (Volatile.Read(ref readRequestActive) != 0 && !restarting &&
                Stopwatch.GetElapsedTime(Math.Max(Interlocked.Read(ref lastReply), Interlocked.Read(ref readRequestStart))).TotalMilliseconds >= readHealthDeadlineMs)
                return LinkProbe.Lost;
            return LinkProbe.Busy;
        }
        try
        {
            lifetime.Token.ThrowIfCancellationRequested();
            // During a restart, within the grace it answers Restarting without traffic and past
            // recovery it answers Lost; between the two it sends a hello. Otherwise a reply within
            // the last second counts as alive.
            if (restarting)
            {
                if (restartTimer!.ElapsedMilliseconds >= restartRecoveryMs) return LinkProbe.Lost;
                if (restartTimer.ElapsedMilliseconds < restartGraceMs) return LinkProbe.Restarting;
            }
            else if (!unavailable && Stopwatch.GetElapsedTime(Interlocked.Read(ref lastReply)).TotalMilliseconds < 1000)
                return LinkProbe.Alive;
            unavailable = false;
            // A short hello (at most 700 ms, two attempts) that succeeds ends the restart state.
            try { ValidateHello(Exchange(1, Next(), 0, Empty, Math.Min(replyTimeoutMs, 700), 2)); restarting = false; return LinkProbe.Alive; }
            catch (IOException) { return restarting ? LinkProbe.Restarting : LinkProbe.Lost; }
            catch (TimeoutException) { return restarting ? LinkProbe.Restarting : LinkProbe.Lost; }
        }
        finally { gate.Release(); }
    }

    public string Request(string method, string path, string body)
    {
        if (method != "GET" && method != "POST") throw new ArgumentException("Метод не поддерживается");
        // Newline separates method, path and body in the frame, so the path may not contain one.
        if (!path.StartsWith("/api/", StringComparison.Ordinal) || path.IndexOfAny(new[] { '\n', '\r', '\0' }) >= 0) throw new ArgumentException("Недопустимый путь");
        var bytes = Encoding.UTF8.GetBytes(method + "\n" + path + "\n" + body);
        // Checked before taking the gate; the limit never exceeds 32768, so length and offsets fit
        // 16-bit fields.
        if (bytes.Length > requestLimit) throw new IOException("Запрос превышает допустимый размер сервисного протокола.");
        Enter();
        try
        {
            PrepareRequest(method);
            Interlocked.Exchange(ref readRequestStart, Stopwatch.GetTimestamp());
            // Only GETs are tracked, so a stalled POST is reported Busy rather than Lost.
            Volatile.Write(ref readRequestActive, method == "GET" ? 1 : 0);
            var tx = Next();
            var length = new byte[2]; Protocol.Put16(length, 0, bytes.Length);
            Exchange(2, tx, 0, length);
            for (int offset = 0; offset < bytes.Length;)
            {
                // Pieces use the byte offset as the frame offset; a 500-byte request goes as 192,
                // 192 and 116.
                var count = Math.Min(Protocol.Chunk, bytes.Length - offset);
                var chunk = new byte[count]; Array.Copy(bytes, offset, chunk, 0, count);
                Exchange(3, tx, (ushort)offset, chunk); offset += count;
            }
            var resultLength = Exchange(4, tx, 0, Empty);
            if (resultLength.Length != 2) throw new IOException("Некорректная длина ответа");
            int total = Protocol.U16(resultLength, 0);
            if (total < 2 || total > responseLimit) throw new IOException("Недопустимый размер ответа");
            using var result = new MemoryStream(total);
            while (result.Length < total)
            {
                var chunk = Exchange(5, tx, (ushort)result.Length, Empty);
                // Each piece must be exactly min(192, remaining) bytes.
                if (chunk.Length != Math.Min(Protocol.Chunk, total - (int)result.Length)) throw new IOException("Неполный ответ модуля");
                result.Write(chunk, 0, chunk.Length);
            }
            // Strict decoding throws on invalid UTF-8 instead of substituting characters.
            var response = new UTF8Encoding(false, true).GetString(result.ToArray());
            // A successful status read, or any GET when IsBcmbus, ends the restart state.
            if (method == "GET" && (path == "/api/status" || IsBcmbus)) restarting = false;
            return response;
        }
        finally { Volatile.Write(ref readRequestActive, 0); gate.Release(); }
    }
    public void Reboot()
    {
        // A timeout is tolerated because the module may reset before replying; unavailable is
        // cleared after it because Exchange sets it on timeout.
        Enter(); try { if (restarting) throw new IOException("Перезагрузка уже выполняется."); try { Exchange(6, Next(), 0, Empty); } catch (TimeoutException) { } restarting = true; unavailable = false; restartTimer = Stopwatch.StartNew(); } finally { gate.Release(); }
    }
    public void Dispose()
    {
        // Only the first call proceeds; cancelling the lifetime ends waits in Enter,
        // PrepareRequest and Exchange.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        lifetime.Cancel();
        if (channel is ComChannel serial) serial.PrepareClose();
        // POSIX close of a TTY can block while the driver drains its queues.
        // It must never stall the disconnect/application thread.
        ThreadPool.QueueUserWorkItem(_ => { try { channel.Dispose(); } catch { } });
    }
}
