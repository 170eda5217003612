/*
 * Converts PSG and EPSG register-dump files into a flat array of 16-byte frames, one byte per
 * register, and writes such an array back as PSG. read replays the record stream into a running
 * 16-register state and copies that state out as a frame at every frame marker or skip command.
 * write goes the other way: it compares each frame with the last state written, stores only the
 * registers that changed, and folds runs of unchanged frames into skip commands. In the frame
 * array a register 13 of 255 means no write in that frame, and both methods keep that rule. read
 * sets minfo.frameCount, and write uses it as the number of frames to take from output.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace AYPlayer
{
    class FilePSG
    {
        /// <summary>
        /// Returns false with minfo.error_string set on a bad header, on a file under 16 bytes or
        /// on an IOException. A header cut short throws EndOfStreamException, which derives from
        /// IOException and lands in the same catch.
        /// </summary>
        public bool read(ref BinaryReader br, ref byte[] output, ref MusicInfo minfo)
        {
            minfo.clear();
            try
            {
                int file_len = (int)br.BaseStream.Length;

                minfo.epsg = false;
                if (output != null)
                    output = null;
                ASCIIEncoding asciiEncoding = new ASCIIEncoding();
                // An EPSG signature is one byte longer, so its version sits at offset 4 instead of
                // 3. FileType is set to PSG here so one check covers both variants, and it becomes
                // EPSG once the check passes.
                minfo.FileType = asciiEncoding.GetString(br.ReadBytes(3));
                byte version = br.ReadByte();
                if (minfo.FileType == "EPS")
                {
                    minfo.FileType = "PSG";
                    version = br.ReadByte();
                    minfo.epsg = true;
                }

                if (minfo.FileType != "PSG" || version != 26 || file_len < 16)
                {
                    minfo.error_string = "Unknown PSG filetype!\r\nWrong file format!";
                    br.Close();
                    return false;
                }

                if(minfo.epsg)
                    minfo.FileType = "EPSG";
                minfo.frate = 50;
                minfo.loopFrame = 0;
                minfo.frameCount = 0;

                // A PSG frame rate at offset 5 is kept only when epsg_version is at least 10 and
                // the rate is at least 50, so a rate of 25 or an older header leaves the rate at
                // 50. An EPSG header has a 32-bit value in that place instead.
                minfo.epsg_version = br.ReadByte();                
                byte frate = 50;
                if (minfo.epsg)
                    minfo.epsg_tacts = br.ReadUInt32();
                else
                {
                    frate = br.ReadByte();
                    if (minfo.epsg_version >= 10 && frate >= 50)
                        minfo.frate = frate;
                }
                // curFrame carries register values from frame to frame, so the file only needs to
                // store changes. Records always start at offset 16, whichever header variant was
                // read.
                byte[] curFrame = new byte[16];
                List<byte> music = new List<byte>();
                br.BaseStream.Position = 16;
                bool env_changed = false;

                if (minfo.epsg)
                {
                    // int_present counts frame markers not yet emitted; they are flushed before
                    // the next other record is applied. So in 255 255 followed by a write to
                    // register 7, both frames keep the old register 7 value.
                    int int_present = 0;
                    while (br.BaseStream.Position < file_len)
                    {
                        byte data = 200;
                        byte value = 0;

                        if (br.BaseStream.Position < file_len)
                            data = br.ReadByte();

                        // In EPSG 255 only flags that a frame ended; the frames are written out when
                        // the next record arrives, so a trailing 255 with nothing after it adds no
                        // frame.
                        if (data == 255)
                        {
                            int_present++;
                            continue;
                        }

                        // With several markers pending, the first frame clears env_changed, so
                        // only that frame carries the register 13 write.
                        while (int_present > 0)
                        {
                            for (int reg = 0; reg < 16; reg++)
                            {
                                if (reg == 13)
                                {
                                    // Register 13 goes out only in the frame where it was written. A
                                    // write restarts the envelope, so repeating its value would
                                    // restart it every frame.
                                    if (env_changed)
                                    {
                                        music.Add(curFrame[reg]);
                                        env_changed = false;
                                    }
                                    else
                                        music.Add(255);
                                }
                                else
                                    music.Add(curFrame[reg]);
                            }

                            minfo.frameCount++;
                            int_present--;
                        }
                        // * skip
                        if (data == 254)
                        {
                            // A 254 and its count byte n give n*4 copies of the current state,
                            // each with register 13 at 255: a count of 3 gives 12 frames and 255
                            // gives 1020. In EPSG this record has no trailing bytes.
                            if (br.BaseStream.Position < file_len)
                                value = br.ReadByte();
                            if (value > 0)
                            {
                                for (int cou = 0; cou < (value * 4); cou++)
                                {
                                    for (int reg = 0; reg < 16; reg++)
                                    {
                                        if (reg == 13)
                                            music.Add(255);
                                        else
                                            music.Add(curFrame[reg]);
                                    }
                                    minfo.frameCount++;
                                }
                            }
                            continue;
                        }
                        // Any other byte is a register number, and its value follows in the next
                        // byte. Numbers from 16 up, including 253, consume the value and change
                        // nothing.
                        if (br.BaseStream.Position < file_len)
                            value = br.ReadByte();
                        if (data == 13)
                            env_changed = true;
                        if (data < 16)
                            curFrame[data] = value;

                        // skip next 3 bytes to next position
                        if (br.BaseStream.Position < file_len)
                            br.ReadByte();
                        if (br.BaseStream.Position < file_len)
                            br.ReadByte();
                        if (br.BaseStream.Position < file_len)
                            br.ReadByte();
                    }
                }
                else
                {
                    // put frame into buffer
                    while (br.BaseStream.Position < file_len)
                    {
                        // In plain PSG a 255 emits its frame at once, so writes before it belong
                        // to that frame. For example 0 16, 1 2, 255 gives one frame with register
                        // 0 at 16 and register 1 at 2. Writes after the last 255 add no frame.
                        byte data = 200;
                        byte value = 0;

                        do
                        {
                            if (br.BaseStream.Position < file_len)
                                data = br.ReadByte();

                            if (data == 255)
                            {
                                for (int reg = 0; reg < 16; reg++)
                                {
                                    if (reg == 13)
                                    {
                                        if (env_changed)
                                        {
                                            music.Add(curFrame[reg]);
                                            env_changed = false;
                                        }
                                        else
                                            music.Add(255);
                                    }
                                    else
                                        music.Add(curFrame[reg]);
                                }

                                minfo.frameCount += 1;
                            }
                            // * skip
                            else if (data == 254)
                            {
                                if (br.BaseStream.Position < file_len)
                                    value = br.ReadByte();
                                if (value > 0)
                                {
                                    for (int cou = 0; cou < (value * 4); cou++)
                                    {
                                        for (int reg = 0; reg < 16; reg++)
                                        {
                                            if (reg == 13)
                                                music.Add(255);
                                            else
                                                music.Add(curFrame[reg]);
                                        }
                                        minfo.frameCount += 1;
                                    }
                                }
                            }
                            else if (data == 253)
                                break;
                            else
                            {
                                if (br.BaseStream.Position < file_len)
                                    value = br.ReadByte();
                                if (data == 13)
                                    env_changed = true;
                                if (data < 16)
                                    curFrame[data] = value;
                            }
                        } while (br.BaseStream.Position < file_len);

                        // 253 ends the song.
                        if (br.BaseStream.Position >= file_len)
                        {
                            break;
                        }
                        else if (data == 253)
                        {
                            break;
                        }
                    }
                }
                output = music.ToArray();
            }
            catch (IOException)
            {
                minfo.error_string = "I/O Error!";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Needs output to hold minfo.frameCount frames of 16 bytes and at least one frame, because
        /// the first frame is read without a length check. An IOException gives false.
        /// </summary>
        public bool write(ref BinaryWriter bw, ref byte[] output, ref MusicInfo minfo)
        {
            try
            {
                // The 16-byte header puts 26 where read checks the version and 10 where read takes
                // epsg_version, so read keeps the stored rate when it is 50 or more. The ten zeros
                // bring the data start to offset 16.
                bw.Write((byte)(0x50));
                bw.Write((byte)(0x53));
                bw.Write((byte)(0x47));
                bw.Write((byte)(0x1a));
                bw.Write((byte)(10));
                bw.Write((byte)(minfo.frate));
                for (int i = 0; i < 10; i++)
                    bw.Write((byte)(0x00));

                // psgframe mirrors the state a reader will have built so far. The first frame
                // writes all 16 registers as register, value pairs, and a register 13 of 255 is
                // written as 0.
                byte[] psgframe = new byte[16];
                for (byte i = 0; i < 16; i++)
                {
                    bw.BaseStream.WriteByte(i);
                    if (i == 13 && output[i] == 255)
                        psgframe[i] = 0;
                    else
                        psgframe[i] = output[i];
                    bw.BaseStream.WriteByte(psgframe[i]);
                }

                bw.BaseStream.WriteByte(255);

                // skipCount counts unchanged frames not yet written. A flush gives 254 with
                // skipCount/4, then skipCount%4 single 255 markers, so 10 frames become 254 2 (8
                // frames) plus two markers.
                ushort skipCount = 0;
                for (int frameCou = 1; frameCou < minfo.frameCount; frameCou++)
                {
                    bool same = true;
                    for (byte i = 0; i < 16; i++)
                    {
                        // Register 13 being 255 means no change, so it never breaks a run of equal
                        // frames; any other value is a write and always does.
                        if (i == 13 && output[frameCou * 16 + i] == 255)
                            continue;
                        if (output[frameCou * 16 + i] != psgframe[i] || i == 13)
                        {
                            same = false;
                        }
                    }
                    // 1020 is 255*4, the most one count byte can hold. At the cap the run is
                    // flushed as 254 255, and the current, unchanged frame is written as a lone
                    // 255.
                    if (same && skipCount < 1020)
                    {
                        skipCount += 1;
                    }
                    else
                    {
                        byte skipC = (byte)(skipCount / 4);

                        if (skipC > 0)
                        {
                            bw.BaseStream.WriteByte(254);
                            bw.BaseStream.WriteByte(skipC);
                        }

                        byte ints = (byte)(skipCount % 4);

                        if (ints > 0)
                        {
                            for (int cou = 0; cou < ints; cou++)
                            {
                                bw.BaseStream.WriteByte(255);
                            }
                        }

                        // As in the comparison above, register 13 is written unless it is 255.
                        for (byte i = 0; i < 16; i++)
                        {
                            if (i == 13 && output[frameCou * 16 + i] == 255)
                                continue;
                            if (output[frameCou * 16 + i] != psgframe[i] || i == 13)
                            {
                                // psgframe takes each written value, so later frames are compared
                                // against what the reader will hold.
                                bw.BaseStream.WriteByte(i);
                                psgframe[i] = output[frameCou * 16 + i];
                                bw.BaseStream.WriteByte(psgframe[i]);
                            }
                        }
                        bw.BaseStream.WriteByte(255);
                        skipCount = 0;
                    }
                }
                // Trailing unchanged frames are flushed the same way. No 253 is written, so read
                // stops at the end of the data.
                if (skipCount > 0)
                {
                    byte skipC = (byte)(skipCount / 4);

                    if (skipC > 0)
                    {
                        bw.BaseStream.WriteByte(254);
                        bw.BaseStream.WriteByte(skipC);
                    }

                    byte ints = (byte)(skipCount % 4);

                    if (ints > 0)
                    {
                        for (int cou = 0; cou < ints; cou++)
                        {
                            bw.BaseStream.WriteByte(255);
                        }
                    }
                }
            }
            catch (IOException)
            {
                return false;
            }
            return true;
        }
    }
}
