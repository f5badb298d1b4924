/*
 * Builds a row of page indicator dots as child Image objects and colors the current one. Start
 * creates NumPages children named by one-based page number, so page 0 is named "Page 1", and marks
 * the first as active; SetActivePage recolors every child inactive and then colors the requested
 * index.
 */
using UnityEngine;
using UnityEngine.UI;

public class PageDots : MonoBehaviour
{
    public int NumPages;
    public Color ActiveColor;
    public Color InactiveColor;

    public Sprite DotImage;

	/// <summary>
	/// Start this instance.
	/// </summary>
    void Start ()
    {
        for (int i = 0; i < NumPages; ++i) {
            GameObject go = new GameObject(string.Format("Page {0}", i + 1), typeof(Image));
            go.GetComponent<Image>().sprite = DotImage;
            go.transform.SetParent(transform, false);
        }

        SetActivePage(0);
    }

	/// <summary>
	/// Sets the active page.
	/// </summary>
	/// <param name="page">Page.</param>
    public void SetActivePage(int page)
    {
        foreach (Transform tf in transform) {
            tf.GetComponent<Image>().color = InactiveColor;
        }

        // An out-of-range page, such as -1, leaves every dot inactive.
        if (page < 0 || page >= transform.childCount) {
            return;
        }
        
        Transform pageTf = transform.GetChild(page);
        pageTf.GetComponent<Image>().color = ActiveColor;
    }
}
