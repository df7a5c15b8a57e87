/*
 * Runs the service protocol over an IChannel. Each public operation takes a one-slot gate and then
 * makes Exchange calls; each call sends a frame and waits for the reply with the same transaction
 * and offset. Request moves text requests and replies in chunks, UploadFirmware streams a checked
 * image through an update session, and Reboot and ProbeConnection manage a restart window. Two
 * shared flags, unavailable and restarting, decide whether a call may go ahead.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace MbgwConfigurator {
    /// <summary>
    /// Raised when the module answers with the error flag. Code is the first reply data byte, and
    /// the message depends on the command and code pair; for command 9 it also includes the byte
    /// offset.
    /// </summary>
    internal sealed class DeviceCommandException : IOException {
        public readonly int Code; public readonly byte Command;
        public DeviceCommandException(byte command, int code, byte[] request) : base(Explain(command, code, request)) { Command = command; Code = code; }
        static string Explain(byte command, int code, byte[] request) {
            var operation = command == 12 ? "сброс предыдущей передачи" : command == 10 ? "проверка и сохранение образа" : command == 9 ? "запись прошивки" : command == 8 ? "подготовка памяти" : "команда " + command;
            var detail = command == 9 && request != null && request.Length >= 4 ? ", смещение " + Protocol.U32(request, 0) + " байт" : "";
            if (code == 7) return "Подсистема обновления занята. Дождитесь завершения текущей передачи.";
            if (code == 8) return "Подсистема обновления модуля ещё не готова. Повторите попытку через несколько секунд.";
            if (code == 9) return "Модуль не смог стереть резервную память (код 9). Рабочая прошивка не заменена.";
            if (code == 5 && command == 8) return "Модуль не подтвердил подготовку памяти (код 5). Возможна занятость подсистемы или ошибка Flash. Обновление не началось.";
            if (code == 5 && command >= 9 && command <= 10) return "Ошибка записи или проверки памяти: " + operation + detail + " (код 5). Обновление не завершено.";
            if (code == 6 && command == 10) return "Модуль не подтвердил целостность или совместимость записанной прошивки (код 6). Обновление не завершено.";
            return "Модуль отклонил операцию «" + operation + "»" + detail + " (код " + code + ").";
        }
    }
    public sealed class SerialTransport : IDeviceTransport {
        readonly IChannel channel; readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        /// <summary>
        /// Starts from a random value. Next never yields 0, and UploadFirmware relies on that,
        /// using 0 to mean no session was opened.
        /// </summary>
        uint transaction = BitConverter.ToUInt32(Guid.NewGuid().ToByteArray(), 0);
        int disposed;
        /// <summary>
        /// unavailable makes every Exchange fail until something clears it. restarting marks the
        /// window after a reboot, which restartTimer measures.
        /// </summary>
        bool unavailable, restarting;
        /// <summary>
        /// These Stopwatch timestamps are written with Interlocked because ProbeConnection reads
        /// them without holding the gate.
        /// </summary>
        long lastReply;
        long readRequestStart; int readRequestActive;
        readonly int readHealthDeadlineMs;
        int requestLimit = Protocol.RequestMax, responseLimit = 65534;
        static readonly byte[] Empty = new byte[0];
        public int DeviceType { get; private set; }
        public int ExpectedDeviceType { get; set; }
        public bool IsBcmbus { get { return DeviceType == 1702; } }
        readonly Stopwatch restartTimer = new Stopwatch();
        readonly int replyTimeoutMs, restartGraceMs, restartRecoveryMs;
        public SerialTransport(IChannel channel) : this(channel, 1800, 2000, 60000, 2500) { }
        internal SerialTransport(IChannel channel, int replyTimeoutMs, int restartGraceMs, int restartRecoveryMs, int readHealthDeadlineMs = 2500) {
            // The recovery window must be longer than the grace period. With the defaults, a reply
            // wait is 1800 ms, reads resume 2000 ms after a reboot, and the link counts as lost
            // after 60000 ms.
            if (replyTimeoutMs < 1 || restartGraceMs < 0 || restartRecoveryMs <= restartGraceMs || readHealthDeadlineMs < 1) throw new ArgumentOutOfRangeException();
            this.readHealthDeadlineMs = readHealthDeadlineMs;
            this.channel = channel; this.replyTimeoutMs = replyTimeoutMs; this.restartGraceMs = restartGraceMs; this.restartRecoveryMs = restartRecoveryMs;
        }
        /// <summary>
        /// Runs under the gate before each request; it only acts during a restart. Once
        /// restartRecoveryMs has passed, it marks the link unavailable and throws. Otherwise POST
        /// is refused, and GET sleeps out the rest of the grace period: 700 ms after a reboot with
        /// the defaults, it sleeps 1300 ms. It then clears unavailable so the read can try the
        /// link.
        /// </summary>
        void PrepareRequest(string method) {
            lifetime.Token.ThrowIfCancellationRequested();
            if (!restarting) return;
            if (restartTimer.ElapsedMilliseconds >= restartRecoveryMs) {
                restarting = false; unavailable = true;
                throw new IOException("Связь после перезагрузки не восстановилась. Проверьте режим Service: " + (IsBcmbus ? "X16 = 0, X1 = 0" : "ползунок SW2 от ON") + " и подключитесь заново.");
            }
            if (method != "GET") throw new IOException("Устройство перезагружается. Дождитесь восстановления связи перед записью настроек.");
            var remaining = restartGraceMs - (int)restartTimer.ElapsedMilliseconds;
            if (remaining > 0 && lifetime.Token.WaitHandle.WaitOne(remaining)) lifetime.Token.ThrowIfCancellationRequested();
            unavailable = false;
        }
        uint Next() { unchecked { transaction++; } if (transaction == 0) transaction++; return transaction; }
        void Enter() { lifetime.Token.ThrowIfCancellationRequested(); gate.Wait(lifetime.Token); }
        /// <summary>
        /// Attempts default to 3, or 1 for command 6. Each attempt discards input, starts a fresh
        /// parser, writes the frame and reads until the deadline. Replies with another transaction
        /// or offset are skipped. command|128 returns the data and stamps lastReply. command|192
        /// throws DeviceCommandException at once, without a retry.
        /// </summary>
        byte[] Exchange(byte command, uint tx, ushort offset, byte[] data, int timeoutMs = 0, int attempts = 0) {
            lifetime.Token.ThrowIfCancellationRequested();
            if (unavailable) throw new IOException("Связь с модулем потеряна. Отключитесь и подключитесь заново.");
            var f = Protocol.Pack(command, tx, offset, data);
            var tries = attempts > 0 ? attempts : (command == 6 ? 1 : 3);
            for (int attempt = 0; attempt < tries; attempt++) {
                lifetime.Token.ThrowIfCancellationRequested();
                channel.Discard();
                var parser = new Protocol.Parser();
                channel.Write(f);
                var sw = Stopwatch.StartNew();
                while (sw.ElapsedMilliseconds < (timeoutMs > 0 ? timeoutMs : replyTimeoutMs)) {
                    lifetime.Token.ThrowIfCancellationRequested();
                    // The channel's own read timeout ends only one poll; the loop keeps reading
                    // until this attempt's deadline.
                    try {
                    var value = channel.ReadByte(); if (value < 0) throw new IOException("Соединение закрыто");
                    var reply = parser.Feed((byte)value);
                    if (reply == null || reply.Transaction != tx || reply.Offset != offset) continue;
                    if (reply.Command == (command | 192)) throw new DeviceCommandException(command, reply.Data.Length > 0 ? reply.Data[0] : 0, data);
                    if (reply.Command == (command | 128)) { lifetime.Token.ThrowIfCancellationRequested(); Interlocked.Exchange(ref lastReply, Stopwatch.GetTimestamp()); return reply.Data; }
                    } catch (TimeoutException) { }
                }
            }
            // Silence through every attempt blocks later Exchange calls until ProbeConnection,
            // Reboot or UploadFirmware's restart or abort clears the flag.
            unavailable = true;
            throw new TimeoutException("Модуль не отвечает.\nПроверьте питание и RS-485.\n\nMBGW15: COM1, SW2 — от ON.\nBCMBUS: X16\u00A0=\u00A00, X1\u00A0=\u00A00.");
        }
        /// <summary>
        /// Accepts only models 1715 and 1702, whose header sizes are 1024 and 512 bytes and whose
        /// size limits are 786432 and 262144 bytes. Bytes 0–3 must equal the file length and bytes
        /// 6–7 the model. Bytes 4–5 must hold a CRC-16 of the whole file, computed with those two
        /// bytes read as zero. The two words after the header must pass the range checks, with the
        /// entry odd and between programStart plus the header size and programStart plus the file
        /// length.
        /// </summary>
        internal static void ValidateFirmware(byte[] image, int model) {
            int header = model == 1715 ? 1024 : 512, max = model == 1715 ? 786432 : 256 * 1024;
            if (!(model == 1715 || model == 1702) || image == null || image.Length < 8) throw new IOException("Недопустимый размер файла прошивки.");
            if (Protocol.U16(image, 6) != model) throw new IOException("Прошивка предназначена для другого устройства.");
            if (image.Length <= header + 8 || image.Length > max) throw new IOException("Недопустимый размер файла прошивки.");
            var declaredSize = BitConverter.ToUInt32(image, 0); var declaredModel = Protocol.U16(image, 6);
            if (declaredSize != image.Length) throw new IOException("Размер файла не соответствует заголовку прошивки.");
            if (declaredModel != model) throw new IOException("Прошивка предназначена для другого устройства.");
            ushort crc = 0xFFFF;
            for (var i = 0; i < image.Length; i++) { var value = (i == 4 || i == 5) ? (byte)0 : image[i]; crc ^= value; for (var bit = 0; bit < 8; bit++) crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1); }
            if (crc != Protocol.U16(image, 4)) throw new IOException("Файл прошивки повреждён: неверная контрольная сумма.");
            var vector = BitConverter.ToUInt32(image, header); var entry = BitConverter.ToUInt32(image, header + 4);
            var programStart = (uint)(model == 1715 ? 0x08040000 : 0x08020000);
            if (vector < 0x20000000 || vector > 0x24080000 || (entry & 1) == 0 || entry < (programStart + header) || entry >= (programStart + image.Length)) throw new IOException("Файл не содержит допустимого приложения для этого модуля.");
        }
        /// <summary>
        /// Command 7 returns false for error codes 1 or 2. Any reply other than 8 bytes that start
        /// with 1, report 160 and give a non-zero capacity throws.
        /// </summary>
        internal bool FirmwareSupported() {
            Enter();
            try {
                PrepareRequest("GET");
                var info = Exchange(7, Next(), 0, Empty);
                if (info.Length != 8 || info[0] != 1 || Protocol.U16(info, 2) != 160 || BitConverter.ToUInt32(info, 4) == 0) throw new IOException("Модуль вернул несовместимые параметры обновления по RS-485.");
                return true;
            } catch (DeviceCommandException ex) when (ex.Command == 7 && (ex.Code == 1 || ex.Code == 2)) { return false; }
            finally { gate.Release(); }
        }
        /// <summary>
        /// All steps share one transaction. Command 7 checks that the capacity fits the image, and
        /// command 12 clears a prior session when bit 0 of info[1] is set. Command 8 sends the
        /// first 32 bytes and is retried each second for up to 35 s while the code is 2, 7 or 8.
        /// Command 9 carries the rest in 160-byte pieces, command 10 checks the image, and command
        /// 6 reboots.
        /// </summary>
        internal void UploadFirmware(byte[] image, Action<int, string> progress, CancellationToken cancel) {
            ValidateFirmware(image, DeviceType);
            Enter();
            uint tx = 0;
            bool complete = false;
            byte uploadStep = 7;
            try {
                try {
                    PrepareRequest("POST");
                    cancel.ThrowIfCancellationRequested();
                    var info = Exchange(7, Next(), 0, Empty);
                    // The 160 checked here equals the piece size used below, and the 32-bit
                    // capacity must be at least the file length.
                    if (info.Length != 8 || info[0] != 1 || Protocol.U16(info, 2) != 160 || BitConverter.ToUInt32(info, 4) < (uint)image.Length) throw new IOException("Установленная прошивка не поддерживает обновление через RS-485. Первое обновление выполните через Ethernet или программатор.");
                    tx = Next();
                    var begin = new byte[32]; Array.Copy(image, begin, 32);
                    if ((info[1] & 1) != 0) { uploadStep = 12; progress(0, "Освобождение предыдущей сессии…"); Exchange(12, tx, 0, Empty, 3000, 2); }
                    var wait = Stopwatch.StartNew();
                    while (true) {
                        cancel.ThrowIfCancellationRequested();
                        try { uploadStep = 8; progress(0, "Подготовка памяти модуля…"); Exchange(8, tx, 0, begin, 30000, 2); break; }
                        catch (DeviceCommandException ex) when (ex.Code == 2 || ex.Code == 7 || ex.Code == 8) {
                            if (wait.ElapsedMilliseconds >= 35000) throw new IOException("Подсистема обновления не освободилась за 35 секунд. Завершите передачу через Ethernet или повторите попытку после перезапуска модуля.");
                            progress(0, ex.Code == 2 ? "Ожидаем завершения предыдущей сессии…" : "Подсистема обновления занята. Ожидаем освобождения…");
                            if (cancel.WaitHandle.WaitOne(1000)) cancel.ThrowIfCancellationRequested();
                        }
                    }
                    int offset = 32;
                    while (offset < image.Length) {
                        cancel.ThrowIfCancellationRequested();
                        lifetime.Token.ThrowIfCancellationRequested();
                        var size = Math.Min(160, image.Length - offset);
                        // Each piece is a 4-byte file offset in BitConverter order followed by up
                        // to 160 bytes, 164 in all, which fits the 192-byte limit. The frame's own
                        // offset field stays 0.
                        var chunk = new byte[4 + size]; Array.Copy(BitConverter.GetBytes((uint)offset), chunk, 4); Array.Copy(image, offset, chunk, 4, size);
                        // Progress runs from 0 to 95 during the transfer. For a 10000-byte image,
                        // the first piece ends at offset 192, and 192*95/10000 gives 1.
                        uploadStep = 9; Exchange(9, tx, 0, chunk, 3000, 0); offset += size; progress(offset * 95 / image.Length, "Передача прошивки…");
                    }
                    cancel.ThrowIfCancellationRequested();
                    progress(96, "Проверка образа на модуле…"); uploadStep = 10; Exchange(10, tx, 0, Empty, 15000, 0);
                    complete = true;
                    progress(100, "Образ проверен. Перезагрузка модуля…");
                    // A failed or missing reply to the reboot is ignored, and the restart window
                    // opens anyway.
                    try { Exchange(6, Next(), 0, Empty, 2000, 1); } catch (IOException) { } catch (TimeoutException) { }
                    unavailable = false; restarting = true; restartTimer.Restart();
                } catch (Exception ex) {
                    // If a session was opened but not verified, command 11 is sent once under its
                    // transaction, even after a timeout marked the link unavailable, and its
                    // errors are dropped so the caller sees the original exception.
                    if (tx != 0 && !complete) { unavailable = false; try { Exchange(11, tx, 0, Empty, 3000, 1); } catch { } }
                    if (ex is TimeoutException) {
                        var step = uploadStep == 10 ? "проверки образа" : uploadStep == 9 ? "передачи файла" : uploadStep == 8 ? "подготовки памяти" : "проверки готовности";
                        throw new TimeoutException("Модуль не ответил на этапе " + step + ". Обновление не подтверждено. Проверьте состояние модуля и подключитесь заново.", ex);
                    }
                    throw;
                }
            } finally { gate.Release(); }
        }
        public void Hello() { Enter(); try { ValidateHello(Exchange(1, Next(), 0, Empty, 0, 0)); } finally { gate.Release(); } }
        void ValidateHello(byte[] r) {
            // The reply must be 8 bytes ending in 192 and then 1. Bytes 0–1 are the device type,
            // and bytes 2–3 and 4–5 are the request and response limits, each at least 1024. A
            // type that differs from the one already recorded or from ExpectedDeviceType is
            // rejected. The limits are capped at 32768 and 65534.
            if (r.Length != 8 || r[7] != 1 || r[6] != 192) throw new IOException("Несовместимый модуль или версия сервисного протокола");
            var deviceType = Protocol.U16(r, 0); int req = Protocol.U16(r, 2), resp = Protocol.U16(r, 4);
            if ((deviceType != 1715 && deviceType != 1702) || req < 1024 || resp < 1024 || (DeviceType != 0 && DeviceType != deviceType) || (ExpectedDeviceType != 0 && ExpectedDeviceType != deviceType)) throw new IOException("Подключено другое устройство. Выберите вкладку MBGW15 или BCMBUS и повторите подключение.");
            DeviceType = deviceType; requestLimit = Math.Min(Protocol.RequestMax, req); responseLimit = Math.Min(65534, resp);
        }
        /// <summary>
        /// Never blocks on the gate. While another call holds it, Lost is reported only for a GET
        /// outside a restart that has been silent for readHealthDeadlineMs, counted from the
        /// request start or the last reply, whichever is later. For example, a GET started 3000 ms
        /// ago with its last reply 1000 ms ago is Busy. Outside a restart, a reply within the last
        /// second means Alive with no traffic; otherwise a handshake is sent (up to 700 ms, 2
        /// attempts).
        /// </summary>
        internal LinkProbe ProbeConnection() {
            lifetime.Token.ThrowIfCancellationRequested();
            if (!gate.Wait(0)) {
                if (Volatile.Read(ref readRequestActive) != 0 && !restarting) {
                    var sent = Math.Max(Interlocked.Read(ref lastReply), Interlocked.Read(ref readRequestStart));
                    if ((Stopwatch.GetTimestamp() - sent) * 1000L / Stopwatch.Frequency >= readHealthDeadlineMs) return LinkProbe.Lost;
                }
                return LinkProbe.Busy;
            }
            try {
                lifetime.Token.ThrowIfCancellationRequested();
                if (restarting) {
                    if (restartTimer.ElapsedMilliseconds >= restartRecoveryMs) return LinkProbe.Lost;
                    // No frame is sent inside the grace period. After it, a failed handshake still
                    // reports Restarting until the recovery window ends.
                    if (restartTimer.ElapsedMilliseconds < restartGraceMs) return LinkProbe.Restarting;
                }
                else if (!unavailable && (Stopwatch.GetTimestamp() - Interlocked.Read(ref lastReply)) * 1000L / Stopwatch.Frequency < 1000) return LinkProbe.Alive;
                unavailable = false;
                try { ValidateHello(Exchange(1, Next(), 0, Empty, Math.Min(replyTimeoutMs, 700), 2)); restarting = false; return LinkProbe.Alive; }
                catch (IOException) { return restarting ? LinkProbe.Restarting : LinkProbe.Lost; }
                catch (TimeoutException) { return restarting ? LinkProbe.Restarting : LinkProbe.Lost; }
            } finally { gate.Release(); }
        }
        /// <summary>
        /// Sends method, path and body joined by newlines, as UTF-8. Command 2 announces the byte
        /// length, command 3 sends 192-byte pieces at their offsets, command 4 returns the response
        /// length and command 5 fetches the response by offset. For example, a 400-byte request
        /// goes out at offsets 0, 192 and 384, carrying 192, 192 and 16 bytes.
        /// </summary>
        public string Request(string method, string path, string body) {
            if (method != "GET" && method != "POST") throw new ArgumentException("Метод не поддерживается");
            if (!path.StartsWith("/api/", StringComparison.Ordinal) || path.IndexOfAny(new[] { '\n', '\r', '\0' }) >= 0) throw new ArgumentException("Недопустимый путь");
            var text = method + "\n" + path + "\n" + (body ?? "");
            var rawRequest = Encoding.UTF8.GetBytes(text);
            // requestLimit is 32768 until a handshake lowers it, which keeps every offset inside
            // the 16-bit field.
            if (rawRequest.Length > requestLimit) throw new IOException("Запрос превышает допустимый размер сервисного протокола.");
            Enter();
            try {
                PrepareRequest(method);
                Interlocked.Exchange(ref readRequestStart, Stopwatch.GetTimestamp());
                // Only a GET counts as a read that ProbeConnection may declare lost; the finally
                // block clears the mark.
                Volatile.Write(ref readRequestActive, method == "GET" ? 1 : 0);
                var tx = Next(); var len = new byte[2]; Protocol.Put16(len, 0, rawRequest.Length);
                Exchange(2, tx, 0, len);
                for (int off = 0; off < rawRequest.Length; off += Protocol.Chunk) {
                    var size = Math.Min(Protocol.Chunk, rawRequest.Length - off); var chunk = new byte[size]; Array.Copy(rawRequest, off, chunk, 0, size);
                    Exchange(3, tx, (ushort)off, chunk);
                }
                var descriptor = Exchange(4, tx, 0, Empty);
                if (descriptor.Length != 2) throw new IOException("Некорректная длина ответа");
                var total = Protocol.U16(descriptor, 0);
                if (total < 2 || total > responseLimit) throw new IOException("Недопустимый размер ответа");
                using (var raw = new MemoryStream()) {
                while (raw.Length < total) {
                    var part = Exchange(5, tx, (ushort)raw.Length, Empty);
                    // Each piece must be exactly the expected size; a 200-byte response arrives as
                    // 192 bytes and then 8.
                    if (part.Length != Math.Min(Protocol.Chunk, total - (int)raw.Length)) throw new IOException("Неполный ответ модуля");
                    raw.Write(part, 0, part.Length);
                }
                var response = new UTF8Encoding(false, true).GetString(raw.ToArray());
                // A successful read of /api/status, or any read on a 1702 device, ends the restart
                // state.
                if (method == "GET" && (path == "/api/status" || IsBcmbus)) restarting = false;
                return response;
                }
            } finally { Volatile.Write(ref readRequestActive, 0); gate.Release(); }
        }
        /// <summary>
        /// Refuses a second reboot during a restart. A missing reply to command 6 still opens the
        /// restart window, but an error reply propagates and leaves the state unchanged.
        /// </summary>
        public void Reboot() {
            Enter();
            try {
                if (restarting) throw new IOException("Перезагрузка уже выполняется.");
                try { Exchange(6, Next(), 0, Empty); } catch (TimeoutException) { }
                restarting = true; unavailable = false; restartTimer.Restart();
            } finally { gate.Release(); }
        }
        /// <summary>
        /// Runs only once. Cancelling the lifetime makes gate waits and exchanges throw. The
        /// channel is disposed on a thread-pool thread with its errors swallowed, after
        /// ComChannel's base stream has had its finalizer suppressed.
        /// </summary>
        public void Dispose() {
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            lifetime.Cancel();
            var com = channel as ComChannel; if (com != null) com.PrepareClose();
            ThreadPool.QueueUserWorkItem(delegate { try { channel.Dispose(); } catch { } });
        }
    }
}
