namespace BsqReader
{
    // the kind of a parsed block
    public enum BlockTypeEnum
    {
        PRDF,
        TPRP,
        EPRP,
        nTRF,
        GEOM,
        TGEO,
        ENTY,
        TRAF
    }
}
