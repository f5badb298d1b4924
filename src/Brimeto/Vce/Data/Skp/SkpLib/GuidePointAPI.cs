/*
 * Binds native guide point calls that create a point at a position, read its position back,
 * convert it to a drawing element and release it, all through plain IntPtr handles.
 */
using System.Runtime.InteropServices;

namespace Brimeto.Vce.Data.Skp.SkpLib
{
    internal static class GuidePointAPI
    {
        #region Guide point functions
        /// <summary>
        /// The position is passed as [In] ref, so only a pointer to the caller's struct is sent and
        /// nothing is written back; the new handle arrives through out.
        /// </summary>
        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUGuidePointCreate")]
        public static extern SkpResult Create(out System.IntPtr guide_point_ref, [In] ref SkpPoint3D position);

        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUGuidePointRelease")]
        public static extern SkpResult Release(ref System.IntPtr guide_point_ref);

        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUGuidePointGetPosition")]
        public static extern SkpResult GetPosition(System.IntPtr guide_point_ref, out SkpPoint3D position);

        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUGuidePointToDrawingElement")]
        public static extern System.IntPtr ToDrawingElement(System.IntPtr guide_point_ref);
        #endregion
    }
}
