namespace BsqReader
{
    // the type of TGEO primitives, read as a uint32
    public enum TGeoPrimitiveType : uint
    {
        TGEO_TRIANGLES = 0,
        TGEO_LINES = 1
    }
}
