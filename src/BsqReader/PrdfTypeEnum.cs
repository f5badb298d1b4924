namespace BsqReader
{
    // type of a PRDF (index map type), read as a uint16
    public enum PrdfTypeEnum : ushort
    {
        PRDF_IFC_TYPE = 0,
        PRDF_MATERIAL = 1
    }
}
