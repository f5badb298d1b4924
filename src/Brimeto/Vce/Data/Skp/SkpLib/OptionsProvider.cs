/*
 * Wraps a native options provider, a keyed store of typed values. The indexer reads a value into a
 * freshly created TypedValue, or writes one back by handle. Keys lists entry names with the same
 * sequence as the options manager: get the count, allocate slots, create strings, fetch, then
 * release. Dispose only clears the stored handle.
 */
using System;

namespace Brimeto.Vce.Data.Skp.SkpLib
{
    // switched on to different providers
    // provides access to rendering options values stored in a container like structure
    internal class OptionsProvider : SKPObject
    {
        internal OptionsProvider(System.IntPtr handle)
        {
            m_Handle = handle;
        }

        public TypedValue this[string key]
        {
            get
            {
                // A new TypedValue is created first and its handle is passed by ref for the native
                // call to fill; on failure that wrapper is disposed and null is returned, so
                // callers must check for null.
                TypedValue val = new TypedValue();
                IntPtr valPtr = val.Handle;
                if (OptionsProviderAPI.GetValue(m_Handle, UTF8Marshaler.ToBytes(key), ref valPtr) != SkpResult.ERROR_NONE)
                {
                    val.Dispose();
                    return null;
                }

                return val;
            }
            set
            {
                // The value's native handle is passed straight through, so a null value throws
                // NullReferenceException before any native call, and the result code is ignored.
                OptionsProviderAPI.SetValue(m_Handle, UTF8Marshaler.ToBytes(key), value.Handle);
            }
        }

        // names of the entries stored in provider container
        public string[] Keys
        {
            get
            {
                uint num = 0;
                if (OptionsProviderAPI.GetNumKeys(m_Handle, out num) == SkpResult.ERROR_NONE)
                {
                    IntPtr[] nameRefs = new IntPtr[num];
                    for (uint i = 0; i < num; i++)
                    {
                        nameRefs[i] = IntPtr.Zero;
                    }

                    try
                    {
                        for (uint i = 0; i < num; i++)
                        {
                            if (UtilAPI.CreateString(out nameRefs[i]) != SkpResult.ERROR_NONE)
                            {
                                return new string[] { };
                            }
                        }

                        // The fetch reports through num how many keys it wrote, and the names
                        // array is sized from that returned count rather than from GetNumKeys.
                        if (OptionsProviderAPI.GetKeys(m_Handle, num, nameRefs, out num) == SkpResult.ERROR_NONE)
                        {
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
