// Stand-in of the GalnoZo tray-recognition server (which cannot be had here) for the GalnoZo iikoFront plug-in.
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace GalnoZoApi
{
    /// <summary>Builds a small valid RGB PNG in code: the "camera" of the stand-in server.</summary>
    internal static class TinyPng
    {
        /// <summary>
        /// Builds an 8-bit RGB PNG whose red channel rises with x, green rises with y, and blue is
        /// the low byte of the seed. Rows get filter byte zero and are zlib-compressed into one
        /// IDAT chunk. Each chunk's CRC covers its type and data, using a table built once for the
        /// reflected 0xEDB88320 polynomial.
        /// </summary>
        private static readonly uint[] CrcTable = MakeCrcTable();

        /// <summary>A width x height gradient picture whose colours depend on the seed.</summary>
        public static byte[] Make(int width, int height, int seed)
        {
            var raw = new byte[height * (1 + width * 3)];
            var pos = 0;
            for (var y = 0; y < height; y++)
            {
                raw[pos++] = 0; // filter type: none
                for (var x = 0; x < width; x++)
                {
                    raw[pos++] = (byte)(x * 255 / Math.Max(1, width - 1));
                    raw[pos++] = (byte)(y * 255 / Math.Max(1, height - 1));
                    raw[pos++] = (byte)seed;
                }
            }

            byte[] compressed;
            using (var ms = new MemoryStream())
            {
                using (var z = new ZLibStream(ms, CompressionLevel.Optimal, true))
                {
                    z.Write(raw, 0, raw.Length);
                }
                compressed = ms.ToArray();
            }

            var header = new byte[13];
            WriteUInt32(header, 0, (uint)width);
            WriteUInt32(header, 4, (uint)height);
            header[8] = 8;  // bit depth
            header[9] = 2;  // colour type: RGB
            header[10] = 0; // compression
            header[11] = 0; // filter
            header[12] = 0; // no interlace

            using (var png = new MemoryStream())
            {
                png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
                WriteChunk(png, "IHDR", header);
                WriteChunk(png, "IDAT", compressed);
                WriteChunk(png, "IEND", new byte[0]);
                return png.ToArray();
            }
        }

        private static void WriteChunk(Stream stream, string type, byte[] data)
        {
            var typeBytes = Encoding.ASCII.GetBytes(type);
            var buffer = new byte[4];
            WriteUInt32(buffer, 0, (uint)data.Length);
            stream.Write(buffer, 0, 4);
            stream.Write(typeBytes, 0, 4);
            stream.Write(data, 0, data.Length);

            var crc = 0xFFFFFFFFu;
            crc = UpdateCrc(crc, typeBytes);
            crc = UpdateCrc(crc, data);
            WriteUInt32(buffer, 0, crc ^ 0xFFFFFFFFu);
            stream.Write(buffer, 0, 4);
        }

        private static uint UpdateCrc(uint crc, byte[] data)
        {
            foreach (var b in data)
            {
                crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            }
            return crc;
        }

        private static uint[] MakeCrcTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                var c = n;
                for (var k = 0; k < 8; k++)
                {
                    c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                }
                table[n] = c;
            }
            return table;
        }

        private static void WriteUInt32(byte[] buffer, int offset, uint value)
        {
            buffer[offset] = (byte)(value >> 24);
            buffer[offset + 1] = (byte)(value >> 16);
            buffer[offset + 2] = (byte)(value >> 8);
            buffer[offset + 3] = (byte)value;
        }
    }
}
