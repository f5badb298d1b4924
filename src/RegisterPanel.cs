/*
 * Guides the user to pick an anchor point on a vertical surface, such as a wall, for room
 * registration. Each frame Update places the panel along the gaze ray, highlights the vertical
 * triangles of the surface mesh under that ray in a translucent green overlay, and judges the
 * cursor's hit normal. A select input or the spoken "Ok" then picks. A vertical pick raises
 * EventAnchorPicked with the point, a yaw-only facing and, when no remote room was given, a webcam
 * JPEG. A non-vertical pick opens an OK/Cancel box, and Cancel raises EventAnchorCancelled. For a
 * remote room, its stored snapshot is shown instead of the webcam.
 */
using System;
using System.Collections.Generic;
using Brimeto.Core;
using UnityEngine;

public partial class RegisterPanel : PanelBase 
{
    public ABCursorTracker m_oABCursorTracker;
    public CursorStageShowBehaviour m_oCursorStageShowBehaviour;
    public MeshRenderer RoomImage;
    public MeshRenderer RoomPlusImage;
    public GameObject JoinInstructions;
    public GameObject RegistrationInstructions;
    public LineRenderer m_oLineRenderer;

    /// <summary>
    /// Set by the "Ok" voice keyword and consumed once by _UserPick.
    /// </summary>
    protected bool m_bVoicePick = false;
    private WebCamTexture _webCam = null;
    /// <summary>
    /// The remote room being joined; null means a new registration, which starts the webcam instead
    /// of showing a snapshot.
    /// </summary>
    private RemoteRegistrationManager.RemoteRoom _room = null;
    private Material _meshMat = null;
    private int _modelLayer;
    private int _modelLayerMask;
    private int _meshLayer;
    /// <summary>
    /// A unit normal with |y| below 0.1 counts as vertical, meaning the surface is within about 5.7
    /// degrees of upright; Update, ColorValidSurfaces and _HitTestCursor all use it.
    /// </summary>
    private float _vertTol;
    /// <summary>
    /// The message box opened by an invalid pick; while it exists Update does nothing.
    /// </summary>
    private MessageBoxPanel _activePanel;

    const float _distanceScale = 2.5f; // picked while playing with it to fit approximately in the field of view at 100 cm distance
    public event AnchorPointPicked EventAnchorPicked;
    public event Action<RemoteRegistrationManager.RemoteRoom> EventAnchorCancelled;

    /// <summary>
    /// Delegate shapes for the local helpers built inside ColorValidSurfaces.
    /// </summary>
    private delegate void TriangleDelegate(int pt0, int pt1, int pt2);
    private delegate int VertexDelegate(int vtx);
    private delegate Vector3 TriangleNormal(int pt0, int pt1, int pt2);

    // The snapshot's placement beside the anchor, at a distance of _distanceScale
    private Vector3 _imgCenterOffset;
    /// <summary>
    /// Snapshot scale at the reference distance _distanceScale, before the image aspect is applied
    /// to x.
    /// </summary>
    private Vector3 _imgInitialScale;
    // The panel's scale at a distance of one metre
    private Vector3 _initialScale;
    // The overlay of the vertical triangles under the gaze
    private GameObject _meshDisplay;
    // The anchor picked, once picked
    private Vector3? m_oAnchorPosition;

    public RegisterPanel()
    {
        _imgCenterOffset = new Vector3(-0.24f, 0, -0.24f);
        _imgInitialScale = new Vector3(0.1f, 1, 0.1f);
        _vertTol = 0.1f;
    }

    public override void Awake()
    {
        base.Awake();
        m_oABCursorTracker = GetComponentInChildren<ABCursorTracker>();
        m_oCursorStageShowBehaviour = GetComponentInChildren<CursorStageShowBehaviour>();
        
        // The keyword only raises a flag; the pick itself is taken in a later Update.
        AddKeyWord("Ok", OnVoiceOK);
    }
 
