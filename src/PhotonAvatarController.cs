/*
 * Synchronises a remote user's head pose and gaze point over Photon and draws them for the other
 * clients. The owning client writes its camera pose and gaze point relative to the shared root
 * transform. The gaze point is the model hit, or a point one unit along the ray. Receivers store
 * these values in OnRead. Update then turns them back into world space, moves the avatar, redraws
 * a line from the avatar to the gaze point and places a cursor turned to the hit normal. The
 * values written in OnWrite must stay in the same order that OnRead takes them out.
 */
using UnityEngine;
using UnityEngine.UI;
using Vectrosity;

public partial class PhotonAvatarController : PhotonNetworkEntity
{
    /// <summary>
    /// Root-relative head position, used until the first update arrives.
    /// </summary>
    private Vector3 correctPlayerPos = new Vector3(0f, 1f, 0f);
    /// <summary>
    /// Gaze point and surface normal from the owner, both relative to the root. A zero normal means
    /// the gaze ray hit nothing.
    /// </summary>
    private Vector3 correctGazePos = Vector3.zero;
    private Vector3 correctGazeNormal = Vector3.zero;
    private Quaternion correctPlayerRot = Quaternion.identity;
    /// <summary>
    /// Recreated each time the gaze point moves, and destroyed in OnDestroy.
    /// </summary>
    private Vectrosity.VectorLine gazeRayLine;
    private Material gazeLineMaterial;

    /// <summary>
    /// World-space gaze point of the last line drawn. Update redraws only when the new point
    /// differs from it.
    /// </summary>
    private Vector3 prevGazePosition = Vector3.zero;

    public Text m_AvatarText;

    /// <summary>
    /// The avatar's head mesh, tinted at start.
    /// </summary>
    public GameObject m_AvatarHead;

    /// <summary>
    /// Marks where the remote user looks; the default cursor is loaded at start.
    /// </summary>
    private GameObject m_GazeCursor;

    private void Start()
    {
        // Each avatar gets its own copy of the line material, tinted cyan.
        gazeLineMaterial = getColorMaterial(Color.cyan);

        // The default cursor is loaded only when none is assigned. As a child of the avatar, it is
        // scaled to zero along with the avatar whenever Update hides it.
        if (m_GazeCursor == null)
        {
            var prefab = Resources.Load("Cursors/DefaultCursor");
            m_GazeCursor = (GameObject)GameObject.Instantiate(prefab);
            m_GazeCursor.transform.SetParent(transform);
        }

        if (m_AvatarHead != null)
        {

            // Reading .material gives this renderer its own material instance, so the tint affects
            // only this head.
            Material material = m_AvatarHead.GetComponent<MeshRenderer>().material;
            material.color = new Color(246f / 255f, 198f / 255f, 58f / 255f);
        }

        // The label shows the name of the player who owns this view.
        m_AvatarText.text = photonView.owner.name;
    }

    private void OnDestroy()
    {
        if (gazeRayLine != null)
        {
            // Removes the last gaze line created by Update.
            GameObject.Destroy(gazeRayLine.vectorObject);
        }
    }


    private void FixedUpdate()
    {
        if (!isMine())
        {
            return;
        }
    }

    public override void OnRead()
    {
        // Values are read in the order OnWrite sends them: head position, head rotation, gaze
        // point, gaze normal.
        correctPlayerPos = (Vector3) photonStream.ReceiveNext();
        correctPlayerRot = (Quaternion) photonStream.ReceiveNext();

        correctGazePos = (Vector3) photonStream.ReceiveNext();
        correctGazeNormal = (Vector3) photonStream.ReceiveNext();
    }

