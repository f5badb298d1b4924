/*
 * Singleton that adds an ARCoreMeshConstructor on its own object in Start and forwards render-mode
 * calls to it through ISurfaceMeshConstructor. It also holds the three materials the constructor
 * reads through Instance(). Calls made before Start find no helper and do nothing.
 */
using Brimeto.Core;

using UnityEngine;

public class SurfaceObserverManager : UnitySingleton<SurfaceObserverManager>
{
	public static bool AreMeshesPlanar
	{
		get
		{
			return true;	
		}
	}
    public ISurfaceMeshConstructor m_SRMeshHelper;

    public Material m_oWireFrameMaterial;
    public Material m_oWireFrameSpotlightMaterial;
    public Material m_oOccluionMaterial;
    protected Material m_oCurrentMaterial;

    public void Start()
    {
        // The added component's own Start hides rendering and builds its observer parent.
        m_SRMeshHelper = gameObject.AddComponent<ARCoreMeshConstructor>();
    }


	public void SetRenderMode(
		RenderMaterial nRenderMaterial,
		UpdateRate nUpdateRate)
	{
		if (m_SRMeshHelper != null)
		{
			m_SRMeshHelper.SetRenderMode(nRenderMaterial, nUpdateRate);
		}
	}

	public virtual void SetRenderModeOn()
	{
		if (m_SRMeshHelper != null)
		{
			m_SRMeshHelper.SetRenderMode(RenderMaterial.WireFrame, UpdateRate.Fast);
		}
	}
	public virtual void SetRenderModeOff()
	{
		if (m_SRMeshHelper != null)
		{
			m_SRMeshHelper.SetRenderMode(RenderMaterial.Hidden, UpdateRate.Slow);
		}
	}
	public virtual void SetSpotlightModeOn()
	{
		if (m_SRMeshHelper != null)
		{
			m_SRMeshHelper.SetRenderMode(RenderMaterial.WireFrameSpotlight, UpdateRate.Fast);
		}
	}
}
