/*
 * Switches which Tango surface objects are active: either the point cloud listener with the mesh
 * surface, or the live plane detector. The choice follows the mapping type and the requested
 * render mode. Start fetches these objects from the TangoHelper singleton, then re-applies the
 * current type through the property setter, which switches every object off. SetRenderMode later
 * re-runs the same switch with enable set to true for wireframe, spotlight and occlusion, or to
 * false for hidden. While occlusion mode is on, requests to hide are ignored.
 */
using UnityEngine;
					
public partial class TangoSurfaceMapper : MonoBehaviour, ISurfaceMeshConstructor 
{
	private CustomPointCloudListener m_TangoPointCloud;
	private ARGUIController m_livePlaneDetector;
	private GameObject m_meshSurface;
	private TangoSurfaceMappingType m_SurfaceConstructionType;
	private bool occlusionEnabled;
	
	public TangoSurfaceMappingType SurfaceConstructionType {
        get { return m_SurfaceConstructionType; }
        // Assigning a type switches every object off for every type, and only SetRenderMode
        // switches objects on. The setter relies on Start having fetched the objects.
        set { SwitchSRMeshTechnique (value, false); }
    }

	public void Start()
	{
		m_TangoPointCloud = UnitySingleton<TangoHelper>.Instance().pointCloudHelper;
		m_livePlaneDetector = UnitySingleton<TangoHelper>.Instance().ARCloudHelper;
		m_meshSurface = UnitySingleton<TangoHelper>.Instance().meshSurface;

		// Puts the point cloud object on the surface mesh layer kept in LayerCache.
		m_TangoPointCloud.gameObject.layer = Singleton<LayerCache>.Instance().m_nSurfaceMeshLayer;
        
		//Turn off the meshing
        SurfaceConstructionType = m_SurfaceConstructionType;
	}

    /// <summary>
    /// The enable flag only reaches the objects that belong to the type. The plane detector stays
    /// off in meshing mode, and kTangoADF switches all three off whatever enable is. Any other
    /// value only stores the type.
    /// </summary>
    private void SwitchSRMeshTechnique(TangoSurfaceMappingType type, bool enable)
    {
        m_SurfaceConstructionType = type;
        if (m_SurfaceConstructionType == TangoSurfaceMappingType.kTangoMeshing) {
			m_TangoPointCloud.gameObject.SetActive(enable);
			m_meshSurface.gameObject.SetActive (enable);
			m_livePlaneDetector.gameObject.SetActive(false);

        } else if (m_SurfaceConstructionType == TangoSurfaceMappingType.kTangoPointCloud)
        {
			m_TangoPointCloud.gameObject.SetActive(false);
			m_meshSurface.gameObject.SetActive (false);
			m_livePlaneDetector.gameObject.SetActive(enable);

        }else if(m_SurfaceConstructionType == TangoSurfaceMappingType.kTangoADF)
        {
            m_TangoPointCloud.gameObject.SetActive(false);
            m_meshSurface.gameObject.SetActive(false);
            m_livePlaneDetector.gameObject.SetActive(false);
        }
    }

	public void StartMapping()
	{
	}

	public void StopMapping()
	{
	}

	public void SetRenderMode(RenderMaterial nRenderMaterial, UpdateRate nUpdateRate)
	{
		// The three visible materials lead to the same switch, so the stored mapping type alone
		// decides what becomes visible.
		switch(nRenderMaterial)
		{
            case RenderMaterial.WireFrame:
                SwitchSRMeshTechnique(m_SurfaceConstructionType, true);
                break;

            case RenderMaterial.WireFrameSpotlight:
                SwitchSRMeshTechnique(m_SurfaceConstructionType, true);
                break;

            case RenderMaterial.Occlusion:
                SwitchSRMeshTechnique(m_SurfaceConstructionType, true);
                break;

			case RenderMaterial.Hidden:
				// While occlusion mode is on, hiding is skipped and the objects keep their current
				// state.
				if (occlusionEnabled)
					return;
				
                SwitchSRMeshTechnique(m_SurfaceConstructionType, false);
                break;

            default:
				break;
		}
	}

	public void SetRenderModeOff()
	{
		if (occlusionEnabled)
			return;
		
		SetRenderMode(RenderMaterial.Hidden, UpdateRate.Slow);		
	}

	public void SetRenderModeOn()
	{
		SetRenderMode(RenderMaterial.WireFrame, UpdateRate.Fast);		
	}

    public void SetSpotlightModeOn()
    {
        SetRenderMode(RenderMaterial.WireFrameSpotlight, UpdateRate.Fast);
    }
    
	/// <summary>
	/// Only stores the flag and changes no object now; it takes effect on the next hide request.
	/// </summary>
	public void SetOcclusionMode(bool bEnable)
	{
		occlusionEnabled = bEnable;		
	}
	
	public bool IsOcclusionModeEnabled()
	{
		return occlusionEnabled;
	}

	/// <summary>
	/// Meshing drives the point cloud listener and mesh surface, PointCloud drives the live plane
	/// detector, and ADF drives neither.
	/// </summary>
	public enum TangoSurfaceMappingType
	{
		kTangoMeshing = 0,
		kTangoPointCloud = 1,
		kTangoADF = 2,
	}
}