    public override void OnWrite()
    {
        // Without a root, no root-relative values can be formed, so nothing is written on this
        // tick.
        var root = UnitySingleton<CollaborationManager>.Instance().m_RootTransform;
        if (root == null)
        {
            return;
        }

        Vector3 headPos = Camera.main.transform.position;
        Quaternion headRot = Camera.main.transform.rotation;

        Ray gazeRay = UnitySingleton<InputManager>.Instance().GetCurrentRay();

        // Casts against the model and mesh layers, up to 1000 units away.
        PRIROVEXRaycastHit? gazeResult = RaycastUtils.RayCastModel(gazeRay,
                                                              Singleton<LayerCache>.Instance().m_nRayCastMaskModelAndMesh,
                                                              Singleton<LayerCache>.Instance().m_nModelLayer,
                                                              1000.0f);

        
        Vector3 gazePos, gazeNormal;
        if (gazeResult != null)
        {
            gazePos = gazeResult.Value.point;
            gazeNormal = gazeResult.Value.normal;
        }
        else
        {
            // On a miss, the point is one unit along the ray. For example, origin (0,1.6,0) and
            // direction (0,0,2) give (0,1.6,1). The zero normal tells receivers there was no hit.
            gazePos = gazeRay.origin + gazeRay.direction.normalized * 1.0f;
            gazeNormal = Vector3.zero;
        }

        // Converted to root space so that a receiver's root.TransformPoint puts it back in its own
        // world.
        gazePos = root.InverseTransformPoint(gazePos);

        photonStream.SendNext(root.InverseTransformPoint(headPos));

        // Inverse(root) * head gives the rotation relative to the root. Update undoes this with
        // root.rotation * value.
        Quaternion headRelativeRot = Quaternion.Inverse(root.rotation) * headRot;
        photonStream.SendNext(headRelativeRot);

        photonStream.SendNext(gazePos);
        // The normal is a direction, so it is only rotated into root space, with no translation or
        // scale.
        photonStream.SendNext(Quaternion.Inverse(root.rotation) * gazeNormal);
    }

    public void Update()
    {
        var root = UnitySingleton<CollaborationManager>.Instance().m_RootTransform;

        // Zero scale is set every frame. The owner's own avatar stays hidden locally, and remote
        // avatars stay hidden until a root exists.
        transform.localScale = Vector3.zero;

        if (!photonView.isMine)
        {
            if (root == null)
            {
                return;
            }
            // Reverses the conversions done in OnWrite.
            transform.position = root.TransformPoint(correctPlayerPos);
            transform.rotation = root.rotation * correctPlayerRot;
            transform.localScale = new Vector3(1f, 1f, 1f);

            Vector3 gazePos = root.TransformPoint(correctGazePos);

            if (gazePos != prevGazePosition)
            {
                // The points run from the head to the gaze point and back, and are drawn as one
                // continuous line.
                Vector3[] points = new Vector3[3];
                points[0] = this.transform.position;
                points[1] = gazePos;
                points[2] = this.transform.position;
                if (gazeRayLine != null)
                {
                    GameObject.Destroy(gazeRayLine.vectorObject);
                }

                gazeRayLine = new Vectrosity.VectorLine("bbox2", points, gazeLineMaterial, 2f, Vectrosity.LineType.Continuous);
                gazeRayLine.Draw3D();
                prevGazePosition = gazePos;

                if (m_GazeCursor != null)
                {
                    // Turns the cursor's up axis to the hit normal, after rotating the normal back
                    // into world space.
                    Quaternion rot = Quaternion.FromToRotation(Vector3.up, root.rotation * correctGazeNormal);
                    m_GazeCursor.transform.position = gazePos;
                    m_GazeCursor.transform.rotation = rot;
                }
            }
        }


    }

    /// <summary>
    /// Instantiates the LineMaterial resource so that setting its color does not change the shared
    /// asset.
    /// </summary>
    private Material getColorMaterial(Color color)
    {
        Material mat = null;
        mat = Material.Instantiate(Resources.Load("Materials/LineMaterial", typeof(Material)) as Material);
        mat.color = color;

        return mat;
    }
}
