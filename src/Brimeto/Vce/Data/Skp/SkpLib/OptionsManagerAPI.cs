/*
 * Binds lookups on an options manager handle obtained from ModelAPI.GetOptionsManager: counting
 * its providers, listing their names, and fetching one provider by name.
 */
using System;
using System.Runtime.InteropServices;

namespace Brimeto.Vce.Data.Skp.SkpLib
{
    internal static class OptionsManagerAPI
    {
        #region OptionsProvider functions
        /// <summary>
        /// key is a caller-encoded byte array, and value_out is passed by ref, so the caller's
        /// handle value goes in and the found provider's handle comes back in it.
        /// </summary>
        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUOptionsManagerGetOptionsProviderByName")]
        public static extern SkpResult GetProvider(System.IntPtr om_ref, byte[] key, ref System.IntPtr value_out);

        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUOptionsManagerGetNumOptionsProviders")]
        public static extern SkpResult GetNumProviders(System.IntPtr om_ref, out uint count);

        /// <summary>
        /// keys is a caller array of len entries sized from GetNumProviders, and count tells how
        /// many names were written into it.
        /// </summary>
        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUOptionsManagerGetOptionsProviderNames")]
        public static extern SkpResult GetProviderNames(System.IntPtr om_ref, uint len, IntPtr[] keys, out uint count);
        #endregion   
    }
}
