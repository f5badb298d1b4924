/*
 * Wraps a native attribute dictionary handle so callers can read its name and key list and get or
 * set typed values by key. Keys are sent to the native side as UTF-8 bytes from
 * UTF8Marshaler.ToBytes. Strings coming back pass through a native string object: it is created,
 * filled by the API, read with GetString, and then released in a finally block. Failures come back
 * as empty strings, empty arrays or null rather than exceptions.
 */
using System;

namespace Brimeto.Vce.Data.Skp.SkpLib
{
    class AttributeDictionary : SKPEntity
    {
        internal AttributeDictionary(System.IntPtr handle)
        {
            m_Handle = handle;
        }

        public override IntPtr EntityHandle
        {
            // The entity handle is derived from the dictionary handle on every read rather than
            // stored.
            get { return AttributeDictionaryAPI.ToEntity(m_Handle); }
        }

        public string Name
        {
            get
            {
                System.IntPtr name;
                if (UtilAPI.CreateString(out name) == SkpResult.ERROR_NONE)
                {
                    // The return inside try still runs the finally, so the native string is
                    // released whether GetName succeeds or fails. If CreateString itself fails,
                    // nothing is released and string.Empty is returned.
                    try
                    {
                        if (AttributeDictionaryAPI.GetName(m_Handle, ref name) == SkpResult.ERROR_NONE)
                        {
                            return GetString(name);
                        }
                    }
                    finally
                    {
                        UtilAPI.ReleaseString(ref name);
                    }
                }
                return string.Empty;
            }
        }
        public TypedValue this[String key]
        {
            get
            {
                // A new TypedValue supplies the native handle that GetValue fills. On failure that
                // TypedValue is disposed and null is returned, so callers must check for null.
                TypedValue tvalue = new TypedValue();
                System.IntPtr tv = tvalue.Handle;
                if (AttributeDictionaryAPI.GetValue(m_Handle, UTF8Marshaler.ToBytes(key), ref tv) != SkpResult.ERROR_NONE)
                {
                    tvalue.Dispose();
                    return null;
                }
                return tvalue;
            }
            set
            {
                AttributeDictionaryAPI.SetValue(m_Handle, UTF8Marshaler.ToBytes(key), value.Handle);
                return;
            }
        }

        public string[] Keys
        {
            get
            {
                // The read takes two steps: GetNumKeys gives the count, one native string is
                // created per slot, and then GetKeys fills them and reports in num how many it
                // wrote, which sizes the result. With 3 keys, 3 strings are created and a
                // 3-element array comes back.
                uint num = 0;
                if(AttributeDictionaryAPI.GetNumKeys(m_Handle, out num) == SkpResult.ERROR_NONE)
                {
                    System.IntPtr[] strptrs = new System.IntPtr[num];
                    // Zeroing every slot first lets the finally loop skip slots whose string was
                    // never created, for example when CreateString fails partway and the getter
                    // returns an empty array.
                    for (uint i=0; i< num; i++)
                        strptrs[i] = System.IntPtr.Zero;
                    try
                    {
                        for (uint i = 0; i < num; i++)
                        {
                            SkpResult result;
                            if ((result = UtilAPI.CreateString(out strptrs[i])) != SkpResult.ERROR_NONE)
                                return new string[0];
                        }
                        if(AttributeDictionaryAPI.GetKeys(m_Handle, num, strptrs, out num) == SkpResult.ERROR_NONE)
                        {
                            string[] ret = new string[num];
                            for (uint i = 0; i < num; ++i)
                                ret[i] = GetString(strptrs[i]);
                            return ret;
                        }
                    }
                    finally
                    {
                        for (uint i = 0; i < num; i++)
                        {
                            if (strptrs[i] != IntPtr.Zero)
                            {
                                UtilAPI.ReleaseString(ref strptrs[i]);
                            }
                        }
                    }
                }
                return new string[0];
            }
        }

        public override void Dispose()
        {
            // Only the stored handle is cleared; any call after Dispose passes a zero handle to
            // the native API.
            m_Handle = System.IntPtr.Zero;
        }
    }
}
