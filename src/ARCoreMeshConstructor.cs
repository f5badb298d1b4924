/*
 * Turns ARCore plane detections into Unity plane objects, each with a faded-edge mesh, a matching
 * collider and a particle emitter scaled to the plane's area. Every plane prefab is created under
 * one parent object, so switching render modes shows or hides all planes at once. Each frame,
 * Update registers newly detected planes, rebuilds a mesh only when that plane's boundary polygon
 * changed, and destroys planes whose tracking has stopped. The plane counter in
 * MobilePlaneUtilities picks each plane's color. It is reset whenever the list empties or the
 * observer is created or destroyed.
 */
using System.Collections.Generic;
using Brimeto.Core;
using GoogleARCore;
using System.Linq;
using UnityEngine;
using System;

public partial class ARCoreMeshConstructor : MonoBehaviour, ISurfaceMeshConstructor
{
	/// <summary>
	/// Material chosen by the last SetRenderMode call; Hidden leaves the previous one in place.
	/// </summary>
	protected Material m_oCurrentMaterial;
	/// <summary>
	/// Whether plane visuals are shown; the observer parent's active state follows it, both at
	/// creation and in _UpdateMeshMaterials.
	/// </summary>
	protected bool m_bDrawVisualMeshes = false;
	/// <summary>
	/// Parent of every plane object; hidden or shown with the render mode.
	/// </summary>
	protected GameObject m_oSurfaceObserverGameObject;
	private partial class SurfaceEntry
	{
		public string m_Id;
		public DateTime m_UpdateTime;
		public TrackedPlane m_PlaneAnchor;
		public GameObject m_Surface;
		/// <summary>
		/// Boundary polygon that ARCore fills on each update; it also supplies the area used for
		/// the particle rate.
		/// </summary>
		public List<Vector3> m_MeshVerticies;
		/// <summary>
		/// Copy of the boundary from the last rebuild, compared with the fresh one so unchanged
		/// planes are skipped.
		/// </summary>
		public List<Vector3> m_PreviousMeshVerticies;
	}
	private List<SurfaceEntry> m_oSurfaces = new List<SurfaceEntry>();
	/// <summary>
	/// Indices of entries destroyed this frame, kept as a field and cleared each frame rather than
	/// reallocated.
	/// </summary>
	private List<int> _removedSurfaces = new List<int>();

    private void Start()
    {
        // SetRenderModeOff runs first so m_bDrawVisualMeshes is false when _CreateObserver
        // activates the parent; the parent does not exist yet, so _UpdateMeshMaterials skips it
        // here.
        SetRenderModeOff();
        _CreateObserver();
    }

	/// <summary>
	/// Creates a surface observer.
	/// </summary>
	protected virtual Result _CreateObserver()
	{
		// Any exception while building the parent is returned as a failed Result instead of being
		// thrown; Start does not check the result.
		try
		{
			// Destroy any prior instance of the observer, if one exists.
			m_oSurfaces.Clear();
            MobilePlaneUtilities.ResetPlanesDetected();
            m_oSurfaces = new List<SurfaceEntry>();

			m_oSurfaceObserverGameObject = new GameObject();
			m_oSurfaceObserverGameObject.layer = LayerCache.Instance().m_nSurfaceMeshLayer;
			m_oSurfaceObserverGameObject.transform.parent = this.gameObject.transform;
			m_oSurfaceObserverGameObject.SetActive(m_bDrawVisualMeshes);

			return Result.Success;
		}
		catch (Exception ex)
		{
			return Result.FromException(ex);
		}
	}
	/// <summary>
	/// Computes the polygon area as half the length of the summed cross products of consecutive
	/// vertices, pairing the first vertex with the last. For the square
	/// (0,0,0),(1,0,0),(1,0,1),(0,0,1), two products are (0,1,0), giving (0,2,0) and area 1. An
	/// empty list skips the loop and returns 0.
	/// </summary>
	private float _CalcSurfaceArea(List<Vector3> verticies)
	{
		Vector3 average = Vector3.zero;
		int current = verticies.Count - 1;
		for (int i = 0; i < verticies.Count; current = i++)
		{
			average += Vector3.Cross(verticies[i], verticies[current]);
			
		}

		average *= 0.5f;
		return average.magnitude;
	}

