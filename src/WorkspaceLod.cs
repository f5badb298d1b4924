/*
 * Tracks a LOD level for each UnityInstance, keyed by the instance Guid, and asks the
 * ValnoTecModel to redraw instances whose level changes. The constructor gathers every given
 * instance, builds a box tree over their bounding boxes, and registers the instances the tree
 * returns for a query with an empty plane list at level 0. HandleModelLod moves the single
 * ScaleFactorForLod value according to the smoothed frame rate, clamps it to the model's limits,
 * and runs the update. The update gives every registered instance the truncated ScaleFactorForLod
 * as its level, either on the caller's thread or in a queued task.
 */
using Tekla.Technology.Proto.SimplifiedBimModel;
using UnityEngine;

/// <summary>
/// Update LOD of the triangle meshes.
/// </summary>
using System;
using System.Collections.Generic;
using System.Linq;

#pragma warning disable 618
public partial class WorkspaceLod
{
    /// <summary>
    /// Instances currently in use, exposed through ActiveUnityInstances.
    /// </summary>
    private readonly Dictionary<Guid, UnityInstance> currentSortedUnityInstancesById;
    /// <summary>
    /// Every instance passed to the constructor; level 0 restores entries from here.
    /// </summary>
    private readonly Dictionary<Guid, UnityInstance> baseUnityInstancesById;
    /// <summary>
    /// Maps a tree leaf number to its instance Guid; filled by CreateUnityQuantizedAabbTree.
    /// </summary>
    private readonly Dictionary<int, Guid> unityInstanceIdsByQaabbId;
    /// <summary>
    /// Boxes of the registered instances; the update loop walks this map, so only registered
    /// instances ever change level.
    /// </summary>
    private readonly Dictionary<Guid, AxisAlignedBox3> instanceBoundingBoxesById;
    public readonly Dictionary<Guid, int> currentInstanceLodLevelsById;
    private readonly Dictionary<int, double> accuraciesByLodLevel;
    private ValnoTecModel m_ValnoTecModel;
    /// <summary>
    /// Set for the duration of a queued update so calls made meanwhile return at once.
    /// </summary>
    protected bool m_bMeshTaskRunning;

    public WorkspaceLod(Dictionary<int, List<UnityInstance>> unityInstances, ValnoTecModel model)
    {
        currentSortedUnityInstancesById = new Dictionary<Guid, UnityInstance>();
        baseUnityInstancesById = new Dictionary<Guid, UnityInstance>();
        unityInstanceIdsByQaabbId = new Dictionary<int, Guid>();
        instanceBoundingBoxesById = new Dictionary<Guid, AxisAlignedBox3>();
        currentInstanceLodLevelsById = new Dictionary<Guid, int>();
        this.m_ValnoTecModel = model;
        ScaleFactorForLod = 1;
        UpdateTriangleMeshesLodChangedCount = 0;


        foreach (KeyValuePair<int, List<UnityInstance>> uip in unityInstances)
        {
            foreach (var triangleMesh in uip.Value)
            {
                // Instances are keyed by their Guid, so an instance listed twice is stored once.
                var key = triangleMesh.mUniqueID;
                baseUnityInstancesById[key] = triangleMesh;
            }
        }
        
        // Must run after baseUnityInstancesById is filled, because the tree and
        // unityInstanceIdsByQaabbId are built from it; with no instances it returns null and
        // nothing is registered.
        var unityQuantizedAabbTree = CreateUnityQuantizedAabbTree();
        if (unityQuantizedAabbTree != null) {
            var input = new List<Plane>();
            var candidates = unityQuantizedAabbTree.ClippingPlanesQuery(input);
            foreach (var candidate in candidates)
            {
                var key = unityInstanceIdsByQaabbId[candidate];
                var triangleMesh = baseUnityInstancesById[key];
                currentSortedUnityInstancesById[key] = triangleMesh;
                instanceBoundingBoxesById[key] = triangleMesh.mBoundingBox;
                // Boxes and levels are filled together here, so the worker's level lookup finds
                // every key it iterates.
                currentInstanceLodLevelsById[key] = 0;
            }
        } 
        accuraciesByLodLevel = new Dictionary<int, double>
        {
            // accuracy in meters <lod level>
            {3,     0.1},
            {5,     1},
            {6,     3}            
        };
    }

    /// <summary>
    /// A live view of the dictionary values, so later swaps show through it.
    /// </summary>
    public IEnumerable<UnityInstance> ActiveUnityInstances
    {
        get
        {
            return currentSortedUnityInstancesById.Values;
        }
    }

