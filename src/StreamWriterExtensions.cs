/*
 * Extension methods that write numbers, strings and other streams to a Stream, plus stream
 * copying, byte-order swapping and null-terminated string reading. The string writers that take a
 * length produce fixed-width fields padded with zero bytes. The copy methods move data in
 * 4096-byte blocks, and where an offset and length are given they size each read so it never
 * passes offset plus length.
 */
using System;
using System.IO;
using System.Text;

namespace AYPlayer
{
    public static class StreamWriterExtensions
    {
        public static void Write(this Stream stream, byte value)
        {
            stream.WriteByte(value);
        }

        public static void Write(this Stream stream, short value)
        {
            // BitConverter gives the machine's byte order, so these values are little-endian only
            // on little-endian machines.
            stream.Write(BitConverter.GetBytes(value), 0, 2);
        }

        public static void Write(this Stream stream, ushort value)
        {
            stream.Write(BitConverter.GetBytes(value), 0, 2);
        }

        public static void Write(this Stream stream, int value)
        {
            stream.Write(BitConverter.GetBytes(value), 0, 4);
        }

        public static void Write(this Stream stream, uint value)
        {
            stream.Write(BitConverter.GetBytes(value), 0, 4);
        }

        public static void Write(this Stream stream, byte[] values)
        {
            stream.Write(values, 0, values.Length);
        }

        public static void Write(this Stream stream, string value)
        {
            for (var i = 0; i < value.Length; i++)
            {
                // Each char keeps only its low 8 bits, so U+0141 is written as 0x41.
                stream.WriteByte((byte)value[i]);
            }
        }

        public static void Write(this Stream stream, string value, int length)
        {
            // Writes a field of exactly length bytes: shorter strings are padded with 0 and longer
            // ones cut, so AB with length 4 gives the two chars and two zeros.
            for (var i = 0; i < length; i++)
            {
                if (i < value.Length)
                {
                    stream.WriteByte((byte)value[i]);
                }
                else
                {
                    stream.WriteByte(0);
                }
            }
        }

        public static void Write(this Stream stream, string value, int strLength, int length)
        {
            // At most strLength chars go into a field of length bytes, so ABCDE with strLength 3
            // and length 5 gives three chars and two zeros. When strLength is not below length, no
            // 0 byte is guaranteed.
            for (var i = 0; i < length; i++)
            {
                if (i < value.Length && i < strLength)
                {
                    stream.WriteByte((byte)value[i]);
                }
                else
                {
                    stream.WriteByte(0);
                }
            }
        }

        public static void Write(this Stream stream, string value, int strLength, int length, Encoding encoding)
        {
            byte[] fullMessage = encoding.GetBytes(value);
            int trimOffset = 0;

            // Chars are dropped from the end and the rest re-encoded until it fits in strLength
            // bytes, so a multi-byte char is never split. In UTF-8, a followed by é takes 3 bytes,
            // so with strLength 2 only the a remains.
            while (fullMessage.Length > strLength)
            {
                trimOffset++;
                fullMessage = encoding.GetBytes(value.Substring(0, value.Length - trimOffset));
            }
            for (var i = 0; i < length; i++)
            {
                if (i < fullMessage.Length && i < strLength)
                {
                    stream.WriteByte(fullMessage[i]);
                }
                else
                {
                    stream.WriteByte(0);
                }
            }
        }

