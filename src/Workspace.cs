/*
 * Holds the entities, their triangle meshes, a map from entity id to linked GameObjects, and a
 * bounding-box tree over the meshes used for picking. HitTestBuildingEntitiesPerspective turns a
 * screen position into a world ray, asks the tree for candidate mesh indexes, skips hidden or
 * ghosted entities, and ray-tests each candidate's triangles to keep the nearest hit. The tree is
 * built only when SetTriangleMeshes is called with initialSet true, and its leaf data are
 * positions in triangleMeshes. Later calls that replace the list must therefore keep the same
 * order and count for those positions to stay valid.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Tekla.Technology.Proto.SimplifiedBimModel;

/// <summary>
/// The Workspace class contains Valnotec entities and Triangle Meshes.
/// The same entities can have one or more Triangle Meshes depending on material and LOD settings.
/// Both can be changed independently from each other.
/// </summary>
using UnityEngine;

#pragma warning disable 618

public partial class Workspace
{
    private readonly List<ValnotecEntity> valnotecEntities;


    private List<TriangleMesh> triangleMeshes;

    /// <summary>
    /// Null until SetTriangleMeshes runs with initialSet true and at least one mesh; until then
    /// picking returns null.
    /// </summary>
    private QuantizedAxisAlignedBox3Tree quantizedAabbTree;

    /// <summary>
    /// Maps EntityID to the GameObjects linked through LinkEntityObject.
    /// </summary>
    private Dictionary<int, List<GameObject>> entityObjects;

    /// <summary>
    /// Leaves entityObjects unset, so the GameObject link and lookup methods need a Workspace built
    /// with the parameterless constructor.
    /// </summary>
    public Workspace(IEnumerable<ValnotecEntity> valnotecEntities)
    {
        this.valnotecEntities = new List<ValnotecEntity>(valnotecEntities);
        triangleMeshes = new List<TriangleMesh>();
        quantizedAabbTree = null;
    }

    public Workspace()
    {
        valnotecEntities = new List<ValnotecEntity>();
        entityObjects = new Dictionary<int, List<GameObject>>();
        triangleMeshes = new List<TriangleMesh>();
        quantizedAabbTree = null;
    }

    public ICollection<ValnotecEntity> ValnotecEntities
    {
        get
        {
            return valnotecEntities;
        }
    }

    public ICollection<TriangleMesh> TriangleMeshes
    {
        get
        {
            return triangleMeshes;
        }
    }

    /// <summary>
    /// The first link for an id creates a one-item list and also adds the entity to
    /// ValnotecEntities; a later call with the same id only logs, so this method links one
    /// GameObject per id.
    /// </summary>
    public void LinkEntityObject(ValnotecEntity oEntity, GameObject oGameObject)
    {
        if (!this.entityObjects.ContainsKey(oEntity.EntityID))
        {
            List<GameObject> ls;
            ls = new List<GameObject>();
            ls.Add(oGameObject);
            this.entityObjects.Add(oEntity.EntityID, ls);
            this.ValnotecEntities.Add(oEntity);
        }
        else
        {
            Debug.Log("Duplicate link creation attempted for entity: " + oEntity.EntityID + " to GameObject: " + oGameObject.name);
            
        }
    }

    public List<GameObject> FindGameObject(ValnotecEntity oEntity)
    {
        return FindGameObjectByID(oEntity.EntityID);
    }

    /// <summary>
    /// Returns the stored list itself, so callers share it, or a new empty list for an unknown id.
    /// </summary>
    public List<GameObject> FindGameObjectByID(int entityID)
    {
        if (this.entityObjects.ContainsKey(entityID))
        {
            List<GameObject> ls;
            ls = this.entityObjects[entityID];
            return ls;
        }
        else
        {
            List<GameObject> ls;
            ls = new List<GameObject>();
            return ls;
        }
    }

    /// <summary>
    /// Builds a tab-indented text block with entity and mesh counts, plus vertex and triangle
    /// totals summed over every mesh, where each Indexes entry counts as one triangle.
    /// </summary>
    public string DumpStats()
    {
        var stringBuilder = new System.Text.StringBuilder();

        stringBuilder.Append("BimModel:\n");
        stringBuilder.Append("\tEntities:\t");
        stringBuilder.Append(valnotecEntities.Count);
        stringBuilder.Append("\n\tTriMeshes:\t");
        stringBuilder.Append(triangleMeshes.Count);

        var countVertices = 0;
        var countTriangles = 0;

        foreach (var triangleMesh in triangleMeshes)
        {
            countVertices += triangleMesh.Vertices.Count;
            countTriangles += triangleMesh.Indexes.Count;
        }
        stringBuilder.Append("\n\t\tTriangles:\t");
        stringBuilder.Append(countTriangles);
        stringBuilder.Append("\n\t\tVertices:\t");
        stringBuilder.Append(countVertices);
        stringBuilder.Append("\n");
        return stringBuilder.ToString();
    }

    public BuildingEntityHitTestContext HitTestBuildingEntitiesPerspective(Vector3 cameraLocation, Vector3 cameraDirection, Vector3 cameraUpVector,
                                                                               float viewPositionX, float viewPositionY, int viewSizeX, int viewSizeY, float viewAngle, Presentation presentation)
    {
        if (quantizedAabbTree == null)
        {
            return null;
        }

        var cameraLocationToUse = new Vector3(cameraLocation.x, cameraLocation.y, cameraLocation.z);
        var cameraDirectionNorm = new Vector3(cameraDirection.x, cameraDirection.y, cameraDirection.z);
        // Direction and up are normalized first, so the ray built from them is oriented by the
        // screen offsets alone.
        var ray = CameraToPositionPerspective(cameraLocationToUse, cameraDirectionNorm.normalized, 
            new Vector3(cameraUpVector.x, cameraUpVector.y,cameraUpVector.z).normalized, viewPositionX, viewPositionY, viewSizeX, viewSizeY, viewAngle);

        ValnotecEntity hitEntity = null;
        Vector3 hitPosition = new Vector3();
        float minimumDistance = float.MaxValue;
        // Candidates are indexes into triangleMeshes, taken from the Data values assigned in
        // CreateQuantizedAabbTree.
        var candidates = quantizedAabbTree.RayQuery(ray);
        foreach (var candidate in candidates)
        {
            var triangleMesh = triangleMeshes[candidate];
            if (triangleMesh == null)
            {
                continue;
            }

            // Entities marked Hidden or Ghost cannot be picked; entities missing from Filterings,
            // or any entity when presentation is null, are tested normally.
            if (presentation != null && presentation.Filterings.ContainsKey(triangleMesh.Entity))
            {
                if (presentation.Filterings[triangleMesh.Entity] == Filtering.Hidden || presentation.Filterings[triangleMesh.Entity] == Filtering.Ghost)
                {
                    continue;
                }
            }

            float distance;
            // The strict comparison keeps the earlier candidate when two meshes are hit at the
            // same distance.
            if (HitTestTriangleMesh(ray, triangleMesh, out distance) && distance < minimumDistance)
            {
                minimumDistance = distance;
                hitEntity = triangleMesh.Entity;
                // Unity's Ray stores a normalized direction, so the ray parameter is a world
                // distance and this gives the world hit point.
                hitPosition = ray.origin + (minimumDistance * ray.direction);
            }
        }

        return hitEntity != null ? new BuildingEntityHitTestContext(hitEntity, new Vector3(hitPosition.x, hitPosition.y, hitPosition.z)) : null;
    }

    /// <summary>
    /// Always copies the given meshes into a new list, but rebuilds the tree only when initialSet
    /// is true.
    /// </summary>
    public void SetTriangleMeshes(IEnumerable<TriangleMesh> currentTriangleMeshes, bool initialSet = false)
    {
        triangleMeshes = new List<TriangleMesh>(currentTriangleMeshes);
        if (initialSet)
        {
            quantizedAabbTree = CreateQuantizedAabbTree(triangleMeshes);
        }
    }

    /// <summary>
    /// Takes the min and max of the local vertices and then shifts both by the mesh origin; a mesh
    /// with no vertices yields a box with min at float.MaxValue and max at float.MinValue plus the
    /// origin.
    /// </summary>
    public static AxisAlignedBox3 CalculateAabb(TriangleMesh triangleMesh)
    {
        var min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
        var max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
        foreach (var vertex in triangleMesh.Vertices)
        {
            var currentMax = new Vector3(vertex.X, vertex.Y, vertex.Z);
            min = Vector3.Min(min, currentMax);
            max = Vector3.Max(max, currentMax);
        }
        min += new Vector3(triangleMesh.Origin.x, triangleMesh.Origin.y, triangleMesh.Origin.z);
        max += new Vector3(triangleMesh.Origin.x, triangleMesh.Origin.y, triangleMesh.Origin.z);
        return new AxisAlignedBox3(min, max);
    }

    /// <summary>
    /// Instead of moving every vertex to world space, the ray origin is moved into mesh-local
    /// space; the direction is unchanged, so the ray parameter stays a world distance. Returns the
    /// smallest parameter over all hit triangles, and distanceToHit stays float.MaxValue on a miss.
    /// </summary>
    private static bool HitTestTriangleMesh(Ray ray, TriangleMesh triangleMesh, out float distanceToHit)
    {
        var triangles = new Triangle3[triangleMesh.Indexes.Count];
        int i = 0;
        foreach (var triangleIndexes in triangleMesh.Indexes)
        {
            var p0 = new Vector3(triangleMesh.Vertices[triangleIndexes.I0].X,triangleMesh.Vertices[triangleIndexes.I0].Y,triangleMesh.Vertices[triangleIndexes.I0].Z);
            var p1 = new Vector3(triangleMesh.Vertices[triangleIndexes.I1].X, triangleMesh.Vertices[triangleIndexes.I1].Y, triangleMesh.Vertices[triangleIndexes.I1].Z);
            var p2 = new Vector3(triangleMesh.Vertices[triangleIndexes.I2].X, triangleMesh.Vertices[triangleIndexes.I2].Y, triangleMesh.Vertices[triangleIndexes.I2].Z);

            triangles[i++] = new Triangle3(p0, p1, p2);
        }

        var isHit = false;
        distanceToHit = float.MaxValue;
        var originWorld = new Vector3(triangleMesh.Origin.x,triangleMesh.Origin.y,triangleMesh.Origin.z);
        var workingRay = new Ray(ray.origin-originWorld, ray.direction);
        foreach (var triangle in triangles)
        {
            var ri = new IntersectionRay3Triangle3(workingRay, triangle);
            if (ri.Find())
            {
                isHit = true;
                if (ri.RayParameter < distanceToHit)
                {
                    distanceToHit = ri.RayParameter;
                }
            }
        }
        return isHit;
    }

    private static Ray CameraToPositionPerspective(Vector3 cameraLocation, Vector3 cameraDirection, Vector3 cameraUpVector,
                                                float viewPositionX, float viewPositionY, int viewSizeX, int viewSizeY, float viewAngle)
    {
        // The viewAngle is in degrees and spans the view height; viewDistance is the
        // eye-to-image-plane distance in pixels, so with viewSizeY 1000 and viewAngle 90, tan(45°)
        // = 1 and viewDistance = 500.
        var viewAngleRadian = viewAngle / 180f * (float)System.Math.PI;
        var viewDistance = ((float)viewSizeY / 2f) / Mathf.Tan((viewAngleRadian / 2.0f));
        var viewDeltaX = viewPositionX - ((float)viewSizeX / 2);
        var viewDeltaY = viewPositionY - ((float)viewSizeY / 2);
        // With direction (0,0,1) and up (0,1,0), Unity's Cross gives (-1,0,0); the pixel at the
        // view centre has zero deltas and yields a ray along cameraDirection.
        var right = Vector3.Cross(cameraDirection, cameraUpVector);

        var ray = new Ray(cameraLocation, (cameraDirection * viewDistance + right * viewDeltaX + cameraUpVector * viewDeltaY).normalized);
        return ray;
    }

    /// <summary>
    /// Each mesh's world box becomes a leaf whose Data is its position in the list, matching the
    /// triangleMeshes[candidate] lookup during picking; returns null when there are no meshes.
    /// </summary>
    private static QuantizedAxisAlignedBox3Tree CreateQuantizedAabbTree(IEnumerable<TriangleMesh> triangleMeshes)
    {
        var inputBoxes = new List<InputBox>();
        var index = 0;

        foreach (var triangleMesh in triangleMeshes)
        {
            var boundingBox = CalculateAabb(triangleMesh);
            var inputBox = new InputBox { Aabb = (Aabb)boundingBox, Data = index++ };
            inputBoxes.Add(inputBox);
        }

        if (inputBoxes.Count == 0)
        {
            return null;
        }

        var quantizedAabbTree = new QuantizedAxisAlignedBox3Tree(inputBoxes);
        return quantizedAabbTree;
    }
}
