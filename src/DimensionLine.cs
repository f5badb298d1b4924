using UnityEngine;

public partial class DimensionLine : MonoBehaviour
{
    private float _lineScale = 1f;

    /// <summary>
    /// The default comes from the shared RoomSettings when the component is constructed; later
    /// settings changes do not update this field.
    /// </summary>
    public DimensionUtils.DisplayUnits DisplayFormat = Singleton<RoomSettings>.Instance().DimensionUnits;

    public int Precision = 3;
    public Texture LineTexture;

    public Color LineColor = new Color(0.1f, 0.1f, 0.1f);

    // We can't use the normal Unity LineRenderer component because it doesn't support changing
    // the line's width after it's created - so instead we're going to use our own made-up version!
    private FakeLineRenderer _lineRenderer;

    // World units
    const float LineWidth = 0.01f;
    const float DimensionTextSize = .2f;

    // Font Size is just the size the text comes out before scaling
    const int FontSize = 25;

    private Material _lineMaterial;

    // The ends, in PointTransform's space, and the label object
    private Vector3 _startPt;
    private Vector3 _endPoint;
    private GameObject _dimensionTextGO;

    public Vector3 StartPoint { get { return _startPt; }
        set
        {
            _startPt = value;
            UpdateDimensionText();
        }
    }

    public Vector3 EndPoint {
        get { return _endPoint; }
        set {
            _endPoint = value;
            UpdateDimensionText();
        }
    }

    public Vector3 LocalStartPoint { get { return PointTransformToLocal(_startPt); } }
    public Vector3 LocalEndPoint { get { return PointTransformToLocal(_endPoint); } }

    public Vector3 PointTransformToLocal(Vector3 pt)
    {
        // Points are stored in PointTransform's space, so this goes to world space and back into
        // this object's local space; PointTransform must be set before any Local* getter runs.
        return transform.InverseTransformPoint(PointTransform.TransformPoint(pt));
    }

    public float LineScale { get { return _lineScale; } set { _lineScale = value; } }
    public Transform PointTransform { get; set; }
    public GameObject DimensionTextGO { get { return _dimensionTextGO; } }

    /// <summary>
    /// Unity does not run Awake or Start here, so only plain field defaults are safe to set.
    /// </summary>
    public DimensionLine()
    {
        _startPt = Vector3.zero;
        _endPoint = Vector3.zero;
    }
    
    void Start()
    {
        // We add a fake line renderer component, that just keeps track of the
        // starting and ending points of the line, and when it's asked for its width,
        // it calculates it based off of how far away the line is from the camera.
        _lineRenderer = gameObject.AddComponent<FakeLineRenderer>();
        // LateUpdate gives it the ends in this object's space.
        _lineRenderer.useWorldSpace = false;
        _lineRenderer.SetVertexCount(2);

        // Until Start has created the text and line renderer, UpdateDimensionText returns early,
        // so points set earlier only show once Start runs.
        _dimensionTextGO = new GameObject("Dimension Text", typeof(TextMesh));
        _dimensionTextGO.transform.parent = transform;
        _dimensionTextGO.transform.localScale = Vector3.one * DimensionTextSize;

        // The text renderer component is the actual text that says how long the line is
	    TextMesh textMesh = _dimensionTextGO.GetComponent<TextMesh>();
        textMesh.anchor = TextAnchor.UpperLeft;
        textMesh.color = Color.white;
        textMesh.characterSize = 1f;
        textMesh.fontSize = FontSize;
        textMesh.alignment = TextAlignment.Center;
        
        StartUI();

	    // Unsubscribed in OnDestroy; without that, the settings object would keep calling into a
	    // destroyed component.
	    Singleton<RoomSettings>.Instance().SettingsChanged += UpdateDimensionText;
    }

    /// <summary>
    /// Every length divides by LineScale, so a LineScale of zero gives infinity or NaN. Example:
    /// points 2 units apart with LineScale 0.5 read as 4.
    /// </summary>
    public float Length { get { return Vector3.Distance(_startPt, _endPoint) / _lineScale; } }
    /// <summary>
    /// Horizontal length only, ignoring height. Example: (0,0,0) to (3,5,4) gives 5 before scaling.
    /// </summary>
    public float XZLength
    {
        get
        {
            return
                Mathf.Sqrt((_startPt.x - _endPoint.x) * (_startPt.x - _endPoint.x) +
                           (_startPt.z - _endPoint.z) * (_startPt.z - _endPoint.z)) / _lineScale;
        }
    }
    public float YLength
    {
        get { return Mathf.Abs(_startPt.y - _endPoint.y) / _lineScale; }
    }


