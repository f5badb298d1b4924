/*
 * Sets up a canvas as a screen-space overlay whose content sits in a rectangle inset from the
 * screen edges by the shared InsetBounds, optionally with bars drawn over the margins. Start picks
 * a scale factor and, when insets exist, creates a stretched child rect.
 * OnTransformChildrenChanged moves other children into that rect. ApplyInsetRect then shrinks the
 * rect by the scaled insets and rebuilds the bars, and the two property setters reapply this at
 * once.
 */
using UnityEngine;
using UnityEngine.UI;

public class TouchScreenPanel : MonoBehaviour
{
    public Color ImageBackgroundColor = Color.clear;

    /// <summary>
    /// This value is shared by every panel. Start builds the inset rect only if it is nonzero at
    /// that moment, so it has to be set before Start runs.
    /// </summary>
    public static EdgeInsets InsetBounds = EdgeInsets.Zero;

    RectTransform _insetRect;

    bool _showInsetBars = false;
    bool _honorInsetBars = true;

    Sprite _bkImageLeft;

    const string InsetBarNamePrefix = "__InsetBar";              //!< the prefix used in gameObject naming for inset bars

    RectTransform _leftBar;                                      //!< the left inset bar
    RectTransform _rightBar;                                     //!< the right inset bar
    RectTransform _topBar;                                       //!< the top inset bar
    RectTransform _bottomBar;                                    //!< the bottom inset bar

    /// <summary>
    /// Set while bars are created or destroyed so that ApplyInsetRect returns early, since creating
    /// a bar parents it under this panel and changes its children.
    /// </summary>
    bool _ignoreApplyInsetRects = false;

    /// \brief Indicates whether or not to draw the inset bars around the inset rect.
    ///
    /// Defaults to false.
    ///
    public bool ShowInsetBars
    {
      get { return _showInsetBars; }
      set
      {
        _showInsetBars = value;
        ApplyInsetRect();
      }
    }

    public bool HonorInsetBars
    {
      get { return _honorInsetBars; }
      set
      {
        _honorInsetBars = value;
        ApplyInsetRect();
      }
    }

    void Start()
    {
      var canvas = GetComponent<Canvas>();
      if (canvas != null)
      {
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;

        var scaler = GetComponent<UnityEngine.UI.CanvasScaler>();
        if (scaler != null)
        {
          // This is the physical size in inches: for example, 1080x1920 at 400 dpi gives 2.7 by
          // 4.8, a diagonal of about 5.5, so 1.1 is chosen.
          var width = Screen.width / Screen.dpi;
          var height = Screen.height / Screen.dpi;
          var diagonalSize = Mathf.Sqrt((width * width) + (height * height));

          if (diagonalSize > 6.5f)
            scaler.scaleFactor = 1.5f;
          else
            scaler.scaleFactor = 1.1f;
        }

        // Without this rect, ApplyInsetRect and OnTransformChildrenChanged do nothing. Full
        // anchors with a zero sizeDelta make it cover the panel until ApplyInsetRect shrinks it.
        if (InsetBounds.IsZero == false)
        {
          var gameObject = new GameObject("Inset Borders", typeof (RectTransform));
          _insetRect = gameObject.transform as RectTransform;
          _insetRect.anchorMin     = Vector2.zero;
          _insetRect.anchorMax     = Vector2.one;
          _insetRect.anchoredPosition = Vector2.zero;
          _insetRect.sizeDelta     = Vector2.zero;
          gameObject.transform.SetParent(transform, false);
        }
      }
    }

    public EdgeInsets GetScaledInsets()
    {
        var edgeInsets = InsetBounds;

        var scaler = GetComponent<UnityEngine.UI.CanvasScaler>();
        if (scaler != null)
        {
            // Insets are stored unscaled; for example, a left inset of 20 at scale factor 1.5
            // becomes 30.
            edgeInsets *= scaler.scaleFactor;
        }

        return edgeInsets;
    }

    public void ApplyInsetRect()
    {
        if (_insetRect == null || _ignoreApplyInsetRects == true)
            return;

        var useInsetBounds = GetScaledInsets();

        // When insets are ignored, the rect fills the panel and UpdateInsetBars removes any
        // existing bars, because every edge value is zero.
        if (_honorInsetBars == false)
            useInsetBounds = EdgeInsets.Zero;

        // A negative sizeDelta shrinks a stretched rect, and the half-difference shift keeps each
        // edge at its inset. For example, left 30 and right 10 make the rect 40 narrower and move
        // its centre 10 to the right.
        _insetRect.sizeDelta = new Vector2(-(useInsetBounds.left + useInsetBounds.right),
                                           -(useInsetBounds.top + useInsetBounds.bottom));

        _insetRect.anchoredPosition = new Vector2((useInsetBounds.left - useInsetBounds.right) / 2f,
                                                  (useInsetBounds.bottom - useInsetBounds.top) / 2f);

        UpdateInsetBars(useInsetBounds);

    }

