using System;
using System.Text;

namespace Brimeto.Vce.Data.Skp.SkpLib
{
    // wrapper object to be used in all entity calls.
    // All class under SkpLib acts as a wrapper around native handles provided by valnotec dlls.
    // 
    // Many of the Valnotec methods return ValnotecObject instances.
    // These objects must be released using Release method or SDK will report
    // errors and there by leaks.
    // SDK library doesn't have a GetGausObject technique where multiple instances 
    // to same object can generated. Fow e.g. when there are two references 
    // to same object and if first one is released we then end up in
    // SKP_EERR while releasing second reference.
    // Every method that generates a new wrapper object of ValnotecObjects also
    // increments its reference count.
    // The convention to be followed here is this. As this wrapper has IDisposable in effect
    // always call Dispose on the object to free the reference on underlying handle
    //  
    // Release of reference count on every time the object is released
    // the refcount is decremented, and after you have released an object it becomes 
    // invalid and further API calls this releasing that object 
    // will return SKP_ERROR_INVALID_OBJECT_PTR.
    //
    // But there is no explicit way to check if object is valid so
    // we need to be careful here. CAll twice and BOOM.
    //
    // You will frequently create new references to objects with methods like SUModelGetEntities(), 
    // SUEntitiesGetFaces(), SUModelCreateLayer(), etc.
    // Don't assume that the same reference to an object will always be returned.
    // In some cases you might receive the same reference, but in other 
    // cases the SDK dynamically generates new references.
    internal abstract class SKPObject : IDisposable
    {
        protected IntPtr m_Handle = IntPtr.Zero;
        protected SKPObject()
        {
        }

        public IntPtr Handle
        {
            get
            {
                return m_Handle;
            }
        }

        public bool IsValid
        {
            get
            {
                // Zero only means released or never set; a non-zero handle can still be stale.
                return (m_Handle != IntPtr.Zero);
            }
        }

        // destructor of the object. releases reference to object
        public abstract void Dispose();

        // gets the string. must not change coding convention
        // so if you define utf-16 here every string that will be returned
        // must be defined in utf-16.
        protected string GetString(IntPtr string_ref)
        {
            uint len = 0;
            // An empty string or a failed length call both give String.Empty.
            if (UtilAPI.StringGetUTF16Length(string_ref, out len) == SkpResult.ERROR_NONE
                && len > 0)
            {
                // One extra unit is reserved for the terminator the SDK writes.
                StringBuilder buf = new StringBuilder((int)(len + 1));
                uint outlen = 0;
                if (UtilAPI.StringGetUTF16(string_ref, (uint)buf.Capacity, buf, out outlen) ==
                    SkpResult.ERROR_NONE)
                {
                    return buf.ToString();
                }
            }

            return String.Empty;
        }
    }
}
