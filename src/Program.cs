using System;
using System.IO;

namespace AYPlayer
{
    /// <summary>
    /// Shows the song info of a register dump and saves it in the format of the output file's
    /// extension.
    /// </summary>
    class Program
    {
        internal static int Main(string[] args)
        {
            if (args.Length < 1 || args.Length > 2)
            {
                Console.WriteLine("Usage: AYPlayer <input file> [<output file>]");
                return 1;
            }
            dynamic reader = Format(args[0]);
            dynamic writer = args.Length > 1 ? Format(args[1]) : null;
            if (reader == null || (args.Length > 1 && writer == null))
            {
                Console.WriteLine("Unknown file type: use .psg, .epsg, .rsf, .vtx, .ym or .yrg");
                return 1;
            }

            BinaryReader br;
            try
            {
                br = new BinaryReader(File.OpenRead(args[0]));
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Console.WriteLine("Cannot open " + args[0]);
                return 1;
            }
            byte[] frames = null;
            MusicInfo minfo = new MusicInfo();
            bool ok = reader.read(ref br, ref frames, ref minfo);
            br.Close();
            if (!ok || minfo.error_string != "")
            {
                Console.WriteLine(minfo.error_string);
                return 1;
            }

            string type = minfo.FileType != "" ? minfo.FileType : Path.GetExtension(args[0]).Substring(1).ToUpperInvariant();
            Console.WriteLine("Type: " + type);
            Console.WriteLine("Frames: " + minfo.frameCount);
            Console.WriteLine("Frame rate: " + minfo.frate);
            Console.WriteLine("Loop frame: " + minfo.loopFrame);
            Console.WriteLine("Title: " + minfo.Title);
            Console.WriteLine("Artist: " + minfo.Artist);
            Console.WriteLine("Comments: " + minfo.Comments);

            if (writer == null)
                return 0;
            try
            {
                BinaryWriter bw = new BinaryWriter(File.Create(args[1]));
                ok = writer.write(ref bw, ref frames, ref minfo);
                bw.Close();
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                ok = false;
            }
            if (!ok)
            {
                Console.WriteLine("Cannot save " + args[1]);
                return 1;
            }
            Console.WriteLine("Saved " + args[1]);
            return 0;
        }

        // The format class of a file, from its extension
        static object Format(string file)
        {
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".psg":
                case ".epsg":
                    return new FilePSG();
                case ".rsf":
                    return new FileRSF();
                case ".vtx":
                    return new FileVTX();
                case ".ym":
                    return new FileYM();
                case ".yrg":
                    return new FileYRG();
            }
            return null;
        }
    }
}
