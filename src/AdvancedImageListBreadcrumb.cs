/*
 * Sizes a breadcrumb button to its label every frame and forwards clicks through OnClick.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class AdvancedImageListBreadcrumb : MonoBehaviour
{
	public Text BreadcrumbText;
    public LayoutElement BreadcrumbLayout;

    bool _didChangeSize;

	public string BreadcrumbDisplayText
	{
		get { return BreadcrumbText.text; }
		set { BreadcrumbText.text = value; }
	}

    public bool DidChangeSize
    {
        get { return _didChangeSize; }
    }

	private void Update()
	{
        // Fifty units of padding are added to the text's preferred width, so a 120-wide label sets
        // minWidth to 170.
        var newWidth = BreadcrumbText.preferredWidth + 50;
        if (BreadcrumbLayout.minWidth != newWidth)
        {
            BreadcrumbLayout.minWidth = newWidth;
            // DidChangeSize stays true only until the next Update that finds the width unchanged.
            _didChangeSize = true;
        }
        else
        {
            _didChangeSize = false;
        }
    }

    public event Action OnClick;
	public void OnClickButton()
	{
        if (OnClick != null)
            OnClick();
	}
}
