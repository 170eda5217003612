/*
 * Loads a YM3–YM6 chiptune into a flat array of 16-byte register frames plus song details in
 * MusicInfo, and writes such an array back out as an uncompressed YM6 file. read copies the whole
 * file into memory and, if it finds an LHA header, unpacks it with LZH. It then parses the
 * unpacked or plain data in the same way: version id, header fields, skipped digidrum and extended
 * blocks, three strings, then the register dump. ReadAllFrames turns column-stored data into
 * row-per-frame order. The SwapByteOrder helpers reverse the byte order of every multi-byte header
 * field in both directions.
 */
using System.IO;
using System.Text;

namespace AYPlayer
{
    class FileYM
    {
        //Read (YM v3-v6)
        public bool read(ref System.IO.BinaryReader br, ref byte[] output, ref MusicInfo minfo)
        {
            // Resetting minfo first means fields a given YM version does not carry keep their
            // cleared state, and a failed read leaves only error_string set.
            minfo.clear();

            // The whole file is kept in this array because the LZH branch later unpacks straight
            // from it, after br1 has been closed.
            byte[] buffer = new byte[br.BaseStream.Length];
            try
            {
                int Size = (int)br.BaseStream.Length; //Filesize

                br.Read(buffer, 0, Size);          //Copy file to the buffer
                // Closing the reader here means the caller's br cannot be used again after read
                // returns.
                br.Close();                             //Close binaryReader
                MemoryStream br1 = new MemoryStream(buffer);        //Build a memory stream for the buffer

                //IsLhArc YM-file
                LZH_Header pHeader;
                // A level-0 LHA header starts with its size byte and checksum byte, followed by a
                // five-byte method id that is compared below to detect a packed file.
                pHeader.HSize = (byte)(br1.ReadByte());
                pHeader.ChkSum = (byte)br1.ReadByte();
                pHeader.Method = br1.ReadBytes(br1.Position, 5);

                //IsLhArc
                if (pHeader.Method[0] == 45 && pHeader.Method[1] == 108 && pHeader.Method[2] == 104 &&
                    pHeader.Method[3] == 53 && pHeader.Method[4] == 45)
                {
                    minfo.packed = true;

                    pHeader.CompSize = br1.ReadUInt(br1.Position);
                    pHeader.UCompSize = br1.ReadUInt(br1.Position);
                    pHeader.Dos_DT = br1.ReadUInt(br1.Position);
                    pHeader.Attr = br1.ReadUShort(br1.Position);
                    pHeader.FileNameLen = br1.ReadByte(br1.Position);
                    // Level is read from absolute offset 20, not from the current position.
                    pHeader.Level = br1.ReadByte(20L);

                    ushort ChkSum16 = 0;

                    // The checksum covers the HSize bytes starting at offset 2. Only the low byte
                    // of the sum is compared, so ushort wraparound does not matter.
                    for (int i = 0; i < pHeader.HSize; i++)
                    {
                        ChkSum16 += br1.ReadByte(2 + i);
                    }

                    br1.Close();

                    //Check LHArc header sum
                    if (pHeader.ChkSum != (byte)(ChkSum16 & 0xFF))
                    {
                        minfo.error_string = "Packed YM file has wrong archiver header!";
                        return false;
                    }
                    //Compressed data is possible only correct with level 0
                    if (pHeader.Level != 0)
                    {
                        minfo.error_string = "LHARC Header Level > 0 is not supported!";
                        return false;
                    }

                    //Sizes must fit the archive and the unpacker
                    if (pHeader.UCompSize > int.MaxValue ||
                        pHeader.CompSize > (uint)System.Math.Max(0, buffer.Length - (pHeader.HSize + 2)))
                    {
                        // The compressed data starts at HSize+2 and must fit in the rest of the
                        // buffer. For example, a 1000-byte file with HSize 34 allows a CompSize of
                        // up to 964. UCompSize must also fit an int for the casts passed to
                        // LzUnpack.
                        minfo.error_string = "Packed YM file has wrong archiver header!";
                        return false;
                    }

                    LZH lzh = new LZH();
                    byte[] tmpBuffer;
                    try
                    {
                        // A size can pass the check above and still be too large to allocate, so
                        // OutOfMemoryException is turned into an error result.
                        tmpBuffer = new byte[pHeader.UCompSize];
                    }
                    catch (System.OutOfMemoryException)
                    {
                        minfo.error_string = "Packed YM file is too large to unpack!";
                        return false;
                    }
                    // Unpacks CompSize bytes starting just past the header into tmpBuffer, which
                    // must end up holding exactly UCompSize bytes.
                    if (!lzh.LzUnpack(ref buffer, (pHeader.HSize + 2), (int)pHeader.CompSize,
                                         ref tmpBuffer, (int)pHeader.UCompSize))
                    {
                        minfo.error_string = "Sorry, but YM file unpacked incorrectly!";
                        return false;
                    }
                    // From here on, unpacked data goes through the same parsing as an unpacked
                    // file.
                    br1 = new MemoryStream(tmpBuffer); //Replace original stream to a new data stream
                }
                //~IsLhArc 

                //IsYM
                br1.Position = 0;
                System.Text.ASCIIEncoding ascii = new System.Text.ASCIIEncoding();
                // After the rewind above, the first three bytes give the version. The fourth byte
                // of the id is skipped.
                minfo.FileType = ascii.GetString(br1.ReadBytes(br1.Position, 3)); //Read first three bytes
                br1.Position += 1;              // and skip 4th

                if (minfo.FileType != "YM6" && minfo.FileType != "YM5" &&
                    minfo.FileType != "YM4" && minfo.FileType != "YM3")
                {
                    minfo.error_string = "Unknown YM filetype!\r\n\r\nThis player only can play YM versions 3, 4, 5 and 6!";
                    br1.Close();
                    return false;
                }

                //YM3
                if (minfo.FileType == "YM3")
                {
                    // YM3 has no header beyond the 4-byte id, only 14-byte frames stored
                    // column-wise. For example, a 704-byte file gives (704-4)/14 = 50 frames.
                    minfo.frameCount = (int)(br1.Length - 4) / 14; // 14 bytes per YM3 frame
                    output = ReadAllFrames(br1, minfo.frameCount, 14);
                    // YM3 and YM4 carry no rate or loop fields, so the rate is fixed at 50 and
                    // looping starts at frame 0.
                    minfo.frate = 50;
                    minfo.loopFrame = 0;
                }
                else
                {  //YM4, YM5 & YM6
                    // YM4 and later files follow the id with an 8-byte signature and header fields
                    // whose byte order SwapByteOrder reverses.
                    if (ascii.GetString(br1.ReadBytes(br1.Position, 8)) != "LeOnArD!")
                    {
                        minfo.error_string = "Wrong YM file!"; //This YM doesn't have a signature
                        br1.Close();
                        return false;
                    }
                    //Read SongInfo structure
                    minfo.frameCount = (int)SwapByteOrder(br1.ReadUInt(br1.Position));  //Frames count
                    minfo.songattr = (int)SwapByteOrder(br1.ReadUInt(br1.Position));    //Song attributes
                    minfo.dsamples = SwapByteOrder(br1.ReadUShort(br1.Position));       //Digidrum count

                    if (minfo.FileType == "YM4")
                    {
                        minfo.frate = 50;
                        minfo.loopFrame = 0;
                    }
                    else
                    { // for YM5 and YM6 read additional parameters
                        // Only YM5 and YM6 store clock, frame rate, loop frame and the size of an
                        // extended header block.
                        minfo.freq = SwapByteOrder(br1.ReadUInt(br1.Position));            // YM5 & YM6 Read clock speed
                        minfo.frate = SwapByteOrder(br1.ReadUShort(br1.Position));           // YM5 & YM6 Replayer frame rate
                        minfo.loopFrame = (int)SwapByteOrder(br1.ReadUInt(br1.Position));    // YM5 & YM6 Loop frame
                        int extsize = SwapByteOrder(br1.ReadUShort(br1.Position));           // YM5 & YM6 Extended header size
                        // Skipping extsize bytes leaves the position on the digidrum block.
                        br1.Position += extsize;                                              //Skip additional header block
                    }

                    //Digidrums
                    if (minfo.dsamples > 0)
                    {
                        for (int i = 0; i < minfo.dsamples; i++)
                        {
                            // Each digidrum sample is prefixed by its 4-byte size. Samples are
                            // skipped, not loaded, so the position ends on the song strings.
                            uint sampleSize = SwapByteOrder(br1.ReadUInt(br1.Position));
                            br1.Position += sampleSize;
                        }
                    }

                    // The three zero-terminated strings are stored in the fixed order title,
                    // author, comment, and each read consumes its terminator.
                    minfo.Title = ReadNullTerminationString(br1, ascii);    // Song name
                    minfo.Artist = ReadNullTerminationString(br1, ascii);   // Author name
                    minfo.Comments = ReadNullTerminationString(br1, ascii); // Song comment

                    //Now we know header size for current YM module, so we can safely read all registry dump
                    if (output != null)
                    {
                        output = null;
                    }

                    //Frame count cannot exceed the register data present in the file
                    long frameBytes = System.Math.Max(0L, br1.Length - br1.Position);
                    // The clamp keeps the frame-data read inside the stream and also catches a
                    // negative count from the int cast. For example, 1000 bytes left and a header
                    // claim of 100 frames gives 1000/16 = 62 frames.
                    if (minfo.frameCount < 0 || minfo.frameCount > frameBytes / 16)
                    {
                        minfo.frameCount = (int)(frameBytes / 16);
                    }

                    // Bit 0 of the song attributes marks register data stored column-wise, which
                    // must be reordered into 16-byte frames.
                    if ((minfo.songattr & 1) == 1)
                    { //Interleaved YM -> need to conver to standard YM               
                        output = ReadAllFrames(br1, minfo.frameCount, 16);
                    }
                    else
                    {
                        // Non-interleaved data already has the output layout, so it is copied
                        // directly.
                        output = br1.ReadBytes(br1.Position, minfo.frameCount * 16);
                    }
                }
                br1.Close();
            }
            catch (IOException)
            {
                // Only IOException becomes a false result. Any other exception leaves the method.
                minfo.error_string = "I/O Error!";
                return false;
            }
            return true;
        }
        //~Read YM

