namespace Brimeto.Vce.Data.Skp.SkpLib
{
    /// <summary>
    /// Result code of every native call. Zero is success; any other value is a native error code
    /// (the stand-in library lists its codes at the top of
    /// stubs/ValnoTecNative/ValnoTecNative.c).
    /// </summary>
    internal enum SkpResult
    {
        ERROR_NONE = 0
    }
}
