using System;
using System.Runtime.InteropServices;

namespace Brimeto.Vce.Data.Skp.SkpLib
{
    /// <summary>
    /// Owns a native typed value, the container the attribute, options and shadow getters fill:
    /// the constructor creates it and Dispose releases it once.
    /// </summary>
    internal class TypedValue : SKPObject
    {
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUTypedValueCreate")]
        private static extern SkpResult Create(out System.IntPtr typed_value);
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUTypedValueRelease")]
        private static extern SkpResult Release(ref System.IntPtr typed_value);

        public TypedValue()
        {
            Create(out m_Handle);
        }

        public override void Dispose()
        {
            if (m_Handle != IntPtr.Zero)
            {
                Release(ref m_Handle);
            }
            m_Handle = IntPtr.Zero;
        }
    }
}