    void UpdateDimensionText()
    {
        // Users may change settings (ft. vs. in., number of decimal points) after we've
        // already created the text label, so we'll just need to update what it says by
        // asking the RoomModel what units it's using and stuff like that.
        if (_lineRenderer == null || _dimensionTextGO == null)
        {
            return;
        }

        _dimensionTextGO.GetComponent<TextMesh>().text = DimensionUtils.GetDimensionText(Length);

        // Also if we're using a weird texture then it would also look screwy if it's not
        // the right scale, so we'll set it to dashed lines that are approximately one foot long each.
        if (LineTexture != null)
        {
            // Tiles the texture once per unit of length, keeping dash size constant as the line
            // grows; y stays as set in StartUI.
            _lineRenderer.material.mainTextureScale = new Vector2(Length, _lineRenderer.material.mainTextureScale.y);
        }
    }

    private Vector3 LineDirection
    {
        get
        {
            return (_endPoint - _startPt).normalized;
        }
    }

    /// <summary>
    /// Zero when the line is vertical or zero length, since the cross product with up then
    /// vanishes.
    /// </summary>
    private Vector3 PlaneUpVector
    {
        get
        {
            return Vector3.Cross(LineDirection, Vector3.up);
        }
    }

    private Vector3 LineUpVector
    {
        get
        {
            return Vector3.Cross(PlaneUpVector, LineDirection);
        }
    }

    /// <summary>
    /// Runs from Start after the line renderer and text object exist; both are used here.
    /// </summary>
    void StartUI()
    {
        _lineRenderer.SetColors(LineColor, LineColor);
        if (LineTexture != null)
        {
            _lineMaterial = new Material(Shader.Find("Unlit/Texture"));
            _lineMaterial.mainTexture = LineTexture;
            // Set it up so that the texture is compressed along the x axis (the longer axis)
            // is long dashes, and then the texture is tiled so that there are several dashes
            // along the Y axis (the parallel dimension of the line)
            _lineMaterial.mainTextureScale = new Vector2(Length, -1f);
        }
        else
        {
            _lineMaterial = new Material(Shader.Find("Unlit/Color"));
            _lineMaterial.color = LineColor;
        }
        _lineRenderer.material = _lineMaterial;
        // Matches the text's layer to the line so cameras with layer culling show both.
        _dimensionTextGO.layer = gameObject.layer;

        UpdateDimensionText();
    }
    
    void OnDestroy()
    {
	    Singleton<RoomSettings>.Instance().SettingsChanged -= UpdateDimensionText;
        // The material was created with new Material, so it is not freed with the object and must
        // be destroyed here.
        Destroy(_lineMaterial);
    }

    void LateUpdate()
    {
        if (_dimensionTextGO != null)
        {
            // The label sits at the end point, recomputed each frame in case PointTransform moved.
            _dimensionTextGO.transform.localPosition = LocalEndPoint;

            // The text always needs to be facing the camera (this is assuming that the dimension line isn't super
            // large. subject to change if need be.
            float dist = Vector3.Distance(UnitySingleton<UnifiedCamera>.Instance().GetCameraPosition(), _dimensionTextGO.transform.position);
            // Scaling by camera distance keeps the label about the same size on screen. Example:
            // at 5 units the scale is 0.2 * 5 / 25 = 0.04.
            _dimensionTextGO.transform.localScale = DimensionTextSize * Vector3.one * dist / FontSize;
            // Copying the camera rotation makes the label face the camera, which is a billboard.
            _dimensionTextGO.transform.rotation = Camera.main.transform.rotation;
        }

        if (_lineRenderer != null)
        {
            _lineRenderer.SetPosition(0, LocalStartPoint);
            _lineRenderer.SetPosition(1, LocalEndPoint);

            // Width grows with camera distance so the line keeps roughly constant screen
            // thickness; each end is sized separately.
            float startWidth = LineWidth * Vector3.Distance(transform.InverseTransformPoint(UnitySingleton<UnifiedCamera>.Instance().GetCameraPosition()), LocalStartPoint);
            float endWidth = LineWidth * Vector3.Distance(transform.InverseTransformPoint(UnitySingleton<UnifiedCamera>.Instance().GetCameraPosition()), LocalEndPoint);
            _lineRenderer.SetWidth(startWidth, endWidth);
        }
    }
}