    public void HandleModelLod()
    {
        var cameraPosition = UnitySingleton<UnifiedCamera>.Instance().GetCameraPosition();
        var cameraForward = UnitySingleton<UnifiedCamera>.Instance().GetCameraForward();
        var cameraUp = UnitySingleton<UnifiedCamera>.Instance().GetCameraGameObject().transform.up;

        // 1 / smoothDeltaTime is the frame rate: below 20 fps the level rises by 30 and a toast is
        // shown, above 750 fps it falls by 5. From 1 at 15 fps it becomes 31, and with a
        // MaxLODLevel of 20 the clamp below brings it down to 20.
        if (1.0f / Time.smoothDeltaTime < 20)
        {
            ScaleFactorForLod += 30;
            ToastPanel.Toast("LOD Set to " + ScaleFactorForLod, Color.white, 2);
            Debug.Log("LOD increased to: " + ScaleFactorForLod);
        }
        else if (1.0f / Time.smoothDeltaTime > 750)
        {
            ScaleFactorForLod -= 5;
            Debug.Log("LOD decreased to: " + ScaleFactorForLod);
        }
        if (ScaleFactorForLod < m_ValnoTecModel.MinLODLevel)
        {
            ScaleFactorForLod = m_ValnoTecModel.MinLODLevel;
        }
        else if (ScaleFactorForLod > m_ValnoTecModel.MaxLODLevel)
        {
            ScaleFactorForLod = m_ValnoTecModel.MaxLODLevel;
        }

        UpdateTriangleMeshesLodPerspective(cameraPosition, cameraForward, cameraUp, Screen.width, Screen.height, UnitySingleton<UnifiedCamera>.Instance().GetFieldOfView());
    }

    public double ScaleFactorForLod { get; set; }

    public TimeSpan UpdateTriangleMeshesLodTimeSpent { get; private set; }

    public int UpdateTriangleMeshesLodChangedCount { get; private set; }


    public void UpdateTriangleMeshesLodPerspective(Vector3 cameraLocation, Vector3 cameraDirection, Vector3 cameraUpVector,
                                                            int viewWidth, int viewHeight, double viewAngle, bool runInSeparateThread = false)
    {
        // A background update already in progress causes this call to be skipped, not queued.
        if (m_bMeshTaskRunning)
        {
            return;
        }
        // The camera state is bundled because the worker takes a single object argument.
        var container = new PerspectiveCameraContainer()
        {
            CameraLocation = cameraLocation,
            CameraDirection = cameraDirection,
            CameraUpVector = cameraUpVector,
            ViewWidth = viewWidth,
            ViewHeight = viewHeight,
            ViewAngle = viewAngle
        };

        if (runInSeparateThread)
        {
            PlatformUtils.QueueTask(() =>
            {
                try
                {
                    // The flag is cleared in finally, so an exception in the worker does not block
                    // later updates.
                    m_bMeshTaskRunning = true;
                    UpdateTriangleMeshesLodPerspectiveWorker(container);
                }
                finally
                {
                    m_bMeshTaskRunning = false;
                }
            });
        }
        else
        {
            UpdateTriangleMeshesLodPerspectiveWorker(container);
        }
    }

    private void UpdateTriangleMeshesLodPerspectiveWorker(object cameraContainer)
    {
        // The whole pass is timed, and the elapsed time is stored in
        // UpdateTriangleMeshesLodTimeSpent when the tester is disposed.
        using (new PerformanceTester(span => UpdateTriangleMeshesLodTimeSpent = span))
        {
            var container = (PerspectiveCameraContainer)cameraContainer;
            var cameraLocation = container.CameraLocation;
            var cameraDirection = container.CameraDirection;
            var cameraUpVector = container.CameraUpVector;
            var viewWidth = container.ViewWidth;
            var viewHeight = container.ViewHeight;
            var viewAngle = container.ViewAngle;
            UpdateTriangleMeshesLodChangedCount = 0;
            var cameraLocationVector = new Vector3(cameraLocation.x, cameraLocation.y, cameraLocation.z);
            foreach (var pair in instanceBoundingBoxesById)
            {
                var triangleMeshId = pair.Key;
                var boundingBox = pair.Value;
                var delta = boundingBox.Center - cameraLocationVector ;
                var distance = delta.magnitude;
                var xModel = distance - boundingBox.Extents.magnitude;
               
                var distanceInMeters = Math.Max((double)xModel, 0.001);
                // Every instance gets the same level, the scale factor truncated toward zero, so
                // 31.7 gives 31.
                var lodLevelToUse = (int)ScaleFactorForLod;

                var currentLodLevel = currentInstanceLodLevelsById[triangleMeshId];
                
                // Only a change of level counts and acts: level 0 puts the base instance back,
                // while any other level hands the current instance to ReDrawInstance.
                if (currentLodLevel != lodLevelToUse)
                {
                    currentInstanceLodLevelsById[triangleMeshId] = lodLevelToUse;
                    UpdateTriangleMeshesLodChangedCount++;
                    if (lodLevelToUse == 0)
                    {
                        currentSortedUnityInstancesById[triangleMeshId] = baseUnityInstancesById[triangleMeshId];
                    }
                    else
                    {
                        m_ValnoTecModel.ReDrawInstance(currentSortedUnityInstancesById[triangleMeshId]);
                    }
                }


            }
        }
    }