        //Write YM
        public bool write(ref System.IO.BinaryWriter bw, ref byte[] output, ref MusicInfo minfo)
        {
            try
            {
                Stream s = bw.BaseStream;
                // Writes a YM6 header with no digidrums and no extended block, in the field order
                // that read parses.
                s.Write("YM6!");
                s.Write("LeOnArD!");
                s.Write(SwapByteOrder((uint)minfo.frameCount));  //Frames count
                // Output is held as consecutive 16-byte frames, so the interleave bit is written
                // as 0.
                s.Write(SwapByteOrder((uint)0));                 //Song attributes: not interleaved
                s.Write(SwapByteOrder((ushort)0));               //Digidrum count
                s.Write(SwapByteOrder(minfo.freq));              //Clock speed
                s.Write(SwapByteOrder((ushort)minfo.frate));     //Replayer frame rate
                s.Write(SwapByteOrder((uint)minfo.loopFrame));   //Loop frame
                s.Write(SwapByteOrder((ushort)0));               //Extended header size
                // Each string is followed by a zero byte, matching the terminator
                // ReadNullTerminationString expects.
                s.Write(minfo.Title);
                s.Write((byte)0);
                s.Write(minfo.Artist);
                s.Write((byte)0);
                s.Write(minfo.Comments);
                s.Write((byte)0);
                // Writes exactly frameCount frames of 16 bytes, so output must hold at least that
                // many bytes.
                s.Write(output, 0, minfo.frameCount * 16);
                s.Write("End!");
            }
            catch (IOException)
            {
                return false;
            }
            return true;
        }
        //~Write YM

