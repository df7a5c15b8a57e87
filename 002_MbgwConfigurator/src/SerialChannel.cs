/*
 * Wraps a SerialPort opened at 115200 baud, 8 data bits, no parity and one stop bit as the
 * transport's byte channel. Single bytes are served from a 512-byte buffer that one Read call
 * refills. Every IOException leaving the channel goes through PortErrors.Explain, so the message
 * names the port.
 */
using System;
using System.IO;
using System.IO.Ports;

namespace MbgwConfigurator {
    internal sealed class BufferedInput {
        readonly byte[] buffer = new byte[512]; readonly Func<byte[], int> read; int position, count;
        internal BufferedInput(Func<byte[], int> read) { this.read = read; }
        /// <summary>
        /// A drained buffer is refilled with whatever one read returns. A result of zero or less
        /// ends the stream, and because EndOfStreamException is an IOException, ComChannel rewraps
        /// it too.
        /// </summary>
        internal int ReadByte() { if (position == count) { position = count = 0; var n = read(buffer); if (n <= 0) throw new EndOfStreamException("Соединение закрыто"); if (n > buffer.Length) throw new IOException("Некорректная длина блока адаптера"); count = n; } return buffer[position++]; }
        internal void Clear() { position = count = 0; }
    }
    public sealed class ComChannel : IChannel {
        readonly SerialPort port; readonly Stream nativeStream; readonly BufferedInput input;
        public ComChannel(string name) {
            // With a 100 ms ReadTimeout, an idle read throws TimeoutException. ComChannel lets
            // that pass, so the caller keeps polling against its own deadline.
            port = new SerialPort(name, 115200, Parity.None, 8, StopBits.One) { Handshake = Handshake.None, ReadTimeout = 100, WriteTimeout = 1500, DtrEnable = false, RtsEnable = false };
            input = new BufferedInput(buffer => port.Read(buffer, 0, buffer.Length));
            try { port.Open(); nativeStream = port.BaseStream; }
            catch (IOException error) { port.Dispose(); throw PortErrors.Explain(error, name); }
            catch (UnauthorizedAccessException error) { port.Dispose(); throw new IOException("Порт " + name + " недоступен или занят. Закройте другие программы, использующие этот порт, и повторите подключение.", error); }
            catch { port.Dispose(); throw; }
        }
        public void Write(byte[] b) { try { port.Write(b, 0, b.Length); } catch (IOException error) { throw PortErrors.Explain(error, port.PortName); } }
        public int ReadByte() { try { return input.ReadByte(); } catch (IOException error) { throw PortErrors.Explain(error, port.PortName); } }
        /// <summary>
        /// Empties both the local buffer and the driver's input queue, so no byte left from an
        /// earlier exchange reaches a new parser.
        /// </summary>
        public void Discard() { input.Clear(); try { port.DiscardInBuffer(); } catch (IOException error) { throw PortErrors.Explain(error, port.PortName); } }
        internal void PrepareClose() { if (nativeStream != null) GC.SuppressFinalize(nativeStream); }
        public void Dispose() { PrepareClose(); port.Dispose(); }
    }
}
