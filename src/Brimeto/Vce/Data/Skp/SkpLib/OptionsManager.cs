/*
 * Wraps a native options manager handle so callers can reach named options providers and list the
 * provider names. The indexer returns a new OptionsProvider for a key. Providers asks the native
 * side for a count, then reads each name through a temporary native string, and releases those
 * strings in a finally block before returning. Dispose only clears the stored handle.
 */
using System;

namespace Brimeto.Vce.Data.Skp.SkpLib
{
    // to manage various options provider
    internal class OptionsManager : SKPObject
    {
        internal OptionsManager(System.IntPtr handle)
        {
            m_Handle = handle;
        }

        // retrieve value stores on provider
        public OptionsProvider this[string key]
        {
            get
            {
                System.IntPtr provRef = IntPtr.Zero;
                // The provider reference is filled through ref; any non-success result gives null
                // rather than a wrapper around an unset handle.
                if (OptionsManagerAPI.GetProvider(m_Handle, UTF8Marshaler.ToBytes(key), ref provRef) == SkpResult.ERROR_NONE)
                {
                    return new OptionsProvider(provRef);
                }

                return null;
            }
        }

        // get the names of the providers 
        public string[] Providers
        {
            get
            {
                uint num = 0;
                if (OptionsManagerAPI.GetNumProviders(m_Handle, out num) == SkpResult.ERROR_NONE)
                {
                    // Slots start at zero so the finally block can tell which strings were created
                    // and release only those.
                    IntPtr[] nameRefs = new IntPtr[num];
                    for (uint i = 0; i < num; i++)
                    {
                        nameRefs[i] = IntPtr.Zero;
                    }

                    try
                    {
                        for (uint i = 0; i < num; i++)
                        {
                            // Each slot needs its own native string before the names call can
                            // write into it; if any creation fails the getter returns an empty
                            // array, and the finally block still frees the strings already made.
                            if (UtilAPI.CreateString(out nameRefs[i]) != SkpResult.ERROR_NONE)
                            {
                                return new string[] { };
                            }
                        }

                        if (OptionsManagerAPI.GetProviderNames(m_Handle, num, nameRefs, out num) == SkpResult.ERROR_NONE)
                        {
                            // The names array is sized from the count returned by
                            // GetProviderNames, which replaces the earlier count held in num.
                            string[] names = new string[num];
                            for (uint i = 0; i < num; i++)
                            {
                                names[i] = GetString(nameRefs[i]);
                            }

                            return names;
                        }
                    }
                    finally
                    {
                        for (uint i = 0; i < num; i++)
                        {
                            if (nameRefs[i] != IntPtr.Zero)
                            {
                                UtilAPI.ReleaseString(ref nameRefs[i]);
                            }
                        }
                    }
                }

                return new string[] { };
            }
        }

        #region IDisposable Members

        public override void Dispose()
        {
            m_Handle = IntPtr.Zero;
        }

        #endregion
    }
}
