using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The entity information tool: a tap on the model picks the part under the finger and lists its
/// details. In a collaboration session the others are shown the same part.
/// </summary>
public class EntityInfoTab : TabItemBase
{
    public Text Instructions;
    public RectTransform DetailList;

    private BrunoModelHolder _modelHolder;

    /// <summary>
    /// The tool has started and can take a hit.
    /// </summary>
    public bool IsReady { get; private set; }

    void Awake()
    {
        TabTitle = SM.T("Info", "Title text saying this section shows information on a part of the model");
    }

    void Start()
    {
        IsReady = true;
    }

    public void Attach(BrunoModelHolder modelHolder)
    {
        _modelHolder = modelHolder;
    }

    /// <summary>
    /// Empties the detail list and shows the instructions again.
    /// </summary>
    public void ReloadTabs()
    {
        DetailList.Clear();
        DetailList.sizeDelta = new Vector2(DetailList.sizeDelta.x, 0f);
        Instructions.text = SM.T("Tap a part of the model to see its details.");
        Instructions.gameObject.SetActive(true);
    }

    public void HideInstructions()
    {
        Instructions.gameObject.SetActive(false);
    }

    void Update()
    {
        if (_modelHolder == null || !UnitySingleton<InputManager>.Instance().IsSelectDetected() || UnitySingleton<CursorManager>.Instance().IsUIHit)
        {
            return;
        }
        Ray oRay = UnitySingleton<InputManager>.Instance().GetCurrentRay();
        PRIROVEXRaycastHit? oHit = RaycastUtils.RayCastModel(oRay, LayerMask.GetMask("Model"), Singleton<LayerCache>.Instance().m_nModelLayer);
        if (oHit == null)
        {
            return;
        }
        LoadHit(oHit.Value);

        // The others see the part the ray from a point above the face to the face strikes; both
        // points are given in the model's own space.
        BrunoPhotonSessionManager oSession = UnitySingleton<BrunoCollaborationManager>.Instance().SessionMgr;
        if (oSession != null && UnitySingleton<BrunoCollaborationManager>.Instance().IsJoined)
        {
            Transform oModel = _modelHolder.GetModel().GetRootGameObject().transform;
            Vector3 oOnFace = oModel.InverseTransformPoint(oHit.Value.point);
            Vector3 oAbove = oModel.InverseTransformPoint(oHit.Value.point + oHit.Value.normal * 0.1f);
            oSession.ShowEntityInfo(_EntityID(oHit.Value), oOnFace, oAbove);
        }
    }

    /// <summary>
    /// Lists the details of the part the hit struck.
    /// </summary>
    public void LoadHit(PRIROVEXRaycastHit oHit)
    {
        HideInstructions();
        DetailList.Clear();
        List<KeyValuePair<string, string>> oItems = new List<KeyValuePair<string, string>>();
        oItems.Add(new KeyValuePair<string, string>(SM.T("Name"), oHit.transform.name));
        SKPEntityBehavior oEntity = oHit.transform.GetComponentInParent<SKPEntityBehavior>();
        if (oEntity != null)
        {
            oItems.Add(new KeyValuePair<string, string>(SM.T("Entity"), oEntity._id.ToString()));
        }
        Vector3 oPoint = _modelHolder != null ? _modelHolder.GetModel().GetRootGameObject().transform.InverseTransformPoint(oHit.point) : oHit.point;
        oItems.Add(new KeyValuePair<string, string>(SM.T("Position"), string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:F3}, {1:F3}, {2:F3}", oPoint.x, oPoint.y, oPoint.z)));
        EntityInfoAttributeTab.AddScrollListItems(oItems, DetailList);
    }

    private static long? _EntityID(PRIROVEXRaycastHit oHit)
    {
        SKPEntityBehavior oEntity = oHit.transform.GetComponentInParent<SKPEntityBehavior>();
        return oEntity != null ? oEntity._id : (long?)oHit.transform.gameObject.GetInstanceID();
    }
}
