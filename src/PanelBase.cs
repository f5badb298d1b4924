using System;
using System.Collections.Generic;
using HoloToolkit.Unity;
using UnityEngine;

/// <summary>
/// Base of every panel and dialog: loads a panel prefab from Resources, shows it in front of the
/// viewer and closes it. The child objects below are set in the prefab.
/// </summary>
public class PanelBase : MonoBehaviour
{
    public GameObject ButtonOk;
    public GameObject ButtonCancel;
    public GameObject ButtonClose;
    public GameObject NoButton;
    public GameObject CancelButton;
    public GameObject m_oPanelGraphics;
    public GameObject NormalContent;
    public GameObject LowMemContent;
    public GameObject HeaderArea;
    public GameObject ContentArea;
    public GameObject TitleArea;
    public GameObject TransformButton;
    public GameObject PinButton;
    public GameObject DialogHeader;
    public GameObject m_Panel;
    public GameObject ScrollContent;
    public GameObject BrowserPanel;
    public GameObject m_UserBrowserContent;
    public GameObject m_UserListItem;

    /// <summary>
    /// What _HitTestCursor casts against: the surface mesh, the model (or the mesh behind it), or
    /// UI panels.
    /// </summary>
    public enum HITTEST_TYPE
    {
        Mesh,
        Model,
        UIPanel
    }

    protected HITTEST_TYPE m_nHitTestType = HITTEST_TYPE.UIPanel;

    private bool m_bIsPinned;

    /// <summary>
    /// Raised when PinPanel has pinned the panel.
    /// </summary>
    public event Action PinComplete;

    /// <summary>
    /// Distance in metres from the viewer at which a panel without a parent is shown.
    /// </summary>
    public float m_fShowDistance = 1.5f;

    /// <summary>
    /// Whether the cursor is drawn while it is over this panel.
    /// </summary>
    public bool m_bDrawCursor = true;

    protected Dictionary<string, Action> m_oKeyWords = new Dictionary<string, Action>();

    /// <summary>
    /// Instantiates the panel prefab at the resource path and returns its T component, or null
    /// when the prefab has none. The panel is not shown until ShowPanel.
    /// </summary>
    public static T LoadPanel<T>(string sPrefabResourcePath) where T : PanelBase
    {
        GameObject oPrefab = Resources.Load<GameObject>(sPrefabResourcePath);
        if (oPrefab == null)
        {
            Debug.LogError("Panel prefab not found: " + sPrefabResourcePath);
            return null;
        }
        GameObject oPanelObject = Instantiate(oPrefab);
        return oPanelObject.GetComponent<T>();
    }

    public virtual void Awake()
    {
    }

    public virtual void Start()
    {
    }

    public virtual void Update()
    {
    }

    public virtual void OnDestroy()
    {
    }

    /// <summary>
    /// Registers a spoken keyword and the action it runs.
    /// </summary>
    public void AddKeyWord(string sKeyWord, Action oAction)
    {
        m_oKeyWords[sKeyWord] = oAction;
    }

    public void ShowPanel()
    {
        ShowPanel(null, true);
    }

    public void ShowPanel(bool bBringToTop)
    {
        ShowPanel(null, bBringToTop);
    }

    public void ShowPanel(PanelBase oParent)
    {
        ShowPanel(oParent, true);
    }

    /// <summary>
    /// Activates the panel and places it in front of its parent, or in front of the viewer.
    /// </summary>
    public virtual void ShowPanel(PanelBase oParent, bool bBringToTop)
    {
        gameObject.SetActive(true);
        if (oParent != null)
        {
            transform.position = oParent.transform.position - oParent.transform.forward * 0.05f;
            transform.rotation = oParent.transform.rotation;
        }
        else if (Camera.main != null)
        {
            Transform oCamera = Camera.main.transform;
            transform.position = oCamera.position + oCamera.forward * m_fShowDistance;
            transform.rotation = Quaternion.LookRotation(oCamera.forward, Vector3.up);
        }
        if (bBringToTop)
        {
            transform.SetAsLastSibling();
        }
    }

    public void ShowModal()
    {
        ShowPanel(null, true);
    }

    public void ShowModal(PanelBase oParent)
    {
        ShowPanel(oParent, true);
    }

    /// <summary>
    /// True while the panel is pinned in the room instead of following the viewer.
    /// </summary>
    public bool IsPinned
    {
        get { return m_bIsPinned; }
    }

    /// <summary>
    /// Pins the panel where it is: its tag-along stops, so it stays in the room. Pinning a pinned
    /// panel releases it to follow the viewer again.
    /// </summary>
    public void PinPanel()
    {
        m_bIsPinned = !m_bIsPinned;
        if (m_bIsPinned)
        {
            DisableTagAlong();
            if (PinComplete != null)
            {
                PinComplete();
            }
        }
        else
        {
            EnableTagAlong();
        }
    }

    public void EnableTagAlong()
    {
        SimpleTagalong oTagalong = GetComponent<SimpleTagalong>();
        if (oTagalong != null)
        {
            oTagalong.enabled = true;
        }
    }

    public void DisableTagAlong()
    {
        SimpleTagalong oTagalong = GetComponent<SimpleTagalong>();
        if (oTagalong != null)
        {
            oTagalong.enabled = false;
        }
    }

    /// <summary>
    /// The cursor's hit for a ray, by m_nHitTestType; null when nothing is hit.
    /// </summary>
    protected virtual PRIROVEXRaycastHit? _HitTestCursor(Ray oRay)
    {
        LayerCache oLayers = Singleton<LayerCache>.Instance();
        switch (m_nHitTestType)
        {
            case HITTEST_TYPE.Mesh:
                return RaycastUtils.RayCastMesh(oRay, oLayers.m_nRayCastMaskMesh);
            case HITTEST_TYPE.Model:
                return RaycastUtils.RayCastModel(oRay, oLayers.m_nRayCastMaskModelAndMesh, oLayers.m_nModelLayer);
            default:
                GameObject oHitObject;
                return RaycastUtils.RayCastUiPanel(oRay, oLayers.m_nPanelCursorLayer, out oHitObject);
        }
    }

    /// <summary>
    /// Hides the panel without closing it; ShowPanel shows it again.
    /// </summary>
    public void HidePanel()
    {
        gameObject.SetActive(false);
    }

    /// <summary>
    /// Destroys the panel's object.
    /// </summary>
    public virtual void ClosePanel()
    {
        Destroy(gameObject);
    }
}
