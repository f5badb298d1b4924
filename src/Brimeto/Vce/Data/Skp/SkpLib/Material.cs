/*
 * Wraps a native material, either from an existing handle or newly created with an optional name,
 * and reads and writes its name, color, type, opacity settings and texture. Every property goes
 * straight to the native material, with no caching. Name uses the same temporary native string
 * pattern as Group and Layer. Dispose only clears the handle, without a release call.
 */
using System;

namespace Brimeto.Vce.Data.Skp.SkpLib
{
    internal class Material : SKPEntity
    {
        internal Material(IntPtr material_handle)
        {
            m_Handle = material_handle;
        }

        /// <summary>
        /// Creates the native material first, because the Name setter writes through m_Handle; it
        /// then names the material only when name is non-empty.
        /// </summary>
        public Material(string name)
        {
            MaterialAPI.Create(out m_Handle);
            if (!String.IsNullOrEmpty(name))
            {
                Name = name;
            }
        }

        public string Name
        {
            get
            {
                // Released in finally on every path; the getter returns String.Empty when the
                // string cannot be created or the name cannot be read.
                IntPtr s;
                if (UtilAPI.CreateString(out s) == SkpResult.ERROR_NONE)
                {
                    try
                    {
                        if (MaterialAPI.GetName(m_Handle, ref s) == SkpResult.ERROR_NONE)
                        {
                            return GetString(s);
                        }
                    }
                    finally
                    {
                        UtilAPI.ReleaseString(ref s);
                    }
                }
                return String.Empty;
            }
            set
            {
                if (String.IsNullOrEmpty(value))
                    return;
                MaterialAPI.SetName(m_Handle, UTF8Marshaler.ToBytes(value));
            }
        }

        public System.Drawing.Color Color
        {
            get
            {
                SkpColor color;
                if (MaterialAPI.GetColor(m_Handle, out color) == SkpResult.ERROR_NONE)
                {
                    // The native color is passed through BrimetoColor.GetKnownColor, so a known
                    // named color may come back in place of a plain ARGB value.
                    return Graphics.BrimetoColor.GetKnownColor(System.Drawing.Color.FromArgb(color.alpha, color.red, color.green, color.blue));
                }
                // Color.Empty marks a failed native read and does not compare equal to any color
                // built with FromArgb.
                return System.Drawing.Color.Empty;
            }
            set
            {
                // Only red, green and blue are taken from value; alpha is always written as 255,
                // so value.A is never stored.
                SkpColor skpColor = new SkpColor()
                {
                    red = value.R,
                    green = value.G,
                    blue = value.B,
                    alpha = 255
                };

                MaterialAPI.SetColor(m_Handle, ref skpColor);
            }
        }

        public MaterialType Type
        {
            get
            {
                MaterialType type;
                MaterialAPI.GetType(m_Handle, out type);
                return type;
            }
            set
            {
                MaterialAPI.SetType(m_Handle, value);
            }
        }

        public bool UseOpacity
        {
            get
            {
                // The native byte counts as true when it is non-zero; the setter passes a bool.
                Byte usage;
                MaterialAPI.GetUseOpacity(m_Handle, out usage);
                return usage != 0;
            }
            set
            {
                MaterialAPI.SetUseOpacity(m_Handle, value);
            }
        }

        public double Opacity
        {
            get
            {
                double opacity;
                MaterialAPI.GetOpacity(m_Handle, out opacity);
                return opacity;
            }
            set
            {
                MaterialAPI.SetOpacity(m_Handle, value);
            }
        }

        public Texture Texture
        {
            get
            {
                IntPtr texture = IntPtr.Zero;
                // A wrapper is returned whenever the call succeeds, even if the handle is zero,
                // unlike Face.FrontMaterial; the getter returns null only on failure.
                if (MaterialAPI.GetTexture(m_Handle, out texture) == SkpResult.ERROR_NONE)
                {
                    return new Texture(texture);
                }
                return null;
            }
            set
            {
                // value.Handle is read directly, so assigning null throws NullReferenceException.
                MaterialAPI.SetTexture(m_Handle, value.Handle);
            }
        }

        public override IntPtr EntityHandle
        {
            get { return MaterialAPI.ToEntity(m_Handle); }
        }

        public override void Dispose()
        {
            m_Handle = IntPtr.Zero;
        }
    }
}
