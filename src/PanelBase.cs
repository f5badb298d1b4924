using System;
using System.Collections.Generic;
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

    /// <summary>
    /// Distance in metres from the viewer at which a panel without a parent is shown.
    /// </summary>
    public float m_fShowDistance = 1.5f;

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
        GameObject oPanelObject = (GameObject)Instantiate(oPrefab);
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
    /// Destroys the panel's object.
    /// </summary>
    public virtual void ClosePanel()
    {
        Destroy(gameObject);
    }
}
