/*
 * Three doubles in declaration order, laid out sequentially so the struct can cross to native code
 * as a 3D vector.
 */
using System.Runtime.InteropServices;

namespace Brimeto.Vce.Data.Skp.SkpLib
{
    // 3D vector
    [StructLayout(LayoutKind.Sequential)]
    internal struct SkpVector3D
    {
        public double X;
        public double Y;
        public double Z;
    }
}
