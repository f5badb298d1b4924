/*
 * Wraps a native scene handle, either taken from another call or created new, and exposes its
 * name, camera, visibility flags, layers and hidden entities. Boolean flags are read as a native
 * byte in which any non-zero value means true, and their result codes are ignored. List properties
 * ask the native side for a count, allocate a handle array of that size, fetch into it and wrap
 * each handle, returning an empty array on failure. Dispose only clears the stored handle and
 * makes no native release call.
 */
using System;

namespace Brimeto.Vce.Data.Skp.SkpLib
{
    // represents snapshot of model visualization properties which are 
    // stored namely on Camera, hidden geometry, layer visibility, ...
    internal class Scene : SKPEntity
    {
        // used for testing purpose
        internal Scene(IntPtr scene_handle)
        {
            // Takes over an existing handle without creating a native scene, as Model and
            // FromHandle do when wrapping references they receive.
            m_Handle = scene_handle;
        }

        public Scene()
        {
            // Creates a new native scene whose handle this wrapper holds; the result code is not
            // checked.
            SceneAPI.Create(out m_Handle);
        }

        // name of the scene
        public string Name
        {
            get
            {
                IntPtr strRef;
                // The name is read through a temporary native string, which the finally block
                // releases whether or not GetName succeeds; any failure gives String.Empty.
                if (UtilAPI.CreateString(out strRef) == SkpResult.ERROR_NONE)
                {
                    try
                    {
                        if (SceneAPI.GetName(m_Handle, ref strRef) == SkpResult.ERROR_NONE)
                        {
                            return GetString(strRef);
                        }
                    }
                    finally
                    {
                        UtilAPI.ReleaseString(ref strRef);
                    }
                }

                return String.Empty;
            }
            set
            {
                // Null or empty names are ignored, which leaves the current name unchanged.
                if (String.IsNullOrEmpty(value) == false)
                {
                    SceneAPI.SetName(m_Handle, UTF8Marshaler.ToBytes(value));
                }
            }
        }

        // returns a camera with zero handle if the call fails
        public Camera Camera
        {
            get
            {
                IntPtr cameraRef = IntPtr.Zero;
                if (SceneAPI.GetCamera(m_Handle, out cameraRef) == SkpResult.ERROR_NONE)
                {
                    return new Camera(cameraRef);
                }

                // On failure this returns a Camera that wraps a zero handle instead of null, so
                // callers test IsValid rather than checking for null.
                return new Camera(IntPtr.Zero);
            }
        }

        public override IntPtr EntityHandle
        {
            get
            {
                // Converts the scene handle into its generic entity handle, which the ID and type
                // queries in SKPEntity use.
                return SceneAPI.ToEntity(m_Handle);
            }
        }

        public bool UseHiddenLayers
        {
            get
            {
                byte val;
                SceneAPI.GetUseHiddenLayers(m_Handle, out val);
                return (val != 0);
            }
            set
            {
                SceneAPI.SetUseHiddenLayers(m_Handle, value);
            }
        }

        public bool UseCamera
        {
            get
            {
                byte val;
                SceneAPI.GetUseCamera(m_Handle, out val);
                return (val != 0);
            }
            set
            {
                SceneAPI.SetUseCamera(m_Handle, value);
            }
        }

        public int SceneFlags
        {
            get
            {
                int flags;
                // Flags pass through as a raw int; the result code is ignored, so a failed read
                // still returns whatever the out parameter holds.
                SceneAPI.GetFlags(m_Handle, out flags);
                return flags;
            }
            set
            {
                SceneAPI.SetFlags(m_Handle, value);
            }
        }

        public bool UseRenderingOptions
        {
            get
            {
                byte val;
                SceneAPI.GetUseRenderingOptions(m_Handle, out val);
                return (val != 0);
            }
            set
            {
                SceneAPI.SetUseRenderingOptions(m_Handle, value);
            }
        }

        public bool IncludeInAnimation
        {
            get
            {
                byte val;
                SceneAPI.GetIncludeInAnimation(m_Handle, out val);
                return (val != 0);
            }
            set
            {
                SceneAPI.SetIncludeInAnimation(m_Handle, value);
            }
        }

        public Layer[] Layers
        {
            get
            {
                uint layerCount = 0;
                if (SceneAPI.GetNumLayers(m_Handle, out layerCount) == SkpResult.ERROR_NONE)
                {
                    IntPtr[] layerArray = new IntPtr[layerCount];
                    for (uint i = 0; i < layerCount; i++)
                    {
                        layerArray[i] = IntPtr.Zero;
                    }

                    // The second call writes into layerCount the number of layers it actually
                    // returned, and the result array is sized from that number. For example, a
                    // count of 3 allocates three slots and, on success, gives three Layer
                    // wrappers.
                    if (SceneAPI.GetLayers(m_Handle, layerCount, layerArray, out layerCount) == SkpResult.ERROR_NONE)
                    {
                        Layer[] layers = new Layer[layerCount];
                        for (uint i = 0; i < layerCount; i++)
                        {
                            layers[i] = new Layer(layerArray[i]);
                        }

                        return layers;
                    }
                }

                return new Layer[] { };
            }
        }

        public SKPEntity[] HiddenEntities
        {
            get
            {
                uint entCount = 0;
                if (SceneAPI.GetNumHiddenEntities(m_Handle, out entCount) == SkpResult.ERROR_NONE)
                {
                    IntPtr[] entArr = new IntPtr[entCount];
                    for (uint i = 0; i < entCount; i++)
                    {
                        entArr[i] = IntPtr.Zero;
                    }

                    if (SceneAPI.GetHiddenEntities(m_Handle, entCount, entArr, out entCount) == SkpResult.ERROR_NONE)
                    {
                        SKPEntity[] lst = new SKPEntity[entCount];
                        for (uint i = 0; i < entCount; i++)
                        {
                            // FromHandle picks the wrapper class from the entity's native type, so
                            // the array can hold faces, groups, layers and other kinds side by
                            // side.
                            lst[i] = FromHandle(entArr[i]);
                        }

                        return lst;
                    }
                }

                return new Layer[] { };
            }
        }

        // Adds layer to the scene. This can influence which geometry shows up in capture.
        public void AddLayer(Layer layer)
        {
            // The layer's handle is passed directly, so a null layer throws NullReferenceException
            // before the native call.
            SceneAPI.AddLayer(m_Handle, layer.Handle);
        }

        // Removes layer from the scene. This can influence which geometry shows up in capture.
        public void RemoveLayer(Layer layer)
        {
            SceneAPI.RemoveLayer(m_Handle, layer.Handle);
        }

        // Removes all layers from the scene. This can influence which geometry shows up in capture.
        public void ClearLayers()
        {
            SceneAPI.ClearLayers(m_Handle);
        }

        // Called before this scene is used to capture an image
        public void Activate()
        {
            SceneAPI.Activate(m_Handle);
        }

        #region IDisposable Members

        public override void Dispose()
        {
            m_Handle = IntPtr.Zero;
        }

        #endregion
    }        
}