    /// <summary>
    /// Converts the half angle from degrees to radians, divides distance by viewSize / tan(half
    /// angle) and multiplies by userScale, then walks the thresholds in dictionary order, returning
    /// the level reached before the first threshold the value is below. With viewSize 1000 and
    /// viewAngle 90, tan(45°) = 1: distance 50 gives 0.05, under 0.1, so level 0; distance 500
    /// gives 0.5, giving level 3; distance 5000 gives 5, past every threshold, so level 6.
    /// </summary>
    private static int CalculateLodLevel(int viewSize, double viewAngle, double distance,  Dictionary<int, double> accuraciesByLodLevel, double userScale)
    {
        
        var halfAngle = viewAngle / 2.0;
        var viewDistance = viewSize / Math.Tan((halfAngle / 360.0) * 2.0 * Math.PI);
        var distanceInPixels = distance / viewDistance;
        distanceInPixels *= userScale;

        var currentLodLevel = 0;
        foreach (var pair in accuraciesByLodLevel)
        {
            var currentAccuracy = pair.Value;

            if (distanceInPixels < currentAccuracy)
            {
                return currentLodLevel;
            }
            currentLodLevel = pair.Key;
        }
        return currentLodLevel;
    }

    private class TriangleMeshId
    {
        private TriangleMeshId(ValnotecEntity buildingEntity, int referenceNumber)
        {
            BuildingEntity = buildingEntity;
            ReferenceNumber = referenceNumber;
        }

        public ValnotecEntity BuildingEntity { get; private set; }

        public int ReferenceNumber { get; private set; }

        /// <summary>
        /// Shared by every caller and only grows, so ids for one entity are numbered 1, 2, 3 across
        /// all meshes ever passed in.
        /// </summary>
        private static readonly Dictionary<ValnotecEntity, int> ReferencesByEntity = new Dictionary<ValnotecEntity, int>();

        public static TriangleMeshId GetNewId(TriangleMesh triangleMesh)
        {
            var currentReferenceCount = 0;
            if (ReferencesByEntity.ContainsKey(triangleMesh.Entity))
            {
                currentReferenceCount = ReferencesByEntity[triangleMesh.Entity];
            }
            ReferencesByEntity[triangleMesh.Entity] = ++currentReferenceCount;
            return new TriangleMeshId(triangleMesh.Entity, currentReferenceCount);
        }
    }

    private QuantizedAxisAlignedBox3Tree CreateQuantizedAabbTree()
    {
        var inputBoxes = new List<InputBox>();

        if (inputBoxes.Count == 0)
        {
            return null;
        }
        var quantizedAabbTree = new QuantizedAxisAlignedBox3Tree(inputBoxes);
        return quantizedAabbTree;
    }


    /// <summary>
    /// Leaf numbers run from 0 in the dictionary's enumeration order and each is recorded with its
    /// Guid; a second call would throw, because Add rejects the leaf numbers already stored.
    /// </summary>
    private QuantizedAxisAlignedBox3Tree CreateUnityQuantizedAabbTree()
    {
       
        var inputBoxes = new List<InputBox>();
        var index = 0;

        foreach (KeyValuePair<Guid, UnityInstance> uip in baseUnityInstancesById)
        {
            var key = uip.Key;
            var unityInstance = uip.Value;
            var boundingBox = unityInstance.mBoundingBox;
            var inputBox = new InputBox { Aabb = (Aabb)boundingBox, Data =  index };
            inputBoxes.Add(inputBox);
            unityInstanceIdsByQaabbId.Add(index++, key);
        }

        if (inputBoxes.Count == 0)
        {
            return null;
        }
        var quantizedAabbTree = new QuantizedAxisAlignedBox3Tree(inputBoxes);
        return quantizedAabbTree;
    }
}