	/// <summary>
	/// Moves the emitter shape to the plane's center height, emits from the plane mesh and sets 50
	/// particles per second per square unit, so the unit square above emits 50. Planes without a
	/// particle system are left alone.
	/// </summary>
	private void _UpdateParticleEffect(SurfaceEntry entry)
	{
		ParticleSystem particleSystem = entry.m_Surface.GetComponentInChildren<ParticleSystem>(true);
		MeshFilter filter = entry.m_Surface.GetComponentInChildren<MeshFilter>(true);
		if (particleSystem != null)
        {
            var shape = particleSystem.shape;
            shape.position = entry.m_PlaneAnchor.CenterPose.position.y * Vector3.up;
            shape.mesh = filter.sharedMesh;
			var emission = particleSystem.emission;
			float surfaceArea = _CalcSurfaceArea(entry.m_MeshVerticies);
			emission.rateOverTime = surfaceArea*50;
        }
	}

	/// <summary>
	/// Both vertex lists must exist before _UpdateEntryMeshIfNeeded, which fills one and compares
	/// it with the other; the first mesh is built right away.
	/// </summary>
	public void AddAnchor(TrackedPlane arPlaneAnchor)
	{
        GameObject surface = Instantiate(Resources.Load<GameObject>("Prefabs/ARCorePlane"), Vector3.zero, Quaternion.identity, m_oSurfaceObserverGameObject.transform);
        MobilePlaneUtilities.ApplyPlaneColor(surface);
		SurfaceEntry newEntry = new SurfaceEntry();
        newEntry.m_PlaneAnchor = arPlaneAnchor;
        newEntry.m_Surface = surface;
        newEntry.m_PreviousMeshVerticies = new List<Vector3>();
        newEntry.m_MeshVerticies = new List<Vector3>();
		m_oSurfaces.Add(newEntry);
		_UpdateEntryMeshIfNeeded(newEntry);
	}

	/// <summary>
	/// On a new entry the previous list is empty, so any non-empty boundary triggers a build, while
	/// an empty boundary stays unbuilt until ARCore reports vertices. Returns true only when the
	/// mesh, collider and emitter were refreshed.
	/// </summary>
	private bool _UpdateEntryMeshIfNeeded(SurfaceEntry entry)
	{
        TrackedPlane _arPlaneAnchor = entry.m_PlaneAnchor;
        _arPlaneAnchor.GetBoundaryPolygon(entry.m_MeshVerticies);
        if (MobilePlaneUtilities.AreVerticesListsEqual(entry.m_MeshVerticies, entry.m_PreviousMeshVerticies))
        {
            return false;
        }

        // Update the stored mesh data.
        entry.m_PreviousMeshVerticies.Clear();
        entry.m_PreviousMeshVerticies.AddRange(entry.m_MeshVerticies);

        // Update the mesh.
		Mesh mesh = entry.m_Surface.GetComponentInChildren<MeshFilter>(true).sharedMesh;
		// A prefab without a mesh gets a new one assigned as sharedMesh, so later rebuilds reuse
		// it in place.
		if (mesh == null)
		{
			entry.m_Surface.GetComponentInChildren<MeshFilter>(true).sharedMesh = mesh = new Mesh();
		}
        // The mesh builder appends its inner ring to the list it is given, so it gets a copy and
        // the boundary stays as it is for the area below.
        MobilePlaneUtilities.UpdateFadedEdgeMesh(mesh, new List<Vector3>(entry.m_MeshVerticies));
		MeshCollider meshCollider = entry.m_Surface.GetComponentInChildren<MeshCollider>(true);
		// The collider shares the render mesh, so physics queries hit the shape that is drawn.
		meshCollider.sharedMesh = mesh;
		_UpdateParticleEffect(entry);
		return true;
	}

