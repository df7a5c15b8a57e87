/*
 * Builds and parses service frames. A frame is the ASCII bytes M and C, version 1, a command byte,
 * a 32-bit transaction id, a 16-bit offset and a 16-bit length, all little-endian. Up to 192 data
 * bytes follow, then a CRC-16 over everything before it. Pack produces one frame, and Parser
 * reassembles frames from a byte stream fed one byte at a time.
 */
using System;
using System.Collections.Generic;

namespace MbgwConfigurator {
    public sealed class Frame { public byte Command; public uint Transaction; public ushort Offset; public byte[] Data; }
    public static class Protocol {
        public const int Chunk = 192;
        public const int RequestMax = 32768;

        public static ushort U16(byte[] b, int i) { return (ushort)(b[i] | (b[i + 1] << 8)); }
        public static uint U32(byte[] b, int i) { return (uint)(U16(b, i) | (U16(b, i + 2) << 16)); }
        public static ushort Crc(byte[] b, int n) {
            uint c = 0xFFFF;
            // Reflected CRC-16 with polynomial 0xA001, start value 0xFFFF and no final XOR; it is
            // stored low byte first.
            for (int i = 0; i < n; i++) { c ^= b[i]; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? (c >> 1) ^ 0xA001u : c >> 1; }
            return (ushort)c;
        }
        public static void Put16(byte[] b, int p, int n) { b[p] = (byte)n; b[p + 1] = (byte)(n >> 8); }
        public static byte[] Pack(byte cmd, uint tx, ushort offset, byte[] data) {
            if (data.Length > Chunk) throw new ArgumentException("Слишком большой кадр");
            // A frame is 14 bytes plus data: 12 header bytes and 2 CRC bytes. An empty request is
            // therefore 14 bytes, with the CRC computed over the first 12.
            var f = new byte[14 + data.Length]; f[0] = (byte)'M'; f[1] = (byte)'C'; f[2] = 1; f[3] = cmd;
            Put16(f, 4, (int)(tx & 0xFFFF)); Put16(f, 6, (int)(tx >> 16)); Put16(f, 8, offset); Put16(f, 10, data.Length);
            Array.Copy(data, 0, f, 12, data.Length); Put16(f, f.Length - 2, Crc(f, f.Length - 2)); return f;
        }
        public sealed class Parser {
            readonly List<byte> buffer = new List<byte>();
            public Frame Feed(byte value) {
                buffer.Add(value);
                while (buffer.Count >= 2) {
                    // Resynchronises by dropping one byte whenever the magic, version, length
                    // limit or CRC check fails, so a valid frame starting later in the buffer is
                    // still found.
                    if (buffer[0] != 'M' || buffer[1] != 'C') { buffer.RemoveAt(0); continue; }
                    if (buffer.Count < 12) return null;
                    var len = buffer[10] | (buffer[11] << 8);
                    if (buffer[2] != 1 || len > Chunk) { buffer.RemoveAt(0); continue; }
                    if (buffer.Count < 14 + len) return null;
                    var f = buffer.GetRange(0, 14 + len).ToArray();
                    if (Protocol.Crc(f, f.Length - 2) != Protocol.U16(f, f.Length - 2)) { buffer.RemoveAt(0); continue; }
                    buffer.RemoveRange(0, f.Length);
                    var data = new byte[len]; Array.Copy(f, 12, data, 0, len);
                    return new Frame { Command = f[3], Transaction = Protocol.U32(f, 4), Offset = Protocol.U16(f, 8), Data = data };
                }
                return null;
            }
        }
    }
}
