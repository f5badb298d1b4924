using UnityEngine;

/// <summary>
/// A magnifier shown while a finger is held: a camera with a narrow view, looking from the viewer
/// at the cursor, that draws the enlarged spot into its own texture.
/// </summary>
public class MagnifyControl : MonoBehaviour
{
    /// <summary>
    /// How much nearer the magnified spot looks.
    /// </summary>
    public const float Zoom = 4f;

    private Camera _camera;

    public RenderTexture Texture
    {
        get { return _camera.targetTexture; }
    }

    public static MagnifyControl Create()
    {
        GameObject oObject = new GameObject("Magnifier");
        MagnifyControl oControl = oObject.AddComponent<MagnifyControl>();
        oControl._camera = oObject.AddComponent<Camera>();
        oControl._camera.fieldOfView = Camera.main.fieldOfView / Zoom;
        oControl._camera.targetTexture = new RenderTexture(256, 256, 16);
        oControl.LateUpdate();
        return oControl;
    }

    public static void DestroyControl(MagnifyControl oControl)
    {
        if (oControl != null)
        {
            Destroy(oControl._camera.targetTexture);
            Destroy(oControl.gameObject);
        }
    }

    void LateUpdate()
    {
        transform.position = UnitySingleton<UnifiedCamera>.Instance().GetCameraPosition();
        Vector3? oCursor = UnitySingleton<CursorManager>.Instance().CursorPosition;
        if (oCursor.HasValue && oCursor.Value != transform.position)
        {
            transform.LookAt(oCursor.Value);
        }
    }
}
