namespace Brimeto.Vce.Data.Skp.SkpLib
{
    /// <summary>
    /// Entity type returned by SUEntityGetType. The values must match the native enumeration;
    /// 0 is a type with no wrapper of its own.
    /// </summary>
    internal enum RefType
    {
        AttributeDictionary = 1,
        ComponentDefinition = 2,
        ComponentInstance = 3,
        Curve = 4,
        Edge = 5,
        Face = 6,
        Group = 7,
        Layer = 8,
        Material = 9,
        Scene = 10,
        Texture = 11,
        GuidePoint = 12
    }
}
