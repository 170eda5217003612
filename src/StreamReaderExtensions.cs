/*
 * Extension methods that read values from a Stream at an absolute offset. Each one sets Position
 * first, so it moves the stream for anything else sharing it, such as a BinaryReader.
 */
using System;
using System.IO;
using System.Text;

namespace AYPlayer
{
    public static class StreamReaderExtensions
    {
        public static byte ReadByte(this Stream stream, long offset)
        {
            stream.Position = offset;
            // At the end of the stream ReadByte returns -1, which the cast turns into 255.
            return (byte)stream.ReadByte();
        }

        public static byte[] ReadBytes(this Stream stream, long offset, int length)
        {
            var data = new byte[length];
            stream.Position = offset;
            // Bytes past the end of the stream stay 0 in the returned array. FileVTX.ReadAllFrames
            // meets this case, since it asks for 16 bytes per frame.
            stream.Read(data, 0, length);
            return data;
        }

        public static byte[] ReadBytes(this Stream stream, long offset, uint length)
        {
            return ReadBytes(stream, offset, (int)length);
        }

        public static short ReadShort(this Stream stream, long offset)
        {
            var bytes = new byte[2];
            stream.Position = offset;
            stream.Read(bytes, 0, 2);
            // BitConverter decodes in the machine's byte order, not in a fixed one.
            return BitConverter.ToInt16(bytes, 0);
        }

        public static ushort ReadUShort(this Stream stream, long offset)
        {
            var bytes = new byte[2];
            stream.Position = offset;
            stream.Read(bytes, 0, 2);
            return BitConverter.ToUInt16(bytes, 0);
        }

        public static int ReadInt(this Stream stream, long offset)
        {
            var bytes = new byte[4];
            stream.Position = offset;
            stream.Read(bytes, 0, 4);
            return BitConverter.ToInt32(bytes, 0);
        }

        public static uint ReadUInt(this Stream stream, long offset)
        {
            var bytes = new byte[4];
            stream.Position = offset;
            stream.Read(bytes, 0, 4);
            return BitConverter.ToUInt32(bytes, 0);
        }

        public static string ReadString(this Stream stream, long offset, int maxLength, bool nullTerminator)
        {
            var text = string.Empty;
            stream.Position = offset;
            for (var i = 0; i < maxLength; i++)
            {
                // Each byte becomes one char of the same value. With nullTerminator false a 0 is
                // kept in the text and reading runs for all maxLength bytes.
                var c = (char)stream.ReadByte();
                if (c == '\0')
                {
                    if (nullTerminator)
                    {
                        break;
                    }
                }
                text += c;
            }
            return text;
        }

        public static string ReadString(this Stream stream, long offset, int maxLength)
        {
            return ReadString(stream, offset, maxLength, true);
        }

        public static string ReadString(this Stream stream, long offset, int maxLength, Encoding encoding, bool nullTerminator)
        {
            stream.Position = offset;
            var bytes = new byte[maxLength];
            stream.Read(bytes, 0, maxLength);
            // All maxLength bytes are decoded and only trailing NULs are trimmed, so a NUL inside
            // the text stays and only those after the last other character are removed.
            var result = encoding.GetString(bytes);
            if (nullTerminator)
            {
                result = result.TrimEnd('\0');
            }
            return result;
        }

        public static string ReadString(this Stream stream, long offset, int maxLength, Encoding encoding)
        {
            return ReadString(stream, offset, maxLength, encoding, true);
        }

        /// <summary>
        /// gets all bytes of a certain stream (reset it's position and copies all bytes)
        /// </summary>
        /// <param name="stream"></param>
        /// <returns></returns>
        public static byte[] ToByteArray(this Stream stream)
        {
            // Position ends after the last byte read.
            var bytes = new byte[stream.Length];
            stream.Position = 0;
            stream.Read(bytes, 0, bytes.Length);
            return bytes;
        }
    }
}
