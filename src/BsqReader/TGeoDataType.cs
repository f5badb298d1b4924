namespace BsqReader
{
    // data type of a TGeo attribute, bits 8-10 of an attribute header (UINT16, FLOAT32, UINT8, UINT32)
    public enum TGeoDataType
    {
        TGEO_UINT16 = 0,
        TGEO_FLOAT32 = 1
    }
}
