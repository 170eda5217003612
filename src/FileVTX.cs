/*
 * Reads and writes VTX files, whose header holds chip type, stereo setting, loop frame, a freq
 * value, frame rate, an optional year and null-terminated texts, followed by LZH-packed register
 * data. The unpacked data stores each of 14 registers for all frames in turn. read unpacks it and
 * ReadAllFrames reorders it into 16-byte frames like the other formats; write rebuilds the
 * register-by-register layout before packing.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;

namespace AYPlayer
{
    class FileVTX
    {
        /// <summary>
        /// Returns false with error_string set on an unknown chip type, an oversized length, a
        /// failed unpack or an IOException.
        /// </summary>
        public bool read(ref BinaryReader br, ref byte[] output, ref MusicInfo minfo)
        {
            minfo.clear();
            try
            {
                int file_len = (int)br.BaseStream.Length;

                // read header
                minfo.chiptype = br.ReadUInt16();
                if (minfo.chiptype != 22849 && minfo.chiptype != 19801 &&
                    minfo.chiptype != 31073 && minfo.chiptype != 28025)
                {
                    minfo.error_string = "Wrong VTX file!";
                    br.Close();
                    return false;
                }

                minfo.stereo = br.ReadByte();
                minfo.stereo &= 7;
                minfo.loopFrame = br.ReadUInt16();
                minfo.freq = br.ReadUInt32();
                minfo.frate = br.ReadByte();

                // Only the two chip types that write emits carry a year here and, further on,
                // three extra texts.
                if (minfo.chiptype == 31073 || minfo.chiptype == 28025)
                    minfo.year = br.ReadUInt16();

                uint music_len = br.ReadUInt32();
                // The limit of int.MaxValue/16, which is 134217727, keeps the int casts of
                // music_len and the 16-bytes-per-frame buffer in ReadAllFrames within int range.
                if (music_len > int.MaxValue / 16)
                {
                    minfo.error_string = "Wrong VTX file!";
                    br.Close();
                    return false;
                }

                ASCIIEncoding asciiEncoding = new ASCIIEncoding();
                minfo.Title = ReadNullTerminationString(br, asciiEncoding);
                minfo.Artist = ReadNullTerminationString(br, asciiEncoding);

                if (minfo.chiptype == 31073 || minfo.chiptype == 28025)
                {
                    minfo.Prog = ReadNullTerminationString(br, asciiEncoding);
                    minfo.Editor = ReadNullTerminationString(br, asciiEncoding);
                    minfo.Comments = ReadNullTerminationString(br, asciiEncoding);
                }

                int packed_len = (int)(file_len - br.BaseStream.Position);
                byte[] packed = br.ReadBytes(packed_len);
                br.Close();
                // The unpacked size is 14 bytes per frame; any remainder is left out of the frame
                // array, so 30 bytes give 2 frames.
                minfo.frameCount = (int)(music_len / 14);

                if (output != null)
                    output = null;

                // read and unpack frames
                output = new byte[music_len];
                LZH lzh = new LZH();
                if (!lzh.LzUnpack(ref packed, 0, packed_len, ref output, (int)music_len))
                {
                    minfo.error_string = "Sorry, but song data unpacked incorrectly!";
                    return false;
                }

                MemoryStream unpacked = new MemoryStream(output);

                output = ReadAllFrames(unpacked, minfo.frameCount, 14);

                unpacked.Close();
            }
            catch (IOException)
            {
                minfo.error_string = "I/O Error!";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes a VTX file with a year and five texts; the registers are stored register by
        /// register, the reverse of ReadAllFrames, and LZH-packed.
        /// </summary>
        public bool write(ref BinaryWriter bw, ref byte[] output, ref MusicInfo minfo)
        {
            try
            {
                // "ym" for YM chips, else "ay"
                bw.Write((ushort)(minfo.chiptype == 19801 || minfo.chiptype == 28025 ? 28025 : 31073));
                bw.Write(minfo.stereo);
                bw.Write((ushort)minfo.loopFrame);
                bw.Write(minfo.freq);
                bw.Write((byte)minfo.frate);
                bw.Write(minfo.year);
                // The length field is the unpacked size at 14 bytes per frame, which read divides
                // back into frameCount.
                bw.Write((uint)(minfo.frameCount * 14));
                // Each of the five texts ends with a 0 byte, the terminator that
                // ReadNullTerminationString stops at.
                foreach (string text in new string[] { minfo.Title, minfo.Artist, minfo.Prog, minfo.Editor, minfo.Comments })
                {
                    bw.Write(text.ToCharArray());
                    bw.Write((byte)0);
                }

                byte[] data = new byte[minfo.frameCount * 14];
                // Plane r holds register r of every frame, at index r*frameCount + f. Registers 14
                // and 15 are not stored.
                for (int r = 0; r < 14; r++)
                    for (int f = 0; f < minfo.frameCount; f++)
                        data[r * minfo.frameCount + f] = output[f * 16 + r];
                bw.Write(new LZH().LzPack(data));
            }
            catch (IOException)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Turns register planes into frames: byte j of plane i, at index j + frameCount*i, becomes
        /// register i of frame j. With 3 frames, data[4] is register 1 of frame 1 and lands at
        /// res[17]. Registers 14 and 15 stay 0 in every frame. The read asks for 16 bytes per
        /// frame, and bytes past the stream's end remain 0 in data.
        /// </summary>
        byte[] ReadAllFrames(MemoryStream reader, int frameCount, int framesize)
        {
            int buffsize = 16;
            int totalLength = buffsize * frameCount;
            byte[] res = new byte[totalLength];

            // read whole array
            byte[] data = reader.ReadBytes(reader.Position, totalLength);

            // sort array by correct order
            for (int i = 0; i < framesize; i++)
            {
                int rOffset = frameCount * i;
                for (int j = 0; j < frameCount; j++)
                {
                    res[buffsize * j + i] = data[j + rOffset];
                }
            }
            return res;
        }

        /// <summary>
        /// Reverses the four bytes, so 0x11223344 becomes 0x44332211.
        /// </summary>
        static uint SwapByteOrder(UInt32 valueToSwap)
        {
            UInt32 original = valueToSwap;
            UInt32 reversed = ((0x000000FF & (original >> 24)) |
                               (0x0000FF00 & (original >> 8)) |
                               (0x00FF0000 & (original << 8)) |
                               (0xFF000000 & (original << 24)));
            return reversed;
        }

        static ushort SwapByteOrder(UInt16 valueToSwap)
        {
            ushort original = valueToSwap;
            int reversed = ((0x00FF & (original >> 8)) |
                           (0xFF00 & (original << 8)));
            return (ushort)reversed;
        }

        /// <summary>
        /// Reads up to a 0 byte or the end of the stream; the 0 is consumed and not kept.
        /// </summary>
        static string ReadNullTerminationString(BinaryReader reader, Encoding encoding)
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

        static string ReadNullTerminationString(MemoryStream reader, Encoding encoding)
        {
            byte[] PadByte = new byte[1];
            StringBuilder str = new StringBuilder();

            while (reader.Position < reader.Length
                    && (PadByte[0] = (byte)reader.ReadByte()) > 0)
            {
                str.Append(encoding.GetString(PadByte));
            }

            return str.ToString();
        }
    }
}