	private void DestroyEntry(SurfaceEntry entry)
	{
		Destroy(entry.m_Surface);
	}

	private void UpdateEntry(SurfaceEntry entry)
	{
		if(_UpdateEntryMeshIfNeeded(entry))
		{
			_UpdateParticleEffect(entry);
		}
	} 

	private void Update()
    {
        // Get new trackables
        List<GoogleARCore.TrackedPlane> planes = new List<GoogleARCore.TrackedPlane>();
        // The New filter returns only planes first detected this frame, so each plane is added
        // once.
        Session.GetTrackables<GoogleARCore.TrackedPlane>(planes, GoogleARCore.TrackableQueryFilter.New);
        for (int i = 0; i < planes.Count; i++)
        {
            AddAnchor(planes[i]);
        }

		// Update meshes
		_removedSurfaces.Clear();
        for (int i = 0; i < m_oSurfaces.Count; i++)
        {
			SurfaceEntry entry = m_oSurfaces[i];	
            // Planes in any other state, such as paused, keep their object and mesh unchanged
            // until tracking resumes or stops.
            if (entry.m_PlaneAnchor.TrackingState == TrackingState.Tracking)
            {
                UpdateEntry(entry);
            }
            else if (entry.m_PlaneAnchor.TrackingState == TrackingState.Stopped)
            {
                DestroyEntry(entry);
                _removedSurfaces.Add(i);
            }
        }
		// Indices were collected in ascending order, so removing from the end keeps earlier
		// indices valid: for [1, 3], entry 3 goes first and index 1 still names the right entry.
		for(int i = _removedSurfaces.Count - 1; i >= 0; i--)
		{
			m_oSurfaces.RemoveAt(_removedSurfaces[i]);
		}
		// With no planes left the color cycle restarts at the first color and ArePlanesDetected
		// reads false.
		if(m_oSurfaces.Count == 0)
		{
			MobilePlaneUtilities.ResetPlanesDetected();
		}
	}
	/// <summary>
	/// Keeps active only the visible plane that covers the most screen area and hides the others;
	/// does nothing while visuals are hidden.
	/// </summary>
	private void _UpdateLargestPlane()
	{
		if (m_oSurfaces == null)
		{
			return;
		}

		if (!m_bDrawVisualMeshes)
		{
			return;
		}

		Plane[] camPlanes = GeometryUtility.CalculateFrustumPlanes(Camera.main);

		// Filter out any surfaces that aren't supposed to be active
		// And aren't within our field of view of view
		List<SurfaceEntry> mapped_surfaces = m_oSurfaces.Where((p) =>
		{
			if (p == null || p.m_Surface == null)
				return false;
			var renderer = p.m_Surface.GetComponentInChildren<MeshRenderer>(true);
			if (renderer == null)
				return false;
			var visible = GeometryUtility.TestPlanesAABB(camPlanes, renderer.bounds);

			if(!visible)
				p.m_Surface.SetActive(false);

			return visible;
		}).ToList();

		SurfaceEntry largestPlane = null;
		// Starting below zero lets a plane with zero screen area still be chosen when it is the
		// only candidate.
		float max_area = -1;
		Vector3[] boundCorners = new Vector3[4];
		foreach(SurfaceEntry entry in mapped_surfaces)
		{
			var filter = entry.m_Surface.GetComponentInChildren<MeshFilter>(true);
			var meshBounds = filter.sharedMesh.bounds;

			// These four corners of the local mesh bounds outline a quad across the bounds'
			// diagonal, which matches a flat plane mesh.
			boundCorners[0] = meshBounds.min;
			boundCorners[1] = new Vector3(meshBounds.min.x, meshBounds.min.y, meshBounds.max.z);
			boundCorners[2] = meshBounds.max;
			boundCorners[3] = new Vector3(meshBounds.max.x, meshBounds.max.y, meshBounds.min.z);

			for (int i = 0; i < boundCorners.Length; i++)
			{
				// Corners are projected to screen pixels, clamped to the screen and given zero
				// depth, so only the on-screen part counts.
				boundCorners[i] = Camera.main.WorldToScreenPoint(filter.transform.TransformPoint(boundCorners[i]));
				boundCorners[i].x = Mathf.Clamp(boundCorners[i].x, 0, Camera.main.pixelWidth);
				boundCorners[i].y = Mathf.Clamp(boundCorners[i].y, 0, Camera.main.pixelHeight);
				boundCorners[i].z = 0;
			}

			// The quad is split into two triangles from corner 0; screen corners
			// (0,0),(0,100),(100,100),(100,0) give cross lengths 10000 + 10000, halved to 10000
			// square pixels.
			float area = 0;
			area += Vector3.Cross(boundCorners[1] - boundCorners[0], 
				boundCorners[2] - boundCorners[0]).magnitude;
			area += Vector3.Cross(boundCorners[2] - boundCorners[0],
							boundCorners[3] - boundCorners[0]).magnitude;

			area /= 2;
			if(area > max_area)
			{
				max_area = area;
				largestPlane = entry;
			}
		}

		// Set active the largest plane, and deactivate the rest
		foreach(SurfaceEntry entry in mapped_surfaces)
		{
			if(entry == largestPlane)
			{
				entry.m_Surface.SetActive(true);
			}
			else
			{
				entry.m_Surface.SetActive(false);
			}
		}

	}

