/*
 * Scales a canvas uniformly by m_nUiScale, so 1000 canvas units span 0.8 world units. It assigns
 * Camera.main as the world camera only when none is already set.
 */
using UnityEngine;
using UnityEngine.UI;

public class CanvasEx : MonoBehaviour
{
    public static float m_nUiScale = 0.0008f;
    public static UIMode m_CanvasMode;

    // Use this for initialization
    void Start()
    {
        Canvas oCanvas = GetComponent<Canvas>();

        if (oCanvas == null)
        {
            Debug.LogError("Canvas not found.");
            return;
        }

        RectTransform oTransform = oCanvas.GetComponent<RectTransform>();
        oTransform.localScale = new Vector3(m_nUiScale, m_nUiScale, m_nUiScale);

        if (oCanvas.worldCamera != null)
        {
            return;
        }

        oCanvas.worldCamera = Camera.main;
    }
}
