/*
 * Starts the desktop application, or with --list-ports only prints the discovered ports, and
 * provides the serial link to a module. ComChannel opens the port and offers writes and byte-wise
 * reads through BufferedInput, rewriting port IOExceptions through PortErrors into text for the
 * technician. Protocol packs outgoing frames, and its Parser rebuilds incoming bytes into Frame
 * objects after checking header, length and CRC. DeviceCommandException turns a module's refusal
 * code for a command into an explanation of what happened to the update.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

namespace MbgwConfigurator
{
    internal static class LinuxProgram
    {
        internal static bool Demo;
        [STAThread]
        public static void Main(string[] args)
        {
            // Matching is exact and case-sensitive, and the demo flag is recorded before either
            // startup path runs.
            Demo = args.Contains("--demo", StringComparer.Ordinal);
            // This path returns before Avalonia is configured, so listing ports opens no window.
            if (args.Contains("--list-ports", StringComparer.Ordinal)) {
                foreach (var port in LinuxPorts.Discover("/dev", "/sys/class/tty"))
                    Console.WriteLine(port);
                return;
            }
            AppBuilder.Configure<LinuxApp>().UsePlatformDetect().LogToTrace()
                .StartWithClassicDesktopLifetime(args);
        }
    }

    public sealed class LinuxApp : Application
    {
        public override void Initialize()
        {
            Name = "IXMEVIA-Configurator485";
            // Светлая тема задаётся явно, чтобы окно не зависело от тёмной темы системы.
            RequestedThemeVariant = ThemeVariant.Light;
            Styles.Add(new FluentTheme());
        }

        public override void OnFrameworkInitializationCompleted()
        {
            // A main window is created here only for a classic desktop lifetime; under any other
            // lifetime none is assigned.
            var lifetime = ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
            if (lifetime != null) lifetime.MainWindow = new LinuxWindow();
            base.OnFrameworkInitializationCompleted();
        }
    }

    // Переводит системные ошибки порта в понятные пользователю сообщения.
    internal static class PortErrors
    {
        internal static IOException Explain(IOException error, string portName)
        {
            // Only the low 16 bits of HResult are compared, so a code is recognised whatever the
            // upper bits hold.
            int code = error.HResult & 0xFFFF;
            string text;
            // Any code not listed falls through to the generic adapter message.
            if (code == 121 || code == 1460)
                text = "Порт " + portName + " не ответил вовремя. Проверьте выбор " +
                    "USB–RS-485 адаптера и подключите его заново.";
            else if (code == 5 || code == 32)
                text = "Порт " + portName + " недоступен или занят. Закройте другие программы, " +
                    "использующие этот порт, и повторите подключение.";
            else
                text = "Не удалось связаться с адаптером через " + portName + ". " +
                    "Проверьте подключение адаптера и выбранный COM-порт.";
            // The original exception is kept as InnerException, so its HResult and stack trace
            // stay available.
            return new IOException(text, error);
        }
    }

    // Буферизует блоки, прочитанные из порта, и выдаёт их по одному байту.
    internal sealed class BufferedInput
    {
        private readonly Func<byte[], int> read;
        private readonly byte[] buffer = new byte[512];
        private int position, count;
        internal BufferedInput(Func<byte[], int> read) { this.read = read; }
        /// <summary>
        /// A new block is read only after every buffered byte has been returned. Position and count
        /// are reset first, so a read that throws leaves the buffer empty instead of replaying old
        /// bytes. A zero or negative count ends the stream, and a count larger than the 512-byte
        /// buffer is rejected.
        /// </summary>
        internal int ReadByte()
        {
            if (position == count) {
                position = count = 0;
                int n = read(buffer);
                if (n <= 0) throw new EndOfStreamException("Соединение закрыто");
                if (n > buffer.Length) throw new IOException("Некорректная длина блока адаптера");
                count = n;
            }
            return buffer[position++];
        }
        internal void Clear() { position = count = 0; }
    }

    public sealed class ComChannel : IChannel, IDisposable
    {
        private readonly SerialPort port;
        private readonly Stream nativeStream;
        private readonly BufferedInput input;
        public ComChannel(string name)
        {
            // 115200 baud, 8 data bits, no parity and one stop bit, with no flow control.
            port = new SerialPort(name, 115200, Parity.None, 8, StopBits.One);
            port.Handshake = Handshake.None;
            // Короткий таймаут чтения для обычных ответов и более длинный для записи.
            port.ReadTimeout = 100;
            port.WriteTimeout = 1500;
            // DTR and RTS are kept low.
            port.DtrEnable = false;
            port.RtsEnable = false;
            // The callback asks for at most one buffer's worth of bytes. It captures the port,
            // which is opened only below.
            input = new BufferedInput(buffer => port.Read(buffer, 0, buffer.Length));
            // Every failure path disposes the port before rethrowing, so a failed constructor
            // leaves no open handle. An access refusal gets the same busy-port wording that
            // PortErrors uses.
            try {
                port.Open();
                nativeStream = port.BaseStream;
            } catch (IOException error) {
                port.Dispose();
                throw PortErrors.Explain(error, name);
            } catch (UnauthorizedAccessException error) {
                port.Dispose();
                throw new IOException("Порт " + name + " недоступен или занят. " +
                    "Закройте другие программы, использующие этот порт, и повторите подключение.", error);
            } catch {
                port.Dispose();
                throw;
            }
        }
        public void Write(byte[] b) {
            try { port.Write(b, 0, b.Length); }
            catch (IOException error) { throw PortErrors.Explain(error, port.PortName); }
        }
        public int ReadByte()
        {
            // A timed-out read raises TimeoutException from SerialPort. That is not an
            // IOException, so it passes through without being rewritten.
            try { return input.ReadByte(); }
            catch (IOException error) { throw PortErrors.Explain(error, port.PortName); }
        }
        /// <summary>
        /// Clears both the bytes held in BufferedInput and the driver's input buffer, so no stale
        /// reply survives in either place.
        /// </summary>
        public void Discard() {
            input.Clear();
            try { port.DiscardInBuffer(); }
            catch (IOException error) { throw PortErrors.Explain(error, port.PortName); }
        }
        /// <summary>
        /// Stops the finalizer of the stream taken at open time from running. Dispose calls this
        /// before disposing the port.
        /// </summary>
        internal void PrepareClose()
        {
            if (nativeStream != null) GC.SuppressFinalize(nativeStream);
        }
        public void Dispose() { PrepareClose(); port.Dispose(); }
    }

    /// <summary>
    /// Data holds only the payload, without header or CRC.
    /// </summary>
    public sealed class Frame { public byte Command; public uint Transaction; public ushort Offset; public byte[] Data; }
    public static class Protocol
    {
        /// <summary>
        /// Chunk is the largest payload one frame may carry in either direction.
        /// </summary>
        public const int Chunk = 192;
        public const int RequestMax = 32 * 1024;
        public static ushort U16(byte[] b, int i) { return (ushort)(b[i] | (b[i+1] << 8)); }
        /// <summary>
        /// Both helpers read little-endian, so bytes 01 02 03 04 give U32 0x04030201.
        /// </summary>
        public static uint U32(byte[] b, int i) { return (uint)(U16(b, i) | (U16(b, i+2) << 16)); }
        /// <summary>
        /// Reflected CRC-16 with polynomial 0xA001 and start value 0xFFFF over the first n bytes.
        /// Pack stores the result low byte first.
        /// </summary>
        public static ushort Crc(byte[] b, int n)
        {
            const ushort p = 0xA001; ushort c = 0xFFFF;
            for (int i = 0; i < n; i++) { c ^= b[i]; for (int j = 0; j < 8; j++) c = (ushort)((c & 1) != 0 ? (c >> 1) ^ p : c >> 1); }
            return c;
        }
        public static void Put16(byte[] b, int p, int n) { b[p] = (byte)n; b[p+1] = (byte)(n >> 8); }
        /// <summary>
        /// The frame holds "MC", version 1, the command, the transaction as two little-endian
        /// halves at 4 and 6, the offset at 8 and the payload length at 10. The payload starts at
        /// 12 and is followed by the CRC of everything before it. An empty payload gives 14 bytes
        /// with the CRC over the first 12, and 192 bytes give 206.
        /// </summary>
        public static byte[] Pack(byte cmd, uint tx, ushort offset, byte[] data)
        {
            if (data.Length > Chunk) throw new ArgumentException("Слишком большой кадр");
            var f = new byte[14+data.Length]; f[0] = (byte)'M'; f[1] = (byte)'C'; f[2] = 1; f[3] = cmd;
            Put16(f, 4, (int)(tx & 0xFFFF)); Put16(f, 6, (int)(tx >> 16)); Put16(f, 8, offset); Put16(f, 10, data.Length);
            Array.Copy(data, 0, f, 12, data.Length); Put16(f, f.Length-2, Crc(f, f.Length-2)); return f;
        }
        public sealed class Parser
        {
            private readonly System.Collections.Generic.List<byte> buffer = new System.Collections.Generic.List<byte>();
            /// <summary>
            /// Returns at most one frame per call, and null while a frame is incomplete; unconsumed
            /// bytes stay buffered for later calls. On any header, version, length or CRC mismatch
            /// only the first byte is dropped and the search restarts at the next one. This lets a
            /// frame that began inside rejected bytes still be found.
            /// </summary>
            public Frame Feed(byte value)
            {
                buffer.Add(value);
                while (buffer.Count >= 2)
                {
                    if (buffer[0] != 'M' || buffer[1] != 'C') { buffer.RemoveAt(0); continue; }
                    // Twelve bytes are needed before the length field at 10–11 can be read.
                    if (buffer.Count < 12) return null;
                    int n = buffer[10] | (buffer[11] << 8);
                    if (buffer[2] != 1 || n > Chunk) { buffer.RemoveAt(0); continue; }
                    if (buffer.Count < 14 + n) return null;
                    var packet = buffer.GetRange(0, 14 + n).ToArray();
                    if (Protocol.Crc(packet, packet.Length - 2) != Protocol.U16(packet, packet.Length - 2)) { buffer.RemoveAt(0); continue; }
                    buffer.RemoveRange(0, packet.Length);
                    var data = new byte[n]; Array.Copy(packet, 12, data, 0, n);
                    return new Frame { Command = packet[3], Transaction = Protocol.U32(packet, 4), Offset = Protocol.U16(packet, 8), Data = data };
                }
                return null;
            }
        }
    }

    internal sealed class DeviceCommandException : IOException
    {
        public readonly int Code;
        public readonly byte Command;

        /// <summary>
        /// The static Explain builds the message before the base constructor runs, while Code and
        /// Command keep the raw values for callers.
        /// </summary>
        public DeviceCommandException(byte command, int code, byte[] request) : base(Explain(command, code, request))
        {
            Command = command; Code = code;
        }

        private static string Explain(byte command, int code, byte[] request)
        {
            string action = command == 8 ? "подготовка памяти"
                : command == 9 ? "запись прошивки"
                : command == 10 ? "проверка и сохранение образа"
                : command == 12 ? "сброс предыдущей передачи"
                : "команда " + command;
            // For command 9 only, the offset is read as a little-endian 32-bit value from the
            // first four request bytes.
            var extra = command == 9 && request != null && request.Length >= 4
                ? ", смещение " + Protocol.U32(request, 0) + " байт" : "";
            // Codes 7, 8 and 9 get the same text for any command, codes 5 and 6 depend on the
            // command, and every other code gets the generic refusal. For example, command 9 with
            // code 5 and a request starting with offset 384 yields the memory-write message naming
            // "запись прошивки, смещение 384 байт".
            if (code == 7) return "Подсистема обновления занята. Дождитесь завершения текущей передачи.";
            if (code == 8) return "Подсистема обновления модуля ещё не готова. Повторите попытку через несколько секунд.";
            if (code == 9) return "Модуль не смог стереть резервную память (код 9). Рабочая прошивка не заменена.";
            if (code == 5 && command == 8)
                return "Модуль не подтвердил подготовку памяти (код 5). Возможна занятость подсистемы или ошибка Flash. " +
                    "Обновление не началось.";
            if (code == 5 && command >= 9 && command <= 10)
                return "Ошибка записи или проверки памяти: " + action + extra + " (код 5). Обновление не завершено.";
            if (code == 6 && command == 10)
                return "Модуль не подтвердил целостность или совместимость записанной прошивки (код 6). " +
                    "Обновление не завершено.";
            return "Модуль отклонил операцию «" + action + "»" + extra + " (код " + code + ").";
        }
    }
}
