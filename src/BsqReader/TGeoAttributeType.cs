namespace BsqReader
{
    // TGeo attribute type, bits 16-18 of an attribute header (position, normal, color, index)
    public enum TGeoAttributeType
    {
        TGEO_POSITION = 0,
        TGEO_NORMAL = 1,
        TGEO_INDEX = 3
    }
}
