using System;
using System.Runtime.InteropServices;

namespace Brimeto.Vce.Data.Skp.SkpLib
{
    // byte position of each channel inside one pixel of image data, returned by SUGetColorOrder
    [StructLayout(LayoutKind.Sequential)]
    internal struct SkpColorOrder
    {
        public Int16 red_index;
        public Int16 green_index;
        public Int16 blue_index;
        public Int16 alpha_index;
    }
}
