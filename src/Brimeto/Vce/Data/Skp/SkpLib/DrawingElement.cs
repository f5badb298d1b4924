using System;
using Brimeto.Vce.Geometry;

namespace Brimeto.Vce.Data.Skp.SkpLib
{
    // Abstract class for Group, Face and Edge
    // Abstract class for 3D entities.
    // Using class instead if struct for drawingelements to make use of IDisposable
    // to release references
    internal abstract class DrawingElement : SKPEntity
    {
        public abstract IntPtr DrawingElementHandle { get; }

        protected DrawingElement()
        {
        }

        // returns null if the operation fails
        // layer property on entity.
        public Layer Layer
        {
            get
            {
                IntPtr layerRef;
                // The out handle is only wrapped when the call reports success; any other result
                // gives null rather than a wrapper around an unset handle.
                if (DrawingElementAPI.GetLayer(DrawingElementHandle, out layerRef) == SkpResult.ERROR_NONE)
                {
                    return new Layer(layerRef);
                }

                return null;
            }
            set
            {
                // A null layer is ignored, so this setter cannot be used to clear the layer.
                if (value != null)
                {
                    DrawingElementAPI.SetLayer(DrawingElementHandle, value.Handle);
                }
            }
        }

        // hidden flag on entity
        public bool HidenFlag
        {
            get
            {
                // Starts at 0 so a failed native call reads as not hidden.
                byte hidenFlag = 0;
                DrawingElementAPI.GetHidden(DrawingElementHandle, out hidenFlag);
                return (hidenFlag != 0);
            }
            set
            {
                DrawingElementAPI.SetHidden(DrawingElementHandle, value);
            }
        }

        // returns null if the operation fails or no material is assigned
        // material assigned to the entity
        public Material Material
        {
            get
            {
                IntPtr matRef = IntPtr.Zero;
                if (DrawingElementAPI.GetMaterial(DrawingElementHandle, out matRef) == SkpResult.ERROR_NONE && matRef != IntPtr.Zero)
                {
                    return new Material(matRef);
                }

                return null;
            }
            set
            {
                // Unlike Layer, a null value is not checked here and dereferencing it throws.
                DrawingElementAPI.SetMaterial(DrawingElementHandle, value.Handle);
            }
        }

        // entity handle of the drawing element
        public override IntPtr EntityHandle
        {
            get
            {
                // Computed on every access from the drawing element handle, so it follows any
                // change to that handle.
                return DrawingElementAPI.ToEntity(DrawingElementHandle);
            }
        }
    }
}
