using System.Runtime.InteropServices;

namespace Brimeto.Vce.Data.Skp.SkpLib
{
    // axis aligned box given by its lowest and highest corner
    [StructLayout(LayoutKind.Sequential)]
    internal struct SkpboundingBox3D
    {
        public SkpPoint3D Min;
        public SkpPoint3D Max;
    }
}
