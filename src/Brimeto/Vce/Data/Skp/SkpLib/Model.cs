using Brimeto.Vce.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brimeto.Vce.Data.Skp.SkpLib
{
    // model is container of Geometry
    // It has multiple scenes and components
    // SUModelRef
    // All Model can have at max 1 thread
    // Even if SDK support resuing model object by multiple thread.
    // ALL of the model read/write call should be single threaded.
    // If model is modified, it won't be automatically saved to post to server.
    // We need to track the change ourselves.
    internal class Model : SKPObject, IDisposable
    {
        // internal ctor for testing...
        internal Model(IntPtr handle)
        {
            // Takes over a handle that already exists; Dispose will release it.
            m_Handle = handle;
        }

        public Model()
        {
            // The create result is not checked; if it fails the handle stays zero and IsValid is
            // false.
            ModelAPI.Create(out m_Handle);
        }

        // Adds materials to the model
        // Only new materials will be added to the model.
        // Use GetMaterials api to find newly added materials.
        // Material handles referenced by current objects must have valid handle
        // and SDK doesn't expect them to be removed anyway.
        public void AddMaterials(Material[] materials)
        {
            List<IntPtr> handles = new List<IntPtr>();
            for (int i = 0; i < materials.Length; i++)
            {
                // Wrappers with a zero handle are skipped instead of being handed to the SDK.
                if (materials[i].IsValid)
                {
                    handles.Add(materials[i].Handle);
                }
            }

            // When nothing is valid the SDK is not called at all.
            if (handles.Count > 0)
            {
                ModelAPI.AddMaterials(m_Handle, (uint)handles.Count, handles.ToArray());
            }
        }

        // Gets the materials assigned to the model
        public Material[] GetMaterials()
        {
            uint num;
            if (ModelAPI.GetNumMaterials(m_Handle, out num) == SkpResult.ERROR_NONE)
            {
                IntPtr[] materialsArray = new IntPtr[num];
                // The array is sized from the first count; a zero count from either call gives an
                // empty array.
                if (ModelAPI.GetMaterials(m_Handle, num, materialsArray, out num) == SkpResult.ERROR_NONE && num > 0)
                {
                    List<Material> mats = new List<Material>();
                    foreach (var item in materialsArray)
                    {
                        mats.Add(new Material(item));
                    }
                    return mats.ToArray();
                }
            }
            return new Material[] { };
        }

        // Adds scenes to the model.
        // Only new scenes will be added, model's existing scene cann't be changed.
        // use AddMatchPhotoScene
        // Any scene which is being rendered in current
        // camera view
        public void AddScenes(Scene[] scenes)
        {
            List<IntPtr> handles = new List<IntPtr>();
            for (int i = 0; i < scenes.Length; i++)
            {
                if (scenes[i].IsValid)
                {
                    handles.Add(scenes[i].Handle);
                }
            }

            if (handles.Count > 0)
            {
                ModelAPI.AddScenes(m_Handle, (uint)handles.Count, handles.ToArray());
            }
        }

        // Adds MatchPhotoScene to Model.
        // From SDK
        // A match photo scene captures the entire ValnoTec environment, not just the geometry & camera position.
        // This includes shadows, styles, etc.. The underlying preview must not be destroyed while the scene is alive.
        // You should add the scene even if you plan to manually delete it.
        // This way your plugin would expire before deleting the image.
        // By default match photo scenes do not include the model or hidden entities.
        // You can use SUSceneSetUseHiddenLayers() or SUSceneAddHiddenEntity() to configure your scene.
        // Camera: camera to use
        public Scene AddMatchPhotoScene(string imagePath, Camera camera, string sceneName)
        {
            IntPtr sceneRef = IntPtr.Zero;

            // The result is not checked, so on failure the returned Scene may wrap a zero handle;
            // check IsValid.
            var result1 = ModelAPI.AddMatchPhotoScene(m_Handle, UTF8Marshaler.ToBytes(imagePath), camera.Handle, UTF8Marshaler.ToBytes(sceneName), out sceneRef);
            return new Scene(sceneRef);
        }

        // returns the scenes added to the model.
        public Scene[] GetScenes()
        {
            uint num;
            if (ModelAPI.GetNumScenes(m_Handle, out num) == SkpResult.ERROR_NONE)
            {
                IntPtr[] scenesArray = new IntPtr[num];
                if (ModelAPI.GetScenes(m_Handle, num, scenesArray, out num) == SkpResult.ERROR_NONE && num > 0)
                {
                    List<Scene> scenes = new List<Scene>();
                    foreach (var item in scenesArray)
                    {
                        scenes.Add(new Scene(item));
                    }
                    return scenes.ToArray();
                }
            }
            return new Scene[] { };
        }

        // Currently active scene.
        // returns null if the call fails
        public Scene ActiveScene
        {
            get
            {
                IntPtr sceneRef = IntPtr.Zero;
                if (ModelAPI.GetActiveScene(m_Handle, out sceneRef) == SkpResult.ERROR_NONE)
                {
                    return new Scene(sceneRef);
                }

                return null;
            }
            set
            {
                // A null value throws here.
                ModelAPI.SetActiveScene(m_Handle, value.Handle);
            }
        }

        // returns null if the call fails
        public Axis ModelAxis
        {
            get
            {
                IntPtr axisRef = IntPtr.Zero;
                if (ModelAPI.GetAxis(m_Handle, out axisRef) == SkpResult.ERROR_NONE)
                {
                    return new Axis(axisRef);
                }

                return null;
            }
        }

        // returns entity for the root.
        // the root group has locations to buildings and their
        // relative transformation. And path to all models.
        // Only way you can generate entity for root entity is
        // by loading Model api.
        public Entities GetRootComponent()
        {
            // A released model returns null without calling the SDK.
            if (m_Handle != IntPtr.Zero)
            {
                IntPtr entityRef = IntPtr.Zero;
                if (ModelAPI.GetEntities(m_Handle, out entityRef) == SkpResult.ERROR_NONE)
                {
                    return new Entities(entityRef);
                }
            }

            return null;
        }

        // Add definitions to model. Successfully added definitions can
        // be used by other component instances.
        // Both ComponentDefinitions and GroupDefinitions should be added individually.
        public void AddComponentDefinitions(ComponentDefinition[] components)
        {
            List<IntPtr> handles = new List<IntPtr>();
            for (int i = 0; i < components.Length; i++)
            {
                if (components[i].IsValid)
                {
                    handles.Add(components[i].Handle);
                }
            }

            if (handles.Count > 0)
            {
                ModelAPI.AddComponentDefinitions(m_Handle, (uint)handles.Count, handles.ToArray());
            }
        }

        // Return definitions that have been added to the model.
        // Any definitions architecture under root group but not added to model
        // will be ignored.
        public ComponentDefinition[] GetComponentDefinitions()
        {
            uint num;
            if (ModelAPI.GetNumComponentDefinitions(m_Handle, out num) == SkpResult.ERROR_NONE)
            {
                // Entries past the count the SDK reports stay zero but are still wrapped, since
                // the loop walks the whole array.
                IntPtr[] edgesArray = new IntPtr[num];
                if (ModelAPI.GetComponentDefinitions(m_Handle, num, edgesArray, out num) == SkpResult.ERROR_NONE && num > 0)
                {
                    List<ComponentDefinition> elements = new List<ComponentDefinition>();
                    foreach (var item in edgesArray)
                    {
                        elements.Add(new ComponentDefinition(item));
                    }

                    return elements.ToArray();
                }
            }

            return new ComponentDefinition[] { };
        }

        //Get the Group definitions which have been added to the model
        public ComponentDefinition[] GetGroupDefinitions()
        {
            uint num;
            if (ModelAPI.GetNumGroupDefinitions(m_Handle, out num) == SkpResult.ERROR_NONE)
            {
                IntPtr[] edgesArray = new IntPtr[num];
                if (ModelAPI.GetGroupDefinitions(m_Handle, num, edgesArray, out num) == SkpResult.ERROR_NONE && num > 0)
                {
                    List<ComponentDefinition> elements = new List<ComponentDefinition>();
                    foreach (var item in edgesArray)
                    {
                        elements.Add(new ComponentDefinition(item));
                    }

                    return elements.ToArray();
                }
            }

            return new ComponentDefinition[] { };
        }

        /// <summary>
        /// Case-insensitive match; if several names match, the last one wins. Definitions that do
        /// not match are disposed here.
        /// </summary>
        public ComponentDefinition FindComponentDefinition(string name)
        {
            ComponentDefinition cmp = null;
            foreach (var item in GetComponentDefinitions())
            {
                if (String.Compare(item.Name, name, true) == 0)
                {
                    cmp = item;
                }
                else
                {
                    item.Dispose();
                }
            }

            return cmp;
        }

        // saves model to file path with version =========== SUModelSaveToFileWithVersion
        public bool SaveFile(string file_path, ModelVersion version)
        {
            // False when the model has already been released or the save fails.
            bool ret = false;
            if (m_Handle != IntPtr.Zero)
            {
                if (ModelAPI.SaveToFileWithVersion(m_Handle, UTF8Marshaler.ToBytes(file_path), version) == SkpResult.ERROR_NONE)
                {
                    ret = true;
                }
            }
            return ret;
        }

        // file loader that loads file and its components
        public static Model CreateModelFromFile(string path)
        {
            IntPtr modelRef;
            SkpResult ret = ModelAPI.CreateFromFile(out modelRef, UTF8Marshaler.ToBytes(path));
            if (ret == SkpResult.ERROR_NONE)
            {
                return new Model(modelRef);
            }

            return null;
        }

        // merges coplaner faces for the model.
        // coplanar faces represent the same surface but with
        // different materials. clients specific.
        public bool MergeCoplanarFaces()
        {
            // True only when the SDK reports no error.
            return (ModelAPI.MergeCoplanarFaces(m_Handle) == SkpResult.ERROR_NONE) ? true : false;
        }

        // logical division of geometry.
        public Layer[] GetLayers()
        {
            uint num;
            if (ModelAPI.GetNumLayers(m_Handle, out num) == SkpResult.ERROR_NONE)
            {
                IntPtr[] edgesArray = new IntPtr[num];
                // Unlike the other getters there is no count check, so a model with no layers
                // gives an empty array here as well.
                if (ModelAPI.GetLayers(m_Handle, num, edgesArray, out num) == SkpResult.ERROR_NONE)
                {
                    List<Layer> elements = new List<Layer>();
                    foreach (var item in edgesArray)
                    {
                        elements.Add(new Layer(item));
                    }

                    return elements.ToArray();
                }
            }

            return new Layer[] { };
        }

        /// <summary>
        /// Case-insensitive, and the last match wins. Layers that do not match are not disposed.
        /// </summary>
        public Layer FindLayer(string name)
        {
            Layer match = null;
            var layers = GetLayers();
            foreach (var item in layers)
            {
                if (String.Compare(name, item.Name, true) == 0)
                {
                    match = item;
                }
            }

            return match;
        }

        public Layer CreateLayer(string name)
        {
            // An existing layer with the same name, ignoring case, is reused rather than
            // duplicated.
            Layer val = FindLayer(name);
            if (val == null)
            {
                IntPtr matRef = IntPtr.Zero;
                if (LayerAPI.Create(out matRef) == SkpResult.ERROR_NONE)
                {
                    // The name is set before the layer is added to the model; the results of both
                    // calls are ignored.
                    LayerAPI.SetName(matRef, UTF8Marshaler.ToBytes(name));
                    ModelAPI.AddLayers(m_Handle, 1, new IntPtr[] { matRef });
                    val = new Layer(matRef);
                }
            }

            return val;
        }

        // returns a camera with zero handle if the call fails
        // camera used for viewing the model.
        // This during load might not be used.
        // use ActiveScene's camera for that purpose
        public Camera Camera
        {
            get
            {
                IntPtr cameraRef = IntPtr.Zero;
                if (ModelAPI.GetCamera(m_Handle, out cameraRef) == SkpResult.ERROR_NONE)
                {
                    return new Camera(cameraRef);
                }

                // Never null; check IsValid on the returned camera.
                return new Camera(IntPtr.Zero);
            }
        }

        // Sets the geographic location of the model.
        // Tokyo Lat/Long : 35.6895, 139.69171
        // Augusta Lat/Long: 33.48, –81.97
        // Topozone Lat/Long: 37.350, -111.9830
        // SeattleLat/Long: 47.6062, -122.3321
        public bool SetGeoReference(double latitude, double longitude, double altitude, bool isZValueCentered, bool isOnOceanFloor)
        {
            bool ret = false;
            if (m_Handle != IntPtr.Zero)
            {
                if (ModelAPI.SetGeoReference(m_Handle, latitude, longitude, altitude, isZValueCentered, isOnOceanFloor) == SkpResult.ERROR_NONE)
                {
                    ret = true;
                }
                else
                {
                    ret = false;
                }
            }
            return ret;
        }

        // returns null if the call fails
        public ShadowInfo ShadowInfo
        {
            get
            {
                IntPtr shadowRef = IntPtr.Zero;
                if (ModelAPI.GetShadowInfo(m_Handle, out shadowRef) == SkpResult.ERROR_NONE)
                {
                    return new ShadowInfo(shadowRef);
                }

                return null;
            }
        }

        // returns null if the call fails
        public OptionsManager OptionsManager 
        {
            get
            {
                IntPtr optRef = IntPtr.Zero;
                if (ModelAPI.GetOptionsManager(m_Handle, out optRef) == SkpResult.ERROR_NONE)
                {
                    return new OptionsManager(optRef);
                }

                return null;
            }
        }

        public ModelUnits Units
        {
            get
            {
                // Meters is the value returned when the call fails.
                ModelUnits unit = ModelUnits.Meters;
                ModelAPI.GetUnits(m_Handle, out unit);
                return unit;
            }
        }

        #region IDisposable Members

        public override void Dispose()
        {
            if (m_Handle != IntPtr.Zero)
            {
                // Only the model releases its native object; the other wrappers shown just clear
                // their handle.
                ModelAPI.Release(ref m_Handle);
            }

            // Cleared afterwards so a second Dispose does nothing.
            m_Handle = IntPtr.Zero;
        }

        #endregion
    }
}
