using System.Runtime.InteropServices;

namespace Brimeto.Vce.Data.Skp.SkpLib
{
    // plane equation A*x + B*y + C*z + D = 0, filled by the native side
    [StructLayout(LayoutKind.Sequential)]
    internal struct SkpPlane3D
    {
        public double A;
        public double B;
        public double C;
        public double D;
    }
}