    public override void Start()
    {
        base.Start();
        AnalyticsManager.RecordScreen("RegisterPanel");
        // Captured before Update starts rescaling, so later sizes are proportional to this one.
        _initialScale = transform.localScale;

        // The cursor tracker moves from this panel to the room root with an identity local
        // transform, so it stays in room space while the panel follows the gaze. OnDestroy
        // destroys it explicitly since it no longer goes with the panel.
        m_oABCursorTracker.transform.parent = RoomManager.Instance().transform;
        m_oABCursorTracker.transform.localRotation = Quaternion.identity;
        m_oABCursorTracker.transform.localPosition = Vector3.zero;
        m_oABCursorTracker.transform.localScale = Vector3.one;
        SurfaceObserverManager.Instance().SetSpotlightModeOn();

        // A room with JPEG data shows its snapshot. With no room, the quad is cleared and the
        // first webcam, if any, starts so StopWebCam can capture a frame at pick time. A room
        // without JPEG data gets neither.
        if (_room != null && _room.jpegData != null && _room.jpegData.Length > 0)
        {
            _SetupTextureImage();
        }
        else if (_room == null)
        {
            RoomImage.sharedMaterial.mainTexture = null;

            WebCamDevice[] devices = WebCamTexture.devices;
            if (devices.Length > 0)
            {
                _webCam = new WebCamTexture(devices[0].name);
                _webCam.Play();
            }
        }

        // The overlay also sits under the room root and is refilled each frame by
        // ColorValidSurfaces.
        _meshDisplay = new GameObject("Mesh Display", typeof(MeshFilter), typeof( MeshRenderer));
        _meshDisplay.transform.parent = RoomManager.Instance().transform;
        _meshMat = new Material( Shader.Find( "Brimeto/Unlit-Transparent" ) );
        Color color = Color.green;
        color.a = 0.15f;
        _meshMat.color = color;

        _meshDisplay.GetComponent<MeshRenderer>().sharedMaterial = _meshMat;

        _modelLayer = LayerMask.NameToLayer("Model");
        _modelLayerMask = LayerMask.GetMask("Model");
        _meshLayer = LayerMask.NameToLayer("SurfaceMesh");

        // OnDestroy resets this to null.
        RoomManager.Instance().ManipulatedModel = RoomManager.Instance().GetFirstModelHolder();
    }

	private void _SetupTextureImage() {
		if (_room == null || _room.jpegData == null)
			return;

		// build the texture
		Texture2D oTexture = new Texture2D(1, 1);
		// LoadImage resizes the 1x1 placeholder to the decoded image's size.
		oTexture.LoadImage(_room.jpegData);
		float fAspect = (float)(oTexture.width) / (float)(oTexture.height);

		Debug.Log(string.Format("Image is {0} x {1} scale={2}", oTexture.width, oTexture.height, fAspect));

		// orient it and scale it;
		Vector3 oScale = _imgInitialScale * (_room.Reference.dist / _distanceScale);
		// Scale grows linearly with the reference distance and x with the aspect. For dist 1.25
		// and a 4:3 image, (0.1,1,0.1) times 0.5 gives (0.05,1,0.05), x becomes about 0.067, and
		// the quad centre lands at (-0.016,0,-0.012).
		oScale.x *= fAspect;
		RoomImage.transform.localPosition = Vector3.Scale(_imgCenterOffset, oScale);
		RoomImage.transform.localScale = oScale;

		// orient the plus sign which appears when there is no image
		Vector3 oPlusScale = _imgInitialScale;
		// The plus sign takes the unscaled base size with x divided by the aspect, and its
		// position divides out the 0.1 base factor: -(-0.24)/0.1 gives (2.4,0,2.4).
		oPlusScale.x /= fAspect;
		RoomPlusImage.transform.localPosition = -_imgCenterOffset / _imgInitialScale.x;
		RoomPlusImage.transform.localScale = oPlusScale;

		// place it
		RoomImage.sharedMaterial.mainTexture = oTexture;
		// The snapshot replaces the plus sign once a texture is set on the shared material.
		RoomImage.gameObject.SetActive(true);
		RoomPlusImage.gameObject.SetActive(false);
	}

	public void RefreshRoomTexture()
	{
		_SetupTextureImage();
	}

    public void ShowPanelForRoom(RemoteRegistrationManager.RemoteRoom room)
    {
        // The room is stored before tracking starts, since StartAnchorTracking chooses the join or
        // registration instructions from it.
        _room = room;
        ShowPanel(true);
        StartAnchorTracking();
        _SetupTextureImage();
    }

    public void OnVoiceOK()
    {
        m_bVoicePick = true;
    }

    public override void OnDestroy()
    {
        // The overlay and cursor tracker live under the room root, so they are destroyed here
        // rather than with the panel; the model selection is cleared only after base teardown.
        StopWebCam();

        if (RoomImage != null && RoomImage.sharedMaterial != null && RoomImage.sharedMaterial.mainTexture != null)
        {
            UnityEngine.Object.Destroy(RoomImage.sharedMaterial.mainTexture);
            RoomImage.sharedMaterial.mainTexture = null;
        }

        if (_meshMat != null)
        {
            UnityEngine.Object.Destroy(_meshMat);
            _meshMat = null;
        }

        if (_meshDisplay != null)
        {
            UnityEngine.Object.Destroy(_meshDisplay);
            _meshDisplay = null;
        }

        if (m_oABCursorTracker != null)
        {
            UnityEngine.Object.Destroy(m_oABCursorTracker.gameObject);
            m_oABCursorTracker = null;
        }

        base.OnDestroy();

        RoomManager.Instance().ManipulatedModel = null;
    }

