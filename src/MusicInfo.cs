namespace AYPlayer
{
    /// <summary>
    /// Song info that every reader fills and every writer takes.
    /// </summary>
    class MusicInfo
    {
        public string FileType, error_string, Title, Artist, Comments, Prog, Editor;
        public bool epsg, packed;
        public int frameCount, loopFrame, frate, songattr;
        public byte epsg_version, stereo;
        public uint epsg_tacts, freq;
        public ushort chiptype, year, dsamples;

        public void clear()
        {
            FileType = error_string = Title = Artist = Comments = Prog = Editor = "";
            epsg = packed = false;
            frameCount = loopFrame = frate = songattr = 0;
            epsg_version = stereo = 0;
            epsg_tacts = 0;
            // ZX Spectrum AY clock; YM5, YM6 and VTX headers overwrite it
            freq = 1773400;
            chiptype = year = dsamples = 0;
        }
    }
}
