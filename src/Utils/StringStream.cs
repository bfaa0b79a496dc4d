using System;
using System.IO;
using System.Text;

namespace FenvaTia.NET.Utils
{
    /// <summary>
    /// This class provides methods to read in a string from a stream in Unicode format
    /// In the first two bytes, the length of the string is stored
    /// Since this length field is two bytes, the maximum length of the string is 65535 bytes
    /// </summary>
    public class StringStream
    {
        /// <summary>
        /// Wire format: a 2-byte big-endian byte count followed by UTF-16 little-endian text. For
        /// example, "ab" is 00 04 61 00 62 00.
        /// </summary>
        private Stream ioStream;
        private UnicodeEncoding streamEncoding;

        public StringStream(Stream ioStream)
        {
            this.ioStream = ioStream;
            streamEncoding = new UnicodeEncoding();
        }

        public string ReadString()
        {
            // ReadByte returns -1 at end of stream. An end at the first byte makes len negative,
            // which is caught below.
            int len = ioStream.ReadByte() * 256;
            len += ioStream.ReadByte();
            if (len < 0) throw new EndOfStreamException();
            var inBuffer = new byte[len];
            ioStream.ReadExactly(inBuffer, 0, len);
            return streamEncoding.GetString(inBuffer);
        }

        public int WriteString(string outString)
        {
            byte[] outBuffer = streamEncoding.GetBytes(outString);
            int len = outBuffer.Length;
            // Text longer than 65535 bytes is cut to that length.
            if (len > UInt16.MaxValue)
            {
                len = UInt16.MaxValue;
            }
            ioStream.WriteByte((byte)(len / 256));
            ioStream.WriteByte((byte)(len & 255));
            ioStream.Write(outBuffer, 0, len);
            ioStream.Flush();

            // Includes the 2 length bytes, so "ab" returns 6.
            return len + 2;
        }
    }
}
