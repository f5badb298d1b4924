using System.Runtime.InteropServices;

namespace Brimeto.Vce.Data.Skp.SkpLib
{
    // 2D point, e.g. a texture coordinate
    [StructLayout(LayoutKind.Sequential)]
    internal struct SkpPoint2D
    {
        public double X;
        public double Y;
    }
}