        /// <summary>
        /// write the contents of the second stream into the first stream
        /// </summary>
        /// <param name="output"></param>
        /// <param name="input"></param>
        public static void Write(this Stream output, Stream input)
        {
            byte[] buffer = new byte[4096];
            // input is rewound first and left at its end; a Read that returns 0 ends the copy.
            input.Position = 0;
            int read = 0;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, read);
            }
        }

        /// <summary>
        /// write the contents of the second stream into the first stream
        /// </summary>
        /// <param name="output"></param>
        /// <param name="input"></param>
        public static void Write(this Stream output, MemoryStream input)
        {
            // WriteTo copies the whole buffer whatever the Position, and input is left at position
            // 0.
            input.Position = 0;
            input.WriteTo(output);
        }

        /// <summary>
        /// Copies a portion of an input stream to an output stream.
        /// </summary>
        /// <param name="output"></param>
        /// <param name="input"></param>
        /// <param name="offset"></param>
        /// <param name="length"></param>
        public static void Write(this Stream output, Stream input, long offset, long length)
        {
            byte[] buffer = new byte[4096];
            input.Position = offset;
            int read = 0;
            // Each read asks for the smaller of a block and what is left up to offset plus length.
            // For offset 100 and length 5000 that is 4096 bytes, then 904, then 0, which ends the
            // loop; a shorter input ends it earlier.
            while ((read = input.Read(buffer, 0, 
                (input.Position + buffer.Length > offset + length)
                ? (int)(offset + length - input.Position) : buffer.Length)) > 0)
            {
                output.Write(buffer, 0, read);
            }
        }

        /// <summary>
        /// Duplicates a stream.
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static MemoryStream Copy(this Stream input)
        {
            // The copy is left positioned at its end, so a caller must rewind it before reading.
            var output = new MemoryStream((int)input.Length);
            byte[] buffer = new byte[4096];
            input.Position = 0;
            int read = 0;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, read);
            }
            return output;
        }

        public static MemoryStream Copy(this Stream input, long offset, int length)
        {
            // Uses the same bounded reads as the offset Write above; the result is left at its
            // end.
            var output = new MemoryStream(length);
            byte[] buffer = new byte[4096];
            input.Position = offset;
            int read = 0;
            while ((read = input.Read(buffer, 0,
                (input.Position + buffer.Length > offset + length)
                ? (int)(offset + length - input.Position) : buffer.Length)) > 0)
            {
                output.Write(buffer, 0, read);
            }
            return output;
        }

        public static MemoryStream Copy(this Stream input, long offset, uint length)
        {
            var output = new MemoryStream((int)length);
            byte[] buffer = new byte[4096];
            input.Position = offset;
            int read = 0;
            while ((read = input.Read(buffer, 0,
                (input.Position + buffer.Length > offset + length)
                ? (int)(offset + length - input.Position) : buffer.Length)) > 0)
            {
                output.Write(buffer, 0, read);
            }
            return output;
        }

        /// <summary>
        /// Reverses the four bytes, so 0x11223344 becomes 0x44332211; the 16-bit overload swaps two
        /// bytes.
        /// </summary>
        public static uint SwapByteOrder(UInt32 valueToSwap)
        {
            UInt32 original = valueToSwap;
            UInt32 reversed = ((0x000000FF & (original >> 24)) |
                               (0x0000FF00 & (original >> 8)) |
                               (0x00FF0000 & (original << 8)) |
                               (0xFF000000 & (original << 24)));
            return reversed;
        }

        public static ushort SwapByteOrder(UInt16 valueToSwap)
        {
            ushort original = valueToSwap;
            int reversed = ((0x00FF & (original >> 8)) |
                           (0xFF00 & (original << 8)));
            return (ushort)reversed;
        }

        /// <summary>
        /// Each byte is decoded on its own; the terminating 0 is consumed and left out of the
        /// result.
        /// </summary>
        public static string ReadNullTerminationString(BinaryReader reader, Encoding encoding)
        {
            byte[] PadByte = new byte[1];
            StringBuilder str = new StringBuilder();

            while (reader.BaseStream.Position < reader.BaseStream.Length
                    && (PadByte[0] = reader.ReadByte()) > 0)
            {
                str.Append(encoding.GetString(PadByte));
            }

            return str.ToString();
        }

        public static string ReadNullTerminationString(MemoryStream reader, Encoding encoding)
        {
            byte[] PadByte = new byte[1];
            StringBuilder str = new StringBuilder();

            // The Position check comes first, so the end of the stream is never read.
            while (reader.Position < reader.Length
                    && (PadByte[0] = (byte)reader.ReadByte()) > 0)
            {
                str.Append(encoding.GetString(PadByte));
            }

            return str.ToString();
        }
    }
}
