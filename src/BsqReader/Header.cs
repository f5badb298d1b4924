namespace BsqReader
{
    // block type tags as read from the stream: the four ASCII letters of the name read as a
    // little-endian uint32, like the "BSQ1" marker (Bsq.BSQ1 = 0x31515342)
    public enum Header : uint
    {
        PRDF = 0x46445250,
        TPRP = 0x50525054,
        EPRP = 0x50525045,
        GEOM = 0x4D4F4547,
        TGEO = 0x4F454754,
        ENTY = 0x59544E45,
        TRAF = 0x46415254
    }
}
