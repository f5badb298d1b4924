using System.Runtime.InteropServices;

namespace Brimeto.Vce.Data.Skp.SkpLib
{
    // 3D point in model units (inches)
    [StructLayout(LayoutKind.Sequential)]
    internal struct SkpPoint3D
    {
        public double X;
        public double Y;
        public double Z;
    }
}