    public override void ClosePanel()
    {
        // !! uses Unity's bool conversion, which is true only while the box exists and has not
        // been destroyed.
        if( !!_activePanel )
        {
            _activePanel.ClosePanel();
            _activePanel = null;
        }

        SurfaceObserverManager.Instance().SetRenderModeOff();
        base.ClosePanel();
    }

    public void StartAnchorTracking()
    {
        if (_room == null)
        {
            JoinInstructions.SetActive(false);
            RegistrationInstructions.SetActive(true);
        }
        else
        {
            RegistrationInstructions.SetActive(false);
            JoinInstructions.SetActive(true);
        }

        // Also called from the invalid-pick box's OK button to resume tracking after a rejected
        // pick.
        m_oABCursorTracker.m_eCastMode = ABCursorTracker.eCastMode.eSRMesh;
        m_oCursorStageShowBehaviour.Show(CursorStageShowBehaviour.eState.eTracking);
    }


    public void StopAnchorTracking()
    {
        m_oCursorStageShowBehaviour.Show(CursorStageShowBehaviour.eState.eNone);
    }

    protected bool _UserPick()
    {
        // A select input wins. The voice flag is cleared only when it supplies the pick, so one
        // spoken Ok gives one pick.
        if (InputManager.Instance().IsSelectDetected())
            return true;

        if( m_bVoicePick )
        {
            m_bVoicePick = false;
            return true;
        }

        return false;
    }

    public override void Update()
    {
        // While the invalid-pick box is open, base update, highlighting and picking all pause.
        if( ! !_activePanel )
            return;

        base.Update();

        ColorValidSurfaces();

        Vector3 vHitNormal = m_oABCursorTracker.HitNormal;
        Vector3 normal = vHitNormal.normalized;
        Vector3 pos = m_oABCursorTracker.gameObject.transform.position;

        const float fClampDistance = 1.0f;
        // Distance is measured from the panel's current position and capped at 1 m, so the panel
        // keeps its last distance along the new ray and scales with it. At 0.6 m it gets 0.6 times
        // its initial scale; beyond 1 m it is pulled in to 1 m.
        float distance = Mathf.Min(fClampDistance, Vector3.Distance(transform.position, UnitySingleton<UnifiedCamera>.Instance().GetCameraPosition()));

        Ray ray = InputManager.Instance().GetCurrentRay();
        transform.position = ray.origin + ray.direction.normalized * distance;
        transform.localScale = _initialScale * distance;

        // Only the cursor's hit normal decides validity, and the cursor stage shows the result
        // every frame.
        bool vertical = (Mathf.Abs(normal.y) < _vertTol);
        m_oCursorStageShowBehaviour.Show(vertical ? CursorStageShowBehaviour.eState.eTrackPicked : CursorStageShowBehaviour.eState.eInvalid);

        if (_UserPick())
        {
            if (!vertical)
            {
                // Each button clears _activePanel through the dispatcher, which lets Update
                // resume. OK restarts tracking; Cancel stops the webcam and reports the room,
                // which is null for a new registration.
                _activePanel = MessageBoxPanel.ShowOKCancel(null, SM.T("Invalid location picked. Select OK to pick another. Cancel to stop."), () =>
                {
                    UnitySingleton<UiDispatcher>.Instance().Dispatch(() =>
                        {
                            _activePanel = null;
                        } );
                    StartAnchorTracking();

                }, () =>                        
                {
                    StopWebCam();

                    UnitySingleton<UiDispatcher>.Instance().Dispatch(() =>
                    {
                        _activePanel = null;
                    } );
                    if( EventAnchorCancelled != null )
                        EventAnchorCancelled(_room);
                });

                // No anchor event follows an invalid pick.
                return;
            }

            // Captures the current webcam frame, or null when no webcam ran, as when joining a
            // remote room.
            byte[] oImage = StopWebCam();

			m_oAnchorPosition = pos;
			Vector3 hitNormal = normal;
            hitNormal.y = 0; // only want yaw
            // Dropping y and renormalizing keeps the horizontal facing: (0.6, 0.08, 0.8) becomes
            // (0.6, 0, 0.8), already unit length.
            hitNormal.Normalize();

            if (EventAnchorPicked != null)
            {
                EventAnchorPicked( m_oAnchorPosition.Value, hitNormal, oImage );
            }
        }
    }

