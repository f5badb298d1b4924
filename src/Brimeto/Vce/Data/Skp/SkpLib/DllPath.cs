/*
 * Holds the native library name that every DllImport in these classes references.
 */
namespace Brimeto.Vce.Data.Skp.SkpLib
{
    static class DllPath
    {
        internal const string SLAPI = "ValnoTecNative";
    }
}