        //Interleaving function
        private byte[] ReadAllFrames(MemoryStream reader, int frameCount, int framesize)
        {
            // The input holds register j of every frame together, starting at frameCount*j. Each
            // output frame gets framesize bytes. When framesize is 14, bytes 14 and 15 of each
            // frame stay zero.
            int totalLength = 16 * frameCount;
            byte[] outBuf = new byte[totalLength];
            byte[] inBuf = reader.ReadBytes(reader.Position, totalLength);

            for (int j = 0; j < framesize; j++)
            {
                int rOffset = frameCount * j;
                for (int i = 0; i < frameCount; i++)
                {
                    // For example, with 3 frames, input bytes 3, 4 and 5 (register 1) go to output
                    // 1, 17 and 33.
                    outBuf[16 * i + j] = inBuf[i + rOffset];
                }
            }
            return outBuf;
        }
        //~interleaving function

        //Little/Big endian codecs
        private static uint SwapByteOrder(uint valueToSwap)
        {
            // For example, 0x11223344 becomes 0x44332211.
            uint s = valueToSwap;
            uint t =
                (0x000000FF & (s >> 24)) |
                (0x0000FF00 & (s >> 8)) |
                (0x00FF0000 & (s << 8)) |
                (0xFF000000 & (s << 24));
            return t;
        }
        private static ushort SwapByteOrder(ushort valueToSwap)
        {
            ushort s = valueToSwap;
            // For example, 0x1234 becomes 0x3412.
            int t =
                (0x000000FF & (s >> 8)) |
                (0x0000FF00 & (s << 8));
            return (ushort)t;
        }
        //~endian

        private static string ReadNullTerminationString(BinaryReader reader, Encoding encoding)
        {
            // Decodes one byte at a time until a zero byte, which is consumed, or the end of the
            // stream.
            byte[] bytes = new byte[1];
            StringBuilder output = new StringBuilder();
            while (reader.BaseStream.Position < reader.BaseStream.Length && (bytes[0] = reader.ReadByte()) > 0)
            {
                output.Append(encoding.GetString(bytes));
            }
            return output.ToString();
        }
        /// <summary>
        /// The position check comes before ReadByte, so the end of the stream is never reached as
        /// -1 cast to a byte.
        /// </summary>
        private static string ReadNullTerminationString(MemoryStream reader, Encoding encoding)
        {
            byte[] bytes = new byte[1];
            StringBuilder output = new StringBuilder();
            while (reader.Position < reader.Length && (bytes[0] = (byte)reader.ReadByte()) > 0)
            {
                output.Append(encoding.GetString(bytes));
            }
            return output.ToString();
        }
    }
}