    public void StartMapping()
    {
    }

    public void StopMapping()
    {
    }

	public void SetRenderMode(
		RenderMaterial nRenderMaterial,
		UpdateRate nUpdateRate)
	{
		// Wireframe, spotlight and occlusion materials come from the SurfaceObserverManager
		// singleton.
		switch(nRenderMaterial)
		{
			case RenderMaterial.WireFrame:
				m_oCurrentMaterial = SurfaceObserverManager.Instance().m_oWireFrameMaterial;
				m_bDrawVisualMeshes = true;
				break;
			case RenderMaterial.WireFrameSpotlight:
				m_oCurrentMaterial = SurfaceObserverManager.Instance().m_oWireFrameSpotlightMaterial;
				m_bDrawVisualMeshes = true;
				break;
			case RenderMaterial.Occlusion:
				m_oCurrentMaterial = SurfaceObserverManager.Instance().m_oOccluionMaterial;
				m_bDrawVisualMeshes = true;
				break;
			case RenderMaterial.Hidden:
				m_bDrawVisualMeshes = false;
				break;
		}
		_UpdateMeshMaterials();
	}
	/// <summary>
	/// Deactivating the parent hides every plane beneath it without changing each plane's own
	/// active state.
	/// </summary>
	protected void _UpdateMeshMaterials()
	{
		// Update the surface observer game object.
		if (m_oSurfaceObserverGameObject != null)
		{
			m_oSurfaceObserverGameObject.SetActive(m_bDrawVisualMeshes);
		}
	}
	public void SetRenderModeOn()
	{
		SetRenderMode(RenderMaterial.WireFrame, UpdateRate.Fast);
	}
	public void SetRenderModeOff()
	{
		SetRenderMode(RenderMaterial.Hidden, UpdateRate.Slow);
	}
	public void SetSpotlightModeOn()
	{
		SetRenderMode(RenderMaterial.WireFrameSpotlight, UpdateRate.Fast);
	}

	public void OnDestroy()
	{
		DestroyObserver();
	}
	/// <summary>
	/// Destroying the parent removes every plane object under it; nulling the field keeps later
	/// render-mode calls from touching it.
	/// </summary>
	protected virtual void DestroyObserver()
	{
		if (m_oSurfaceObserverGameObject != null)
		{
			// Destroy the observer game object.
			Destroy(m_oSurfaceObserverGameObject);
			m_oSurfaceObserverGameObject = null;
        }
		m_oSurfaces.Clear();
        MobilePlaneUtilities.ResetPlanesDetected();
    }
}