    /// <summary>
    /// Encodes the live frame to JPEG through a temporary texture, then stops and destroys the
    /// webcam; a second call returns null because the field is cleared.
    /// </summary>
    private byte[] StopWebCam() 
    {
        byte[] betterBuff = null;
        if(_webCam != null && _webCam.isPlaying)
        {
            Texture2D texture = new Texture2D( _webCam.width, _webCam.height );
            texture.SetPixels32( _webCam.GetPixels32() );
            betterBuff = texture.EncodeToJPG();
            Destroy( texture );

            _webCam.Stop();
            Destroy( _webCam );
            _webCam = null;
        }

        return betterBuff;
    }

    private void ColorValidSurfaces() {
        // Highlighting needs a surface mesh constructor under the surface observer; without one,
        // or without a mesh hit, the previous overlay stays as it was.
        MonoBehaviour constructor = SurfaceObserverManager.Instance().gameObject.GetComponentInChildren<ISurfaceMeshConstructor>() as MonoBehaviour;
        if (constructor == null) return;

        PRIROVEXRaycastHit? rayHit = RaycastUtils.RayCastMesh(InputManager.Instance().GetCurrentRay(), Singleton<LayerCache>.Instance().m_nRayCastMaskMesh);
        if (!rayHit.HasValue) return;

        MeshCollider hitCollider = rayHit.Value.collider as MeshCollider;
        UnityEngine.Mesh hitMesh = hitCollider.sharedMesh;
        if (hitMesh == null) return;

        UnityEngine.Mesh newMesh = _meshDisplay.GetComponent<MeshFilter>().sharedMesh;
        // The overlay's mesh object is reused across frames; one is created only on the first
        // pass.
        if (newMesh == null)
            newMesh = new UnityEngine.Mesh();

        // Maps hit-mesh vertex indices to overlay indices so shared vertices are copied once.
        Dictionary<int, int> idxMap = new Dictionary<int, int>();

        List<Vector3> newVerts = new List<Vector3>();
        List<int> newTris = new List<int>();

        Vector3[] pts = hitMesh.vertices;

        VertexDelegate addVertex = delegate(int vidx)
        {
            if (!idxMap.ContainsKey(vidx))
            {
                idxMap[vidx] = newVerts.Count;
                // Overlay vertices are stored in world space, converted through the hit collider's
                // transform.
                newVerts.Add(hitCollider.transform.TransformPoint(pts[vidx]));
            }

            return idxMap[vidx];
        };

        TriangleDelegate addTriangle = delegate(int p0, int p1, int p2)
        {
            newTris.Add(addVertex(p0));
            newTris.Add(addVertex(p1));
            newTris.Add(addVertex(p2));
        };

        // Normals go to world space by the inverse transpose, taken once for all the triangles.
        Matrix4x4 normalToWorld = hitCollider.transform.worldToLocalMatrix.transpose;
        TriangleNormal calcNormal = delegate(int p0, int p1, int p2)
        {
            Vector3 v1, v2, cross;

            v1 = pts[p1] - pts[p0];
            v2 = pts[p2] - pts[p0];

            cross = Vector3.Cross(v1, v2);
            // The cross product of two edges gives the face normal, whose sign depends on winding;
            // the caller's Mathf.Abs makes that irrelevant. With an identity transform, points
            // (0,0,0), (0,1,0) and (0,0,1) give (1,0,0), so y is 0 and the face is kept.
            return normalToWorld.MultiplyVector( cross ).normalized;
        };

        pts = hitMesh.vertices; // cache the points so we don't mask hits in these lambdas
        int[] tris = hitMesh.triangles;
        for (int i = 0; i < tris.Length; i += 3)
        {
            float distFromHoriz = Mathf.Abs(calcNormal(tris[i], tris[i + 1], tris[i + 2]).y);
            if (distFromHoriz < _vertTol)
                addTriangle(tris[i], tris[i + 1], tris[i + 2]);
        }

        // Clear runs before the new vertices are assigned so last frame's triangle indices never
        // point past a shorter vertex array.
        newMesh.Clear();
        newMesh.vertices = newVerts.ToArray();
        newMesh.triangles = newTris.ToArray();
        newMesh.RecalculateBounds();

        _meshDisplay.GetComponent<MeshFilter>().sharedMesh = newMesh;
    }

    protected override PRIROVEXRaycastHit? _HitTestCursor(Ray oRay)
    {
        // Forces mesh hit testing, then drops any hit whose normal is not vertical, so the cursor
        // rests only on vertical surfaces.
        m_nHitTestType = HITTEST_TYPE.Mesh;
        PRIROVEXRaycastHit? hitTest = base._HitTestCursor(oRay);

        if (!hitTest.HasValue || Mathf.Abs(hitTest.Value.normal.y) >= _vertTol)
            hitTest = null;

        return hitTest;
    }
}
