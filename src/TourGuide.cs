/*
 * Shows one-time tutorial overlays: a guide box with a message and lines to target UI elements, or
 * a single action tooltip. Each tip id is stored in RoomSettings so it is shown only once.
 * ShowGuide marks a tip as seen as soon as it opens, while a tooltip is marked only when
 * DismissActionTooltip reports that the action was taken. The Mobile prefab variant is used when
 * EmbeddedHelper.IsEmbedded is true. A guide closes through OnGotIt, or on any finger release when
 * RequireGotIt is false; both wait for the release, then destroy the guide and raise OnClose.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public partial class TourGuide : MonoBehaviour 
{
    public bool RequireGotIt = true;
	public Text Instructions;
	public RectTransform GuideBox;
	/// <summary>
	/// The marker each attention point is made from.
	/// </summary>
	public GameObject AttentionTemplate;
    public event Action OnClose;

    public RectTransform rectTransform { get { return transform as RectTransform; } }

    /// <summary>
    /// Holds the one action tooltip on screen; showing a new tooltip replaces it.
    /// </summary>
    static TourGuide _activeTooltip;
    /// <summary>
    /// Marks every TourGuideTip value as done, so no guide or tooltip appears again.
    /// </summary>
    public static void MarkTourGuideDone()
    {
        foreach (TourGuideTip tourGuideTip in Enum.GetValues(typeof(TourGuideTip)))
        {
            Singleton<RoomSettings>.Instance().SetTourGuideState(tourGuideTip.ToString(), true);
        }
    }

	/// <summary>
	/// A tip that was already seen still calls onClose at once, so callers can chain on it.
	/// attention needs at least one element: the first one supplies the canvas, and the centre is
	/// divided by the count.
	/// </summary>
	public static void ShowGuide(TourGuideTip id, Vector3 centerPtOffset, string message, bool requireGotIt, Action onClose, params RectTransform[] attention)
    {
        if (Singleton<RoomSettings>.Instance().GetTourGuideState(id.ToString()))
        {
            if (onClose != null) onClose();
            return;
        }
        // The tip is marked as seen before it is displayed, so it counts as shown even if it never
        // closes through Got it.
        Singleton<RoomSettings>.Instance().SetTourGuideState(id.ToString(), true);

	    var guideObj = Resources.Load<GameObject>(string.Format("Prefabs/TourGuide/TourGuide{0}", EmbeddedHelper.IsEmbedded ? "Mobile" : string.Empty));
        var guide = Instantiate(guideObj);
	    TourGuide ret = guide.GetComponent<TourGuide>();
	    // The guide stays inactive until it has been positioned, so it does not appear in the
	    // wrong place first.
	    ret.gameObject.SetActive(false);
        ret.Instructions.text = message;
        ret.RequireGotIt = requireGotIt;
        Transform parent = attention[0].GetComponentInParent<Canvas>().transform;
        ret.transform.SetParent(parent, false);

        if (onClose != null)
        {
            ret.OnClose += onClose;
        }

        UnitySingleton<UiDispatcher>.Instance().Dispatch(() => 
        {
            // The layout bounds are not updated yet on the first dispatch
            UnitySingleton<UiDispatcher>.Instance().Dispatch(() =>
            {
                ret.gameObject.SetActive(true);
                Vector3 middle = Vector3.zero;
                foreach (var attn in attention)
                {
                    middle += attn.position;
                }
                // The guide box is centred on the average of the targets: targets at (100,0,0) and
                // (300,200,0) give (200,100,0), which is then converted to canvas-local space and
                // shifted by centerPtOffset.
                middle *= (1.0f / attention.Length);
                ret.GuideBox.localPosition = parent.InverseTransformPoint(middle) + centerPtOffset;
                ret.SetAttentionPoints(attention);
            });
        });
	}

    /// <summary>
    /// A tooltip is not marked as seen here, so it can come back until DismissActionTooltip is
    /// called with actionTaken true.
    /// </summary>
    public static void ShowActionTooltip(TourGuideTip id, string message, Transform parent)
    {
        if (Singleton<RoomSettings>.Instance().GetTourGuideState(id.ToString()))
        {
            return;
        }

        // Any previous tooltip is destroyed first, whatever id it was shown for.
        _DismissActiveTooltip();

        var tooltipObj = Resources.Load<GameObject>(string.Format("Prefabs/TourGuide/Tooltip{0}", EmbeddedHelper.IsEmbedded ? "Mobile" : string.Empty));
        var tooltip = Instantiate(tooltipObj).GetComponent<TourGuide>();

        tooltip.Instructions.text = message;
        tooltip.RequireGotIt = true;

        tooltip.transform.SetParent(parent, false);
        tooltip.gameObject.SetActive(true);

        _activeTooltip = tooltip;
    }

    /// <summary>
    /// id is used only to record completion; the active tooltip is dismissed whichever id it
    /// belongs to.
    /// </summary>
    public static void DismissActionTooltip(TourGuideTip id, bool actionTaken = false)
    {
        if (_activeTooltip == null)
        {
            return;
        }

        if (actionTaken)
        {
            Singleton<RoomSettings>.Instance().SetTourGuideState(id.ToString(), true);
        }

        _DismissActiveTooltip();
    }

    static void _DismissActiveTooltip()
    {
        if (_activeTooltip != null)
        {
            Destroy(_activeTooltip.gameObject);
            _activeTooltip = null;
        }
    }

    /// <summary>
    /// Creates one marker per target under this guide. Attach must come before SetAttentionTarget
    /// because that call reads this guide's GuideBox.
    /// </summary>
    void SetAttentionPoints(RectTransform[] pts)
    {
        foreach (var pt in pts)
        {
            var obj = Instantiate(AttentionTemplate);
            TourGuideAttention t = obj.GetComponent<TourGuideAttention>();
            t.transform.SetParent(transform, false);
            t.gameObject.SetActive(true);
            t.Attach(this);
            t.SetAttentionTarget(pt);
        }
    }

    void _DoGotIt()
    {
        if (gameObject != null)
        {
            // Destroy takes effect at the end of the frame, so OnClose runs while the guide still
            // exists.
            Destroy(gameObject);
            if (OnClose != null)
            {
                OnClose();
            }
        }
    }

    public void OnGotIt()
    {
        UnitySingleton<UiDispatcher>.Instance().DispatchAfterFingerReleased(_DoGotIt);
    }

    void Update()
    {
        // With no Got it required, lifting a finger anywhere closes the guide.
        if (!RequireGotIt && UnitySingleton<InputManager>.Instance().IsFingerReleased())
        {
            UnitySingleton<UiDispatcher>.Instance().DispatchAfterFingerReleased(_DoGotIt);
        }
    }
}
