/*
 * Ties a Unity GameObject's mesh to a tree of SKPEntityNode records. Each record holds a
 * DrawingElement and the triangle indices it owns in the front and back submeshes. Attach,
 * AttachBasic and MergeWithSiblings build or reshape that tree, and each of them ends in
 * RebuildMeshTriangleIndex. That method rewrites the mesh triangles from the active nodes and
 * fills two parallel arrays mapping block start offsets to nodes. HitDrawingElement
 * binary-searches those arrays to turn a raycast triangle index into the chain of DrawingElements
 * from the hit node up to the root. Layer visibility and hide flags from the owning SKPModel set
 * node activity through OnElementVisibilityChanged, while MergeUp and AttemptChildMerge are
 * coroutines that collapse GameObjects into fewer meshes and yield once a stopwatch passes its
 * time budget.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using Brimeto.Vce.Data.Skp.SkpLib;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Material = UnityEngine.Material;
using Mesh = UnityEngine.Mesh;

/// <summary>
/// Per-GameObject state: _elements is the root of the node tree, and the two cache arrays are only
/// filled once RebuildMeshTriangleIndex has run with a mesh and at least one active block.
/// </summary>
public class SKPEntityBehavior : MonoBehaviour
{
    /// <summary>
    /// Default layer name; a node on it, or with an empty layer, inherits the nearest ancestor
    /// layer that is neither empty nor Layer0, both in GetElementRealLayer and in the layer-aware
    /// Traverse.
    /// </summary>
    public const string Layer0 = "Layer0";

    /// <summary>
    /// Negative for Shared ID (indicates multiple components are merged)
    /// </summary>
    public long _id;

    // Records each triangle's original DrawingElement (Hit test)
    private SKPEntityNode[] _mergedTriangleCacheNodes;

    // store the triangle index for searching back
    private int[] _mergedTriangleCache;

    /// <summary>
    /// Root of the node tree; it stays null until Attach or AttachBasic runs, and most methods here
    /// read it without a null check, so one of those must run first.
    /// </summary>
    private SKPEntityNode _elements;

    /// <summary>
    /// Owning model, which supplies layer visibility and the ElementVisibilityChanged event;
    /// AttachBasic does not set it, and while it is null OnElementVisibilityChanged does nothing.
    /// </summary>
    private SKPModel _parent;

    /// <summary>
    /// Cached result of GetElementRealLayer; it is computed once and never reset in this class.
    /// </summary>
    private string _elementRealLayer = null;

    /// <summary>
    /// Id without its sign; a merged shared node carries the negated id of its first element, so an
    /// _id of -42 gives 42.
    /// </summary>
    public long AbsId
    {
        get
        {
            return _id >= 0 ? _id : (-_id);
        }
    }

    /// <summary>
    /// Applies the current layer visibility once the object becomes live, rebuilding the triangle
    /// index only if some node's active flag differs from the computed value.
    /// </summary>
    void Start()
    {
        OnElementVisibilityChanged();
    }

    /// <summary>
    /// Adds the colliders through the UI dispatcher; the inner check uses Unity's overloaded null
    /// test because the object can be destroyed before the queued action runs.
    /// </summary>
    private void SKPLoadComplete()
    {
        MeshFilter mf = GetComponent<MeshFilter>();
        if (mf != null)
            UnitySingleton<UiDispatcher>.Instance().DispatchSingle(() =>
            {
                if (this != null && gameObject != null)
                {
                    gameObject.AddComponent<BoxCollider>();
                    gameObject.AddComponent<SimpleMeshCollider>();
                }
            });
    }

    /// <summary>
    /// Walks up the transform hierarchy until it finds a node whose layer is neither empty nor
    /// Layer0, falling back to Layer0 at the top; the result is cached on every behavior visited
    /// along the way.
    /// </summary>
    private string GetElementRealLayer()
    {
        // Try using cache if available
        if (!string.IsNullOrEmpty(_elementRealLayer))
            return _elementRealLayer;

        if (_elements != null &&
            !string.IsNullOrEmpty(_elements.layer) &&
            _elements.layer != Layer0)
            _elementRealLayer = _elements.layer;
        else
        {
            // Recurses into the parent GameObject's behavior, so a chain of Layer0 objects
            // resolves to the first real layer above them; for example, a Layer0 child under a
            // parent on "Walls" yields "Walls".
            SKPEntityBehavior parentEl = transform.parent.GetComponent<SKPEntityBehavior>();
            if (parentEl != null)
                _elementRealLayer = parentEl.GetElementRealLayer();
            else
                _elementRealLayer = Layer0;
        }

        return _elementRealLayer;
    }

    /// <summary>
    /// Update layer visibility
    /// </summary>
    public void OnElementVisibilityChanged()
    {
        // Unity's overloaded == treats a destroyed component as null, so this guards calls made on
        // a destroyed instance.
        if (this == null || gameObject == null)
        {
            Debug.LogError("OnElementVisibilityChanged on null object");
            return;
        }

        // Without an owning model there is no layer visibility to consult, so no flag changes.
        if (_parent != null)
        {
            bool didChange = false;

            // Starts from this object's resolved layer so that Layer0 nodes inherit it. The
            // callback updates active before the traversal checks it, so children under a node
            // that has just become hidden keep their old flags. They are skipped by the rebuild
            // anyway, because its traversal also stops at inactive nodes.
            Traverse(GetElementRealLayer(),
                            (SKPEntityNode el, string currLayer) =>
                            {
                                // Nodes without a layer or element, such as shared merge
                                // containers (null layer) and AttachBasic roots (no element), keep
                                // their active flag unchanged.
                                if (el.layer != null && el.element != null)
                                {
                                    // A node is shown only when its effective layer is visible and
                                    // its element is not hidden.
                                    bool active = _parent.GetLayerVisibility(currLayer) && !el.element.HidenFlag;
                                    // XOR catches a flip in either direction, and the
                                    // OR-assignment keeps the flag set once any node has changed.
                                    didChange |= (el.active ^ active);
                                    el.active = active;
                                }
                            });

            // Rebuilding rewrites the mesh triangles and refreshes the colliders, so it is skipped
            // when no flag flipped.
            if (didChange)
            {
                RebuildMeshTriangleIndex();
            }
        }
    }

    /// <summary>
    /// Rebuild MeshTriangleIndexForFindingMyElement
    /// is be called when visibility/merging/model updates, 
    /// <remarks>(cannot use the original mesh now, because of the backside material/panel flips)</remarks>
    /// </summary>
    private void RebuildMeshTriangleIndex()
    {
        if (this == null || gameObject == null)
        {
            Debug.LogError("RebuildMeshTriangleIndex on null object");
            return;
        }

        MeshFilter mf = GetComponent<MeshFilter>();
        // An object without a mesh just follows the root node's active flag; both caches are
        // cleared so that HitDrawingElement falls back to the root's element chain.
        if (mf == null)
        {
            _mergedTriangleCache = null;
            _mergedTriangleCacheNodes = null;

            gameObject.SetActive(_elements.active);
            return;
        }

        // The shared mesh is edited in place, so every renderer using this Mesh instance sees the
        // new triangles.
        var m = mf.sharedMesh;


        // Per submesh, these lists hold the start triangle offset of each node's block and the
        // node owning that block, in traversal order.
        List<int>[] newMergedCache = new List<int>[m.subMeshCount];
        List<SKPEntityNode>[] newMergedEntity = new List<SKPEntityNode>[m.subMeshCount];

        // Running triangle count per submesh, which is where the next node's block starts.
        int[] pos = new int[m.subMeshCount];

        var newIndexes = new List<int[]>[m.subMeshCount];
        for (int i = 0; i < m.subMeshCount; i++)
        {
            newIndexes[i] = new List<int[]>();

            newMergedCache[i] = new List<int>();
            newMergedEntity[i] = new List<SKPEntityNode>();
        }

        bool hasElements = false;

        // Depth-first walk over the active nodes with accumulated mirror state; when the
        // accumulated flip is true, the node's indices are passed through
        // SKPModel.GetBackVerticies before being added.
        TraverseWithFlip((SKPEntityNode el, bool isFlipped) =>
        {
            if (!el.active)
                return;
            if (el.triangleIndexesFront != null)
            {
                newIndexes[el.subMeshFront].Add(
                            isFlipped == false ? el.triangleIndexesFront : SKPModel.GetBackVerticies(el.triangleIndexesFront));

                newMergedCache[el.subMeshFront].Add(pos[el.subMeshFront]);
                newMergedEntity[el.subMeshFront].Add(el);

                // Example: a node with 12 front indices adds 4 triangles, so the next block in
                // that submesh starts 4 triangles later.
                pos[el.subMeshFront] += el.triangleIndexesFront.Length / 3;
                hasElements = true;
            }
            // A node with both sides adds two cache entries, one in each submesh, and both point
            // to the same node.
            if (el.triangleIndexesBack != null)
            {
                newIndexes[el.subMeshBack].Add(
                            isFlipped == false ? el.triangleIndexesBack : SKPModel.GetBackVerticies(el.triangleIndexesBack));

                newMergedCache[el.subMeshBack].Add(pos[el.subMeshBack]);
                newMergedEntity[el.subMeshBack].Add(el);
                pos[el.subMeshBack] += el.triangleIndexesBack.Length / 3;
                hasElements = true;
            }
        });


        // The whole GameObject is deactivated when no active node owns triangles, and in that case
        // the mesh is left untouched.
        gameObject.SetActive(hasElements);
        if (!hasElements)
            return;

        int preCacheLength = 0;
        for (int subMesh = 0; subMesh < m.subMeshCount; subMesh++)
        {
            // Concatenates the per-node arrays in traversal order, so triangle k of the submesh
            // belongs to the last block whose start offset is at most k.
            var indexes = SKPModel.GetMergedArray(newIndexes[subMesh]);
            // An empty submesh gets one degenerate triangle of three zero indices, which is why
            // the offset loop below counts it as one triangle.
            if (indexes.Length == 0)
                indexes = new int[3]; 
            m.SetTriangles(indexes, subMesh);

            preCacheLength += newMergedCache[subMesh].Count;
        }
        // Normals and bounds are recomputed because the set of drawn triangles has changed.
        m.RecalculateNormals();
        m.RecalculateBounds();

        // The flattened caches hold one entry per block across all submeshes, ordered first by
        // submesh and then by traversal order.
        _mergedTriangleCache = new int[preCacheLength];
        _mergedTriangleCacheNodes = new SKPEntityNode[preCacheLength];

        int cacheIndex = 0;
        int triOffset = 0;
        // Offsets are shifted into a single triangle numbering in which submesh n follows all the
        // triangles of the earlier submeshes.
        for (int subMesh = 0; subMesh < m.subMeshCount; subMesh++)
        {
            Array.Copy(
                newMergedCache[subMesh].Select(p => p + triOffset).ToArray(), 0,
                _mergedTriangleCache, cacheIndex, newMergedCache[subMesh].Count);

            Array.Copy(
                newMergedEntity[subMesh].ToArray(), 0,
                _mergedTriangleCacheNodes, cacheIndex, newMergedEntity[subMesh].Count);

            // Math.Max counts the placeholder triangle of an empty submesh; for example, submesh 0
            // with 10 triangles followed by an empty submesh 1 makes submesh 2 start at 11.
            triOffset += Math.Max(pos[subMesh], 1);
            cacheIndex += newMergedCache[subMesh].Count;
        }

        // HitDrawingElement maps indices back through SKPTransMesh, so its structure is rebuilt
        // after the mesh changes.
        SKPTransMesh smesh = GetComponent<SKPTransMesh>();
        if (smesh != null)
            smesh.RebuildTree();

        BoxCollider boxCollider = GetComponent<BoxCollider>();
        if (boxCollider != null)
        {
            // Each collider is disabled and re-enabled after the mesh change; SimpleMeshCollider
            // is only toggled when a BoxCollider is also present.
            boxCollider.enabled = false;
            boxCollider.enabled = true;

            SimpleMeshCollider smc = GetComponent<SimpleMeshCollider>();
            if (smc != null)
            {
                smc.enabled = false;
                smc.enabled = true;
            }
        }
    }

    /// <summary>
    /// Pre-order walk that calls forEach on every node it reaches but does not descend below an
    /// inactive node; the root itself is always visited.
    /// </summary>
    private void Traverse(Action<SKPEntityNode> forEach)
    {
        forEach(_elements);
        if (_elements.active)
            Traverse(_elements, forEach);
    }

    private void Traverse(SKPEntityNode pos, Action<SKPEntityNode> forEach)
    {
        if (pos.children == null || pos.children.Length == 0)
            return;

        foreach (var ele in pos.children)
        {
            forEach(ele);
            if (ele.active)
                Traverse(ele, forEach);
        }
    }

    /// <summary>
    /// Layer-aware variant: realLayer is the layer that a Layer0 node inherits, and the root
    /// receives the layer resolved by the caller.
    /// </summary>
    private void Traverse(string realLayer, Action<SKPEntityNode, string> forEach)
    {
        forEach(_elements, realLayer);
        if (_elements.active)
            Traverse(_elements, realLayer, forEach);
    }

    private void Traverse(SKPEntityNode pos, string realLayer, Action<SKPEntityNode, string> forEach)
    {
        if (pos.children == null || pos.children.Length == 0)
            return;

        // At the root this lets the root's own real layer override the value passed in; for deeper
        // nodes the caller has already applied it.
        if (!string.IsNullOrEmpty(pos.layer) && pos.layer != Layer0)
            realLayer = pos.layer;

        foreach (var ele in pos.children)
        {
            string _rl = realLayer;
            // A child on a real layer uses its own layer, while one on Layer0 or empty inherits;
            // for example, a Layer0 child under "Roof" reports "Roof".
            if (!string.IsNullOrEmpty(ele.layer) && ele.layer != Layer0)
                _rl = ele.layer;

            forEach(ele, _rl);
            if (ele.active)
                Traverse(ele, _rl, forEach);
        }
    }

    /// <summary>
    /// The root's hasFlip is ignored, so only descendants contribute to the flip state.
    /// </summary>
    private void TraverseWithFlip(Action<SKPEntityNode, bool> forEach)
    {
        bool rootFlip = false;

        forEach(_elements, rootFlip);
        if (_elements.active)
            TraverseWithFlip(_elements, rootFlip, forEach);
    }

    private void TraverseWithFlip(SKPEntityNode pos, bool flipped, Action<SKPEntityNode, bool> forEach)
    {
        if (pos.children == null || pos.children.Length == 0)
            return;

        foreach (var ele in pos.children)
        {
            // XOR accumulates mirroring, so two flipped ancestors cancel out: true ^ true gives
            // false.
            bool curFlipped = flipped ^ ele.hasFlip;
            forEach(ele, curFlipped);
            if (ele.active)
                TraverseWithFlip(ele, curFlipped, forEach);
        }
    }

    /// <summary>
    /// Visits every node whether active or not, for edits that must reach all index data.
    /// </summary>
    private void TraverseAll(Action<SKPEntityNode> forEach)
    {
        forEach(_elements);
        TraverseAll(_elements, forEach);
    }

    private void TraverseAll(SKPEntityNode pos, Action<SKPEntityNode> forEach)
    {
        if (pos.children == null || pos.children.Length == 0)
            return;

        foreach (var ele in pos.children)
        {
            forEach(ele);
            TraverseAll(ele, forEach);
        }
    }

    /// <summary>
    /// Collects elements from the given node upward until it reaches a node without an element, so
    /// shared merge containers and AttachBasic roots end the chain; null input yields an empty
    /// array.
    /// </summary>
    private DrawingElement[] GetParentElements(SKPEntityNode node)
    {
        List<DrawingElement> elements = new List<DrawingElement>();

        while (node != null && node.element != null)
        {
            elements.Add(node.element);
            node = node.parent;
        }

        return elements.ToArray();
    }


    /// <summary>
    /// Hit testing
    /// </summary>
    internal DrawingElement[] HitDrawingElement(PRIROVEXRaycastHit hitInfo)
    {
        // With no cache (no mesh, or nothing active), the hit falls back to the root's chain.
        if (_mergedTriangleCache == null || _mergedTriangleCache.Length == 0)
            return GetParentElements(_elements);

        // A single block means every triangle belongs to that one node.
        if (_mergedTriangleCache.Length == 1)
            return GetParentElements(_mergedTriangleCacheNodes[0]);

        // The # of triangles of the hit element can be got by hitInfo.triangleIndex.        
        int l = _mergedTriangleCache.Length - 1, f = 0;
        SKPEntityNode foundEl = null;

        // A negative triangle index cannot be resolved, so null is returned.
        int triangleIndex = hitInfo.triangleIndex;
        if (triangleIndex < 0)
            return null;

        // When an SKPTransMesh is present, the raycast index refers to its mesh and is translated
        // back to the numbering built by RebuildMeshTriangleIndex.
        SKPTransMesh ssmTrans = GetComponent<SKPTransMesh>();
        if (ssmTrans != null)
            triangleIndex = ssmTrans.GetOriginalTriangleIndex(triangleIndex);

        // Binary search for the last start offset not above triangleIndex; starts never decrease,
        // because each block adds a non-negative count. Example: with starts [0,4,9] and index 6,
        // middle is 1, 4<=6 and 9>6, so node 1 is found.
        while (f <= l)
        {
            int middle = (l + f) / 2;
            if (_mergedTriangleCache[middle] <= triangleIndex)
            {
                if (middle == _mergedTriangleCache.Length - 1 ||
                    _mergedTriangleCache[middle + 1] > triangleIndex)
                {
                    if (_mergedTriangleCacheNodes[middle] == null)
                    {
                        Debug.LogError("Oops, no entity here");
                        return null;
                    }
                    foundEl = _mergedTriangleCacheNodes[middle];
                    break;
                }
            }
            // When the match test fails, the search narrows toward the side that contains
            // triangleIndex.
            if (triangleIndex < _mergedTriangleCache[middle])
                l = middle - 1;
            else
                f = middle + 1;
        }

        // This is reached, for instance, when the index falls before the first block;
        // GetParentElements then receives null and returns an empty array.
        if (foundEl == null)
            Debug.LogError("Lookup of DrawingElement failed");

        return GetParentElements(foundEl);
    }

    // Called by SKPLoader for decoupling
    internal void AttachBasic(long useId)
    {
        // Root without a DrawingElement; its id comes from the caller, and with no element,
        // visibility updates leave it active.
        _elements = new SKPEntityNode()
        {
            element = null,
            active = true,
            id = useId,
            layer = string.Empty,
            hasFlip = TransformUtils.HasFlipTransform(transform.localScale),
        };

        // Submesh 0 becomes the front side and submesh 1, when present, the back side; any further
        // submeshes get no blocks and are reduced to a placeholder by the rebuild.
        var smf = GetComponent<MeshFilter>();
        if (smf != null)
        {
            _elements.triangleIndexesFront = smf.sharedMesh.GetTriangles(0);
            _elements.subMeshFront = 0;
            if (smf.sharedMesh.subMeshCount > 1)
            {
                _elements.triangleIndexesBack = smf.sharedMesh.GetTriangles(1);
                _elements.subMeshBack = 1;
            }
        }
        // Builds the hit-test cache from the root's indices; AttachToParent only subscribes if
        // _parent was already set, because this method does not set it.
        RebuildMeshTriangleIndex();
        AttachToParent();
    }

    // Called by SKPLoader for decoupling
    internal void Attach(SKPModel model, DrawingElement entity)
    {
        // Node for a single DrawingElement, starting active unless the element is hidden.
        var newNode = new SKPEntityNode
        {
            element = entity,
            active = !entity.HidenFlag,
            id = entity.PersistentOrID,
            layer = entity.Layer.Name,
            hasFlip = TransformUtils.HasFlipTransform(transform.localScale),
        };
        // If a tree already exists, the new node replaces the root but takes over its children,
        // and each child's parent link is pointed at the new node.
        if (_elements != null)
        {
            // The old root's triangle indices are not copied to the new node; this only logs that
            // they existed.
            if (_elements.triangleIndexesFront != null)
                Debug.Log("Attach with triangle data");

            // hint: keep children
            newNode.children = _elements.children;
            SKPEntityNode oldNode = newNode;
            if (oldNode.children != null)
                foreach (var c in oldNode.children)
                    c.parent = oldNode;
            _elements = oldNode;
        }
        else
        {
            _elements = newNode;
            // On the first attach the root owns the whole mesh, with the front from submesh 0 and
            // the back from submesh 1.
            var smf = GetComponent<MeshFilter>();
            if (smf != null)
            {
                _elements.triangleIndexesFront = smf.sharedMesh.GetTriangles(0);
                _elements.subMeshFront = 0;
                if (smf.sharedMesh.subMeshCount > 1)
                {
                    _elements.triangleIndexesBack = smf.sharedMesh.GetTriangles(1);
                    _elements.subMeshBack = 1;
                }
            }
        }
        // _id mirrors the root node's id, which InstFrom uses as its lookup key.
        _id = _elements.id;
        _parent = model;

        RebuildMeshTriangleIndex();
        AttachToParent();
    }

    /// <summary>
    /// Removing the handler before adding it keeps exactly one subscription when this is called
    /// more than once, for example from Attach and then CopyFrom.
    /// </summary>
    private void AttachToParent()
    {
        if (_parent != null)
        {
            _parent.ElementVisibilityChanged -= OnElementVisibilityChanged;
            _parent.ElementVisibilityChanged += OnElementVisibilityChanged;
        }
    }

    // Called by SKPLoader for decoupling
    internal void Attach(SKPModel model, IEnumerable<DrawingElement> entity, int[] triangleIndex)
    {
        // triangleIndex[i] is the first triangle of element i in the mesh, so starts must ascend,
        // and elements must be non-empty because elements[0] is read.
        DrawingElement[] elements = entity.ToArray();

        // Shared container: the negative id marks a merged node, and the null layer keeps
        // visibility updates from touching it.
        _elements = new SKPEntityNode
        {
            element = null,
            id = -elements[0].PersistentOrID,
            active = true,
            layer = null,
            hasFlip = false,
        };

        Mesh m = GetComponent<MeshFilter>().sharedMesh;
        var allFrontTri = m.GetTriangles(0);
        // Without a second submesh, submesh 0 is expected to hold the front triangles followed by
        // the same number of back triangles.
        var allBackTri = m.subMeshCount <= 1 ? null : m.GetTriangles(1);
        // allTriangles is the per-side triangle count: the front length / 3 when a back submesh
        // exists, otherwise half of that; for example, 600 indices in one submesh give 100
        // triangles per side.
        var allTriangles = (allBackTri != null ? allFrontTri.Length : allFrontTri.Length / 2) / 3;

        _elements.children = new SKPEntityNode[elements.Length];
        for (int i = 0; i < elements.Length; ++i)
        {
            var child = (_elements.children[i] = new SKPEntityNode
            {
                element = elements[i],
                active = !elements[i].HidenFlag,
                id = elements[i].PersistentOrID,
                layer = elements[i].Layer.Name,
                parent = _elements,
                hasFlip = false,
            });

            // Element i's count runs to the next element's start, or to allTriangles for the last
            // element; for example, starts [0,40] with 100 triangles give 40 and 60.
            int myTriangles = (
                    (i + 1 == elements.Length) ? allTriangles : triangleIndex[i + 1])
                    - triangleIndex[i];

            child.triangleIndexesFront = new int[myTriangles * 3];
            child.subMeshFront = 0;
            // Copies this element's block from submesh 0, multiplying the triangle start by 3 to
            // get the index offset.
            Array.Copy(allFrontTri, triangleIndex[i] * 3, child.triangleIndexesFront, 0, myTriangles * 3);
            if (allBackTri != null)
            {
                child.subMeshBack = 1;
                child.triangleIndexesBack = new int[myTriangles * 3];
                Array.Copy(allBackTri, triangleIndex[i] * 3, child.triangleIndexesBack, 0, myTriangles * 3);
            }
            else // divide allFrontTri into Front/Back
            {
                // The front and back halves of submesh 0 are packed into one front array: first
                // the element's front block, then its block from the back half, which starts at
                // allTriangles.
                var newArr = new int[myTriangles * 3 * 2];
                Array.Copy(child.triangleIndexesFront, newArr, child.triangleIndexesFront.Length);
                Array.Copy(allFrontTri, (triangleIndex[i] + allTriangles) * 3, newArr, myTriangles * 3, myTriangles * 3);

                child.triangleIndexesFront = newArr;
            }
        }
        // The shared node's negative id becomes _id, so AbsId gives the first element's id.
        _id = _elements.id;
        _parent = model;

        RebuildMeshTriangleIndex();
        AttachToParent();
    }

    // Merge current element into parent
    [DebuggerHidden]
    public IEnumerator MergeUp(Stopwatch _sw = null, float _loadThresholdMS = 30f)
    {
        // Folds this object into its parent. The node tree is rejoined and the mesh is baked with
        // this object's local transform. The object then moves up one level, takes the parent's
        // name, and the parent is destroyed.
        GameObject src = gameObject;
        GameObject tar = transform.parent.gameObject;
        var tarEb = tar.GetComponent<SKPEntityBehavior>();

        // Prefer using parent's hierarchy
        if (_elements.id < 0)
        {
            // A shared node keeps its own children but takes the parent's id, layer, element,
            // active and flip values.
            _elements.id = tarEb._elements.id;
            _elements.layer = tarEb._elements.layer;
            _elements.element = tarEb._elements.element;
            _elements.active = tarEb._elements.active;
            _elements.hasFlip = tarEb._elements.hasFlip;
        }
        else
        {
            // Otherwise this root becomes the only child of the parent's root, replacing any
            // children that root had, and the parent's root becomes this object's root.
            tarEb._elements.children = new[] { _elements };
            _elements.parent = tarEb._elements;

            _elements = tarEb._elements;
        }
        _id = _elements.id;

        var mf = src.GetComponent<MeshFilter>();
        if (mf != null) // Merge mesh
        {
            // new mesh - avoid messing up stream asset caches
            var newMesh = Instantiate(mf.sharedMesh);
            // Yields a frame once the stopwatch passes the budget, then restarts timing; without a
            // stopwatch the coroutine never yields at these points.
            if (_sw != null && _sw.ElapsedMilliseconds > _loadThresholdMS)
            {
                yield return null;
                _sw.Reset();
                _sw.Start();
            }
            newMesh.name = mf.sharedMesh.name;

            // root TRS
            var trs = Matrix4x4.TRS(
                src.transform.localPosition,
                src.transform.localRotation,
                src.transform.localScale);

            // Bakes the local transform into the vertices so the transform can be reset to
            // identity without moving the geometry; for example, a localPosition of (1,0,0) shifts
            // every vertex by +1 in x.
            newMesh.vertices = newMesh.vertices.Select(v => trs.MultiplyPoint3x4(v)).ToArray();
            newMesh.RecalculateNormals(); // Boundbox is weird without re-calculation

            if (_sw != null && _sw.ElapsedMilliseconds > _loadThresholdMS)
            {
                yield return null;
                _sw.Reset();
                _sw.Start();
            }

            newMesh.RecalculateBounds();  // Recalculate bounds has to come after recalculate normal (otherwise cliiping might not as expected)

            if (_sw != null && _sw.ElapsedMilliseconds > _loadThresholdMS)
            {
                yield return null;
                _sw.Reset();
                _sw.Start();
            }

            mf.sharedMesh = newMesh;

            // Material & index have be reset before parenting
            // (otherwise will be affected by parent)
            src.transform.localPosition = Vector3.zero;
            src.transform.localRotation = Quaternion.identity;
            src.transform.localScale = Vector3.one;
        }

        // worldPositionStays true keeps the world pose while the object takes its parent's place
        // under the grandparent, so the parent transform must not be null here.
        src.transform.SetParent(tar.transform.parent, true);
        src.name = tar.name;

        // another coroutine for gc
        yield return UnitySingleton<UiDispatcher>.Instance().StartCoroutine(SKPModel.BkAction(System.GC.Collect));

        // The parent GameObject is destroyed immediately, along with any other children it still
        // has.
        DestroyImmediate(tar);
        if (_sw != null && _sw.ElapsedMilliseconds > _loadThresholdMS)
        {
            yield return null;
            _sw.Reset();
            _sw.Start();
        }
    }



    /// <summary>
    /// Helper to attempt merge all children
    /// </summary>
    public static IEnumerator AttemptChildMerge(GameObject parent,
        Shader transShader,
        Action<bool> onDone = null,
        Stopwatch _sw = null, float _loadThresholdMS = 30f)
    {
        // First-fit bin packing: each count list holds vertices per group and the matching list
        // holds that group's GameObjects, and a child joins the first group it fits into.
        List<int> meshVertsNonTrans = new List<int>();
        List<List<GameObject>> goNonTrans = new List<List<GameObject>>();

        List<int> meshVertsTrans = new List<int>();
        List<List<GameObject>> goTrans = new List<List<GameObject>>();

        // Children without a MeshRenderer are left alone and mark the merge as incomplete.
        bool hasSkippedChildren = false;
        foreach (Transform child in parent.transform)
        {
            MeshRenderer mr = child.GetComponent<MeshRenderer>();
            if (mr == null)
            {
                hasSkippedChildren = true;
                continue;
            }

            bool hasTransMat = false;
            List<int> meshVerts = hasTransMat ? meshVertsTrans : meshVertsNonTrans;
            List<List<GameObject>> go = hasTransMat ? goTrans : goNonTrans;

            bool doesChildFit = false;
            for (int mvi = 0; mvi < meshVerts.Count; ++mvi)
            {
                MeshFilter mf = child.GetComponent<MeshFilter>();
                // A child joins a group only if the combined vertex count stays at or below 65000;
                // for example, with groups at 60000 and 3000, a 6000-vertex child goes into the
                // second.
                if (meshVerts[mvi] + mf.sharedMesh.vertexCount <= 65000) // TriSafeZone
                {
                    meshVerts[mvi] += mf.sharedMesh.vertexCount;
                    go[mvi].Add(mf.gameObject);
                    doesChildFit = true;
                    break;
                }
            }
            // No existing group had room, so the child starts a new one.
            if (!doesChildFit)
            {
                meshVerts.Add(child.GetComponent<MeshFilter>().sharedMesh.vertexCount);
                go.Add(new List<GameObject> { child.GetComponent<MeshFilter>().gameObject });
            }


            if (_sw != null && _sw.ElapsedMilliseconds > _loadThresholdMS)
            {
                yield return null;
                _sw.Reset();
                _sw.Start();
            }
        }

        // Each group becomes one object; _MergeList leaves single-object groups as they are.
        foreach (var goList in goNonTrans)
        {
            _MergeList(goList);

            if (_sw != null && _sw.ElapsedMilliseconds > _loadThresholdMS)
            {
                yield return null;
                _sw.Reset();
                _sw.Start();
            }
        }

        foreach (var goList in goTrans)
        {
            _MergeList(goList);

            if (_sw != null && _sw.ElapsedMilliseconds > _loadThresholdMS)
            {
                yield return null;
                _sw.Reset();
                _sw.Start();
            }
        }

        // Reports true only when no child was skipped and everything landed in a single group.
        if (onDone != null)
            onDone(hasSkippedChildren == false && goTrans.Count + goNonTrans.Count == 1);
    }

    /// <summary>
    /// Instantiates a copy of the first object and restores its non-serialized node state through
    /// InstFrom, since Instantiate leaves those private fields at their defaults. It then
    /// subscribes the copy, merges the rest of the group into it, and destroys the original first
    /// object.
    /// </summary>
    private static void _MergeList(List<GameObject> goList)
    {
        if (goList.Count == 1)
            return;

        GameObject newGo = Instantiate(goList[0]);
        // worldPositionStays false keeps the clone's local transform equal to the original's, and
        // MergeWithSiblings later bakes that transform into the vertices.
        newGo.transform.SetParent(goList[0].transform.parent, /*worldPositionStays*/false);

        var newEb = newGo.GetComponent<SKPEntityBehavior>();
        newEb.InstFrom(goList[0]);
        newEb.AttachToParent();

        newEb.MergeWithSiblings(goList.GetRange(1, goList.Count - 1));
        DestroyImmediate(goList[0]);
    }

    /// <summary>
    /// Gives this behavior its own copy of the tree before index arrays are edited in place, so a
    /// tree shared with a clone is not changed.
    /// </summary>
    private void _DeepCopyElements()
    {
        _elements = _DeepCopyElements(_elements);
    }

    /// <summary>
    /// Recursive copy in which parent links are rebuilt to point into the copy, the DrawingElement
    /// reference is shared, and the returned root's parent is left null.
    /// </summary>
    private static SKPEntityNode _DeepCopyElements(SKPEntityNode src)
    {
        var clone = new SKPEntityNode();
        clone.id = src.id;
        clone.element = src.element;
        clone.layer = src.layer;
        clone.active = src.active;
        clone.subMeshBack = src.subMeshBack;
        clone.subMeshFront = src.subMeshFront;
        clone.hasFlip = src.hasFlip;

        if (src.triangleIndexesFront != null)
            clone.triangleIndexesFront = src.triangleIndexesFront.ToArray();
        if (src.triangleIndexesBack != null)
            clone.triangleIndexesBack = src.triangleIndexesBack.ToArray();

        if (src.children != null)
        {
            clone.children = new SKPEntityNode[src.children.Length];
            for (int i = 0; i < clone.children.Length; i++)
            {
                clone.children[i] = _DeepCopyElements(src.children[i]);
                clone.children[i].parent = clone;
            }
        }
        return clone;
    }

    /// <summary>
    /// Combines the sibling meshes into this object's mesh. Vertices are baked with each object's
    /// local transform and triangle indices are shifted by vertex offset. Submeshes are mapped by
    /// shared material, and the node trees are joined under one shared node.
    /// </summary>
    public void MergeWithSiblings(List<GameObject> siblings)
    {
        MeshFilter[] childMfs = siblings
                                .Select(go => go.GetComponent<MeshFilter>())
                                .ToArray();
        SKPEntityBehavior[] childSmf = siblings
                                .Select(go => go.GetComponent<SKPEntityBehavior>())
                                .ToArray();

        Mesh m = GetComponent<MeshFilter>().sharedMesh;

        // Merge vertex
        int totalVertCount = m.vertexCount;
        foreach (var mf in childMfs)
            totalVertCount += mf.sharedMesh.vertexCount;

        // see if altering the structure after iteration creates problems
        _DeepCopyElements();

        // Vertex order is this mesh first, then each sibling in list order, and channel 0 UVs are
        // appended in the same order.
        Vector3[] vertices = new Vector3[totalVertCount];
        List<Vector3> uvs = new List<Vector3>(totalVertCount);

        // root TRS
        var trsRoot = Matrix4x4.TRS(
            transform.localPosition,
            transform.localRotation,
            transform.localScale);

        Array.Copy(
            m.vertices.Select(v => trsRoot.MultiplyPoint3x4(v)).ToArray(),
            vertices, m.vertexCount);

        List<Vector3> uvsBuff = new List<Vector3>(totalVertCount);
        m.GetUVs(0, uvsBuff);
        uvs.AddRange(uvsBuff);

        // Iterate all children
        int pos = m.vertexCount; // next to write offset in vertices
        for (int childPos = 0; childPos < childMfs.Length; childPos++)
        {
            var childMf = childMfs[childPos];
            var childEb = childSmf[childPos];

            // child TRS
            var trs = Matrix4x4.TRS(
                    childMf.transform.localPosition,
                    childMf.transform.localRotation,
                    childMf.transform.localScale);

            // Vertex data
            Array.Copy(
                childMf.sharedMesh.vertices.Select(v => trs.MultiplyPoint3x4(v)).ToArray(), 0,
                vertices, pos, childMf.sharedMesh.vertexCount);

            uvsBuff.Clear();
            childMf.sharedMesh.GetUVs(0, uvsBuff);
            uvs.AddRange(uvsBuff);

            // Copies the sibling's tree before shifting it, so the sibling's original arrays are
            // left unchanged.
            childEb._DeepCopyElements();
            // Fix triangle indexes in child elements (all need shift offset)
            {
                Action<SKPEntityNode> de = (SKPEntityNode el) =>
                {
                    if (el.triangleIndexesFront != null)
                        for (int i = 0; i < el.triangleIndexesFront.Length; i++)
                        {
                            // Shifts indices by the number of vertices written before this
                            // sibling; for example, if this mesh has 100 vertices and the first
                            // sibling 50, the second sibling's indices grow by 150.
                            el.triangleIndexesFront[i] += pos;
                            if (el.triangleIndexesBack != null)
                            {
                                el.triangleIndexesBack[i] += pos;
                            }
                        }
                };
                childEb.TraverseAll(de);
            }
            pos += childMf.sharedMesh.vertexCount;
        }

        // No submesh triangles are set here; RebuildMeshTriangleIndex writes them from the nodes'
        // index arrays.
        Mesh newMesh = new Mesh();
        newMesh.vertices = vertices;
        newMesh.SetUVs(0, uvs);

        // Reset root container's transformation
        transform.localPosition = Vector3.zero;
        // The transform is reset because its TRS is already baked into the vertices.
        transform.localScale = Vector3.one;
        transform.localRotation = Quaternion.identity;

        // Merge Materials         
        Dictionary<Material, int> matSubMeshMap = new Dictionary<Material, int>();
        {
            // This renderer's materials keep their slots, and each sibling node's submesh is
            // remapped to the slot of its material, with a new slot added for each unseen
            // material. Example: with own materials [A,B], a sibling submesh using B becomes 1 and
            // one using C becomes 2. If a material appears twice here, its later slot wins.
            Material[] mats = GetComponent<MeshRenderer>().sharedMaterials;
            for (int mi = 0; mi < mats.Length; ++mi)
                matSubMeshMap[mats[mi]] = mi;

            foreach (var ebChild in childSmf)
            {
                Material[] ebMats = ebChild.GetComponent<MeshRenderer>().sharedMaterials;
                ebChild.TraverseAll((SKPEntityNode el) =>
                {
                    if (el.triangleIndexesFront != null)
                    {
                        Material mat = ebMats[el.subMeshFront];
                        if (matSubMeshMap.ContainsKey(mat))
                            el.subMeshFront = matSubMeshMap[mat];
                        else
                            el.subMeshFront = matSubMeshMap[mat]
                                          = matSubMeshMap.Count;
                    }
                    if (el.triangleIndexesBack != null)
                    {
                        Material mat = ebMats[el.subMeshBack];
                        if (matSubMeshMap.ContainsKey(mat))
                            el.subMeshBack = matSubMeshMap[mat];
                        else
                            el.subMeshBack = matSubMeshMap[mat]
                                          = matSubMeshMap.Count;
                    }
                });
            }
            {
                // cache the map into parent's materials
                Material[] newmats = new Material[matSubMeshMap.Count];
                // Rebuilds the material array from the map so that slot i holds the material
                // mapped to i.
                foreach (var kv in matSubMeshMap)
                    newmats[kv.Value] = kv.Key;

                GetComponent<MeshRenderer>().sharedMaterials = newmats;
                // The submesh count matches the material count, and slots with no blocks receive a
                // placeholder triangle during the rebuild.
                newMesh.subMeshCount = newmats.Length; // some submeshes might be empty
                // A negative id marks a shared node from an earlier merge, whose children array is
                // extended; otherwise a new shared node wraps this root and the siblings.
                if (_elements.id < 0)
                {
                    // The main SKPEntityNode is already a shared node
                    // Just append
                    var newChildren = new SKPEntityNode[_elements.children.Length + childSmf.Length];
                    Array.Copy(_elements.children, newChildren, _elements.children.Length);
                    int cpos = _elements.children.Length;
                    foreach (var ebChild in childSmf)
                    {
                        newChildren[cpos++] = ebChild._elements;
                        ebChild._elements.parent = _elements;
                    }
                    _elements.children = newChildren;
                }
                else
                {
                    // Create a shared node before putting children in it
                    var meshElements = new SKPEntityNode
                    {
                        id = -_elements.id,
                        layer = null,
                        element = null,
                        active = true,
                        hasFlip = false,
                    };

                    // This root goes first, so its blocks come before the siblings' blocks in the
                    // traversal order the rebuild uses.
                    var newChildren = new SKPEntityNode[1 + childSmf.Length];
                    newChildren[0] = _elements;
                    _elements.parent = meshElements;

                    int cpos = 1;
                    foreach (var ebChild in childSmf)
                    {
                        newChildren[cpos++] = ebChild._elements;
                        ebChild._elements.parent = meshElements;
                    }
                    meshElements.children = newChildren;
                    _elements = meshElements;
                }

                // Commit changes in mesh data to make visible changes
                GetComponent<MeshFilter>().sharedMesh = newMesh;
                // Requires a MeshCollider on this object.
                GetComponent<MeshCollider>().sharedMesh = newMesh;

                // The rebuild writes the triangles for every submesh from the merged tree and
                // refreshes the hit-test caches.
                RebuildMeshTriangleIndex();

                // Destory after all operations (e.g. copying) are done
                foreach (var child in siblings)
                    DestroyImmediate(child);
            }
        }
    }

    /// <summary>
    /// Unsubscribes so the model's event no longer references this component, and drops the
    /// references to the tree and the caches.
    /// </summary>
    private void OnDestroy()
    {
        if (_parent != null)
            _parent.ElementVisibilityChanged -= OnElementVisibilityChanged;

        _parent = null;
        _elements = null;
        _mergedTriangleCacheNodes = null;
        _mergedTriangleCache = null;
    }

    /// <summary>
    /// Use instead of instantiate to construct a new SKPEB 
    /// </summary>
    public void InstFrom(GameObject original)
    {
        // Maps ids to behaviors in the original hierarchy; Distinct keeps the first behavior for
        // each id, so ToDictionary does not throw on duplicates.
        var cmp = new SKPEntityBehaviorComparer();
        Dictionary<long, SKPEntityBehavior> lib = original.GetComponentsInChildren<SKPEntityBehavior>().Distinct(cmp)
            .ToDictionary(o => o._id);

        // Each behavior in this copy finds its counterpart by _id, which Instantiate carries over
        // as a public field; an id missing from the original throws KeyNotFoundException.
        foreach (var v in GetComponentsInChildren<SKPEntityBehavior>())
            v.CopyFrom(lib[v._id]);
    }

    /// <summary>
    /// Deep-copies the node tree but shares the hit-test arrays with the original, so those arrays
    /// still reference the original's nodes until the next rebuild.
    /// </summary>
    private void CopyFrom(SKPEntityBehavior orig)
    {
        _elements = _DeepCopyElements(orig._elements);
        _mergedTriangleCache = orig._mergedTriangleCache;
        _mergedTriangleCacheNodes = orig._mergedTriangleCacheNodes;
        _parent = orig._parent;

        AttachToParent();
    }

    /// <summary>
    /// Compares behaviors by _id only; used to drop behaviors that share an id before the lookup is
    /// built.
    /// </summary>
    public class SKPEntityBehaviorComparer : IEqualityComparer<SKPEntityBehavior>
    {
        public bool Equals(SKPEntityBehavior x, SKPEntityBehavior y)
        {
            return x._id == y._id;
        }

        public int GetHashCode(SKPEntityBehavior obj)
        {
            return obj._id.GetHashCode();
        }
    }

    /// <summary>
    /// One node per DrawingElement or shared merge container; the front and back arrays hold
    /// vertex-index triples within submeshes subMeshFront and subMeshBack.
    /// </summary>
    private class SKPEntityNode
    {
        public DrawingElement element;
        /// <summary>
        /// Current visibility; traversals other than TraverseAll skip the subtree below an inactive
        /// node.
        /// </summary>
        public bool active;

        /// <summary>
        /// Negative for shared merge containers.
        /// </summary>
        public long id;
        public string layer;
        public int[] triangleIndexesFront;
        public int[] triangleIndexesBack;
        public int subMeshFront;
        public int subMeshBack;

        public SKPEntityNode[] children;
        /// <summary>
        /// Back link that GetParentElements follows to walk up toward the root.
        /// </summary>
        public SKPEntityNode parent;
        /// <summary>
        /// Set at attach time from localScale by TransformUtils.HasFlipTransform; TraverseWithFlip
        /// XORs it along the path from the root.
        /// </summary>
        public bool hasFlip;
    }
}
