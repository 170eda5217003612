/*
 * Converts RSF files to and from 16-byte frames with the same layout as FilePSG, where a register
 * 13 of 255 means no write. read checks the signature and takes the frame rate, frame count, loop
 * frame and three null-terminated texts from the header. It then decodes records in which a
 * two-byte mask names the registers whose values follow, each mask record making one frame, while
 * three command bytes repeat the current state a given number of times. write compares each frame
 * with the last state written and emits a mask with the changed values, folding runs of unchanged
 * frames into those repeat commands. Only registers 0 to 13 are stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;

namespace AYPlayer
{
    class FileRSF
    {
        /// <summary>
        /// Returns false with error_string set on a wrong signature or an IOException, including an
        /// EndOfStreamException from a header cut short. The header's frame count is only an upper
        /// bound: after decoding it is lowered to the number of frames actually produced, but never
        /// raised.
        /// </summary>
        public bool read(ref BinaryReader br, ref byte[] output, ref MusicInfo minfo)
        {
            minfo.clear();
            try
            {
                if ((br.ReadByte() != 0x52) ||
                    (br.ReadByte() != 0x53) ||
                    (br.ReadByte() != 0x46))
                {
                    minfo.error_string = "Wrong RSF File format!";
                    br.Close();
                    return false;
                }

                // skip Version
                br.ReadByte();

                minfo.frate = br.ReadByte();

                minfo.frameCount = (int)br.ReadUInt32();
                minfo.loopFrame = (int)br.ReadUInt32();
                int endFrame = 0;

                ASCIIEncoding asciiEncoding = new ASCIIEncoding();
                minfo.Title = ReadNullTerminationString(br, asciiEncoding);
                minfo.Artist = ReadNullTerminationString(br, asciiEncoding);
                minfo.Comments = ReadNullTerminationString(br, asciiEncoding);

                int file_len = (int)br.BaseStream.Length;

                if (output != null)
                    output = null;
                bool env_changed = false;
                // curFrame starts all zero, and this decoder never writes registers 14 and 15, so
                // they stay 0 in every frame.
                byte[] curFrame = new byte[16];
                List<byte> music = new List<byte>();
                while (br.BaseStream.Position < file_len)
                {
                    byte data = 0xC8;
                    byte value = 0x00;
                    do
                    {
                        data = br.ReadByte();
                        // 0xFF repeats the current state once, 0xFD n repeats it 2*n times and
                        // 0xFE n repeats it 16*n times, each copy with register 13 at 255. For
                        // example 0xFE 3 gives 48 frames.
                        if (data >= 0xfd)
                        {
                            int rep = 1;
                            if (data == 0xfd)
                                rep = 2;
                            if (data == 0xfe)
                                rep = 16;
                            value = 1;
                            if (data != 0xff && br.BaseStream.Position < file_len)
                                value = br.ReadByte();

                            for (int c = 0; c < (value * rep); c++)
                            {
                                for (int reg = 0; reg < 16; reg++)
                                {
                                    if (reg == 13)
                                        music.Add(255);
                                    else
                                        music.Add(curFrame[reg]);
                                }
                                endFrame++;
                            }
                        }
                        else
                        {
                            // A mask is two bytes with the high byte first. A lone first byte at
                            // the end of the data ends decoding without adding a frame.
                            if (br.BaseStream.Position >= file_len)
                                break;
                            ushort lowByte = br.ReadByte();
                            // Bits 0 to 13 select registers in rising order, one value byte each,
                            // and bits 14 and 15 are ignored. Mask bytes 0x20 0x01 give 0x2001: a
                            // value for register 0, then one for register 13, which also sets
                            // env_changed.
                            ushort mask = (ushort)(lowByte + data * 0x100);
                            for (byte i = 0; i < (16 - 2); i++)
                            {
                                if ((mask & (1 << i)) != 0)
                                {
                                    if (br.BaseStream.Position < file_len)
                                        value = br.ReadByte();

                                    if (i == 13)
                                        env_changed = true;
                                    curFrame[i] = value;
                                }
                            }

                            // Every mask record makes one frame, even with no bits set. Register
                            // 13 goes out only if it was written since the last mask frame.
                            for (byte i = 0; i < 16; i++)
                            {
                                if (i == 13)
                                {
                                    if (env_changed)
                                    {
                                        music.Add(curFrame[i]);
                                        env_changed = false;
                                    }
                                    else
                                        music.Add(255);
                                }
                                else
                                    music.Add(curFrame[i]);
                            }
                            endFrame++;
                        }
                    } while (br.BaseStream.Position < file_len);
                    if (br.BaseStream.Position >= file_len)
                        break;
                }
                output = music.ToArray();
                br.Close();
                if (endFrame < minfo.frameCount)
                    minfo.frameCount = endFrame;
            }
            catch (IOException)
            {
                minfo.error_string = "I/O Error!";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Needs output to hold minfo.frameCount frames of 16 bytes and at least one frame; an
        /// IOException gives false. Each text is followed by a 0 byte, which is where read's
        /// ReadNullTerminationString stops.
        /// </summary>
        public bool write(ref BinaryWriter bw, ref byte[] output, ref MusicInfo minfo)
        {
            try
            {
                bw.Write((byte)('R'));
                bw.Write((byte)('S'));
                bw.Write((byte)('F'));
                bw.Write((byte)1);
                bw.Write((byte)minfo.frate);
                bw.Write((UInt32)minfo.frameCount);
                bw.Write((UInt32)minfo.loopFrame);

                bw.Write(minfo.Title.ToCharArray());
                bw.Write((byte)0);

                bw.Write(minfo.Artist.ToCharArray());
                bw.Write((byte)0);

                // Comments that match a fixed text, ignoring case, are written empty. minfo is
                // passed by ref, so the caller's Comments field is cleared as well.
                Match m = Regex.Match(minfo.Comments, @"Bulba's AY-3-8910/12 Emulator", RegexOptions.IgnoreCase);
                if (m.Success)
                    minfo.Comments = "";

                bw.Write(minfo.Comments.ToCharArray());
                bw.Write((byte)0);
                // The first frame's mask bytes 63, 255 make 0x3FFF, all 14 register bits, so every
                // register gets a value; a register 13 of 255 is stored as 0.
                byte[] psgframe = new byte[14];

                //first frame
                bw.Write((byte)(63));
                bw.Write((byte)255);
                for (byte j = 0; j < 14; j++)
                {
                    if (j == 13 && output[j] == 255)
                        psgframe[j] = 0;
                    else
                        psgframe[j] = output[j];
                    bw.BaseStream.WriteByte(psgframe[j]);
                }

                // sc counts unchanged frames not yet written. A flush uses 0xFE for whole groups
                // of 16, 0xFD for pairs of what is left, and a single 0xFF for an odd last frame,
                // so 37 becomes 0xFE 2 (32 frames), 0xFD 2 (4) and 0xFF (1).
                int sc = 0;

                for (int i = 1; i < minfo.frameCount; i++)
                {
                    bool same = true;
                    for (byte j = 0; j < 14; j++)
                    {
                        // 255 in register 13 means no change; any other value is a write.
                        if (j == 13 && output[i * 16 + j] == 255)
                            continue;
                        if (output[i * 16 + j] != psgframe[j] || j == 13)
                        {
                            same = false;
                        }
                    }
                    // 4080 is 255*16, the most one 0xFE count can hold. After the 0xFE step at
                    // most 15 frames remain, so the 0xFD count is at most 7.
                    if (same && sc < 4080)
                    {
                        sc++;
                    }
                    else
                    {
                        byte skip = (byte)(sc / 16);

                        if (skip > 0)
                        {
                            bw.BaseStream.WriteByte(254);
                            bw.BaseStream.WriteByte(skip);
                            sc -= skip * 16;
                        }

                        skip = (byte)(sc / 2);

                        if (skip > 0)
                        {
                            bw.BaseStream.WriteByte(253);
                            bw.BaseStream.WriteByte(skip);
                            sc -= skip * 2;
                        }

                        if (sc > 0)
                        {
                            bw.BaseStream.WriteByte(255);
                        }
                        sc = 0;

                        // Bits are set for exactly the registers the value loop below writes, so
                        // the reader finds one value per bit. Because only bits 0 to 13 can be
                        // set, the high mask byte is at most 0x3F and is never taken for a 0xFD to
                        // 0xFF command.
                        UInt16 writeMask = 0;

                        for (byte j = 0; j < 14; j++)
                        {
                            if (j == 13 && output[i * 16 + j] == 255)
                                continue;
                            if (output[i * 16 + j] != psgframe[j] || j == 13)
                            {
                                writeMask |= (UInt16)(1 << j);
                            }
                        }
                        // The high byte goes first, matching read, which multiplies the first byte
                        // by 0x100.
                        bw.Write((byte)(writeMask / 256));
                        bw.Write((byte)(writeMask % 256));

                        for (byte j = 0; j < 14; j++)
                        {
                            if (j == 13 && output[i * 16 + j] == 255)
                                continue;
                            if (output[i * 16 + j] != psgframe[j] || j == 13)
                            {
                                psgframe[j] = output[i * 16 + j];
                                bw.BaseStream.WriteByte(psgframe[j]);
                            }
                        }
                    }
                }
                if (sc > 0)
                {
                    byte skip = (byte)(sc / 16);

                    if (skip > 0)
                    {
                        bw.BaseStream.WriteByte(254);
                        bw.BaseStream.WriteByte(skip);
                        sc -= skip * 16;
                    }

                    skip = (byte)(sc / 2);

                    if (skip > 0)
                    {
                        bw.BaseStream.WriteByte(253);
                        bw.BaseStream.WriteByte(skip);
                        sc -= skip * 2;
                    }

                    if (sc > 0)
                    {
                        bw.BaseStream.WriteByte(255);
                    }
                    sc = 0;
                }
            }
            catch (IOException)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads bytes until a 0 byte or the end of the stream, decoding each byte on its own. The
        /// 0 is consumed and not kept, and the Position check runs before each read, so reading
        /// ends at the stream's end.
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