    void UpdateInsetBars(EdgeInsets useInsetBounds)
    {
      _ignoreApplyInsetRects = true;

      SetupBar(ref _leftBar, useInsetBounds.left, "Left", Vector2.zero, new Vector2(0f, 1f));
      SetupBar(ref _rightBar, useInsetBounds.right, "Right", new Vector2(1f, 0f), Vector2.one);
      SetupBar(ref _topBar, useInsetBounds.top, "Top", new Vector2(0f, 1f), Vector2.one);
      SetupBar(ref _bottomBar, useInsetBounds.bottom, "Bottom", Vector2.zero, new Vector2(1f, 0f));

      _ignoreApplyInsetRects = false;

      // Each bar's anchors span its edge, so only its thickness is set here, and the half-inset
      // position centres it within that margin.
      ApplyInsetBar(_leftBar, new Vector2(useInsetBounds.left / 2f, 0f), new Vector2(useInsetBounds.left, 0f));
      ApplyInsetBar(_rightBar, new Vector2(-useInsetBounds.right / 2f, 0f), new Vector2(useInsetBounds.right, 0f));
      ApplyInsetBar(_topBar, new Vector2(0f, -useInsetBounds.top / 2f), new Vector2(0f, useInsetBounds.top));
      ApplyInsetBar(_bottomBar, new Vector2(0f, useInsetBounds.bottom / 2f), new Vector2(0f, useInsetBounds.bottom));
    }

    void SetupBar(ref RectTransform rt, float val, string nameSuffix, Vector2 anchorMin, Vector2 anchorMax)
    {
      // A bar is created only when it is missing, bars are shown and its edge is nonzero. An
      // existing bar is destroyed when bars are hidden or the edge is zero; otherwise it is kept
      // and resized later.
      if (rt == null && val > 0 && _showInsetBars)
      {
        // Create one and make it visible
        rt = CreateInsetBar(nameSuffix, anchorMin, anchorMax);
      }
      else if (rt != null)
      {
        if (val == 0 || _showInsetBars == false)
        {
          Destroy(rt.gameObject);
          rt = null;
        }
      }
    }

    RectTransform CreateInsetBar(string nameSuffix, Vector2 anchorMin, Vector2 anchorMax)
    {
        // The name prefix lets OnTransformChildrenChanged skip bars, so they stay on the panel
        // instead of moving into the inset rect.
        var rt = new GameObject(InsetBarNamePrefix + nameSuffix, typeof (RectTransform), typeof (Image)).GetComponent<RectTransform>();
        rt.anchorMin = anchorMin;
        rt.anchorMax = anchorMax;
        // If the sprite loads, it is drawn on a stretched child in front of a background tinted
        // ImageBackgroundColor; otherwise the bar is plain black.
        Sprite img = Resources.Load<Sprite>("Textures/Icons/TouchScreenPanel" + nameSuffix);
        if (img != null)
        {
            Image bgImage = new GameObject(InsetBarNamePrefix + nameSuffix + "_fg", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            bgImage.transform.SetParent(rt, false);
            bgImage.sprite = img;
            var bgRect = bgImage.GetComponent<RectTransform>();
            bgRect.anchorMin = Vector2.zero;
            bgRect.anchorMax = Vector2.one;
            bgRect.anchoredPosition = Vector2.zero;
            bgRect.sizeDelta = Vector2.zero;

            Image bgImgageBkgnd = rt.GetComponent<Image>();
            bgImgageBkgnd.color = ImageBackgroundColor;


        }
        else
        {
            var img2 = rt.GetComponent<Image>();
            img2.color = Color.black;
        }

        rt.transform.SetParent(transform, false);
        return rt;
    }

    void ApplyInsetBar(RectTransform rt, Vector2 anchoredPosition, Vector2 sizeDelta)
    {
      if (rt == null)
        return;
      rt.anchoredPosition = anchoredPosition;
      rt.sizeDelta = sizeDelta;
    }

    /// \brief Called when there's a change to our children. This gives us a chance to return the moved child to our inset rect.
    ///
    public void OnTransformChildrenChanged()
    {
      if (_insetRect == null)
        return;

      // Moves only the first child that is neither the inset rect nor a bar, then returns.
      // ApplyInsetRect runs only on a call that finds nothing left to move.
      foreach (Transform curTrans in transform)
      {
        if (curTrans == null || curTrans == _insetRect.transform ||   // Ignore our _insetRect
            curTrans.gameObject.name.StartsWith(InsetBarNamePrefix))  // Ignore any inset bars
          continue;

        // Take the other, reset the parent, and we're done.
        curTrans.SetParent(_insetRect.transform, false);
        return; // We're done.
      }

      ApplyInsetRect();
    }
}
