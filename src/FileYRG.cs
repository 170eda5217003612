/*
 * Reads and writes a headerless register dump in which the whole file is a run of 16-byte frames,
 * with a fixed rate of 50 and a loop back to frame 0.
 */
using System.IO;

namespace AYPlayer
{
    class FileYRG
    {
        //Read (YRG format)
        public bool read(ref System.IO.BinaryReader br, ref byte[] output, ref MusicInfo minfo)
        {
            minfo.clear();

            try
            {
                int Size = (int)br.BaseStream.Length; //Filesize

                if (output != null)
                {
                    output = null;
                }

                output = br.ReadBytes(Size);          //Copy file to registry
                // Trailing bytes that don't fill a whole frame stay in output but are not counted.
                // For example, a 100-byte file gives 6 frames with 4 spare bytes.
                minfo.frameCount = Size / 16;
                minfo.loopFrame = 0;
                minfo.frate = 50;
                br.Close();                             //Close binaryReader
            }
            catch (IOException)
            {
                minfo.error_string = "I/O Error!";
                return false;
            }
            return true;
        }
        //~Read YRG

        //Write (YRG format)
        public bool write(ref System.IO.BinaryWriter bw, ref byte[] output, ref MusicInfo minfo)
        {
            try
            {
                // Only frameCount*16 bytes are written, so any partial trailing frame that was
                // read is dropped.
                bw.Write(output, 0, minfo.frameCount * 16);
            }
            catch (IOException)
            {
                return false;
            }
            return true;
        }
        //~Write YRG
    }
}
