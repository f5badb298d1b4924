/*
 * Each frame, places this cursor object along the current input ray at the distance where the ray
 * meets the model, and picks a status sprite from the room mode. The cursor is scaled in
 * proportion to that distance, so it keeps about the same on-screen size. The last hit distance is
 * kept and reused whenever the ray misses or a hit is not accepted.
 */
using PRIROVEX;
using UnityEngine;
using UnityEngine.UI;

public class RoomCursor : MonoBehaviour
{

    public Image StatusImage;
	public Sprite MenuSprite;
	public Sprite EditSprite;
    public Sprite EditDoneSprite;
	public Sprite WalkSprite;
    /// <summary>
    /// Remembered cursor distance. It starts at one unit and is replaced only by an accepted model
    /// hit.
    /// </summary>
    private float _defaultDistance = 1f;
    private int _modelLayerMask;
    private int _modelLayer;
    private bool _showDoubleClickMenu;
    private bool _showSpriteImage = true;

    public bool ShowDoubleClickMenu {
        get {
            return _showDoubleClickMenu;
        }
        set {
            _showDoubleClickMenu = value;
        }
    }

    public bool ShowSpriteImage {
        get {
            return _showSpriteImage;
        }
        set {
            _showSpriteImage = value;
        }
    }

    void Start() {
        _modelLayerMask = LayerMask.GetMask("Model");
        _modelLayer = Singleton<LayerCache>.Instance().m_nModelLayer;
	}
    void Update() {
        Ray ray = UnitySingleton<InputManager>.Instance().GetCurrentRay();
        float distance = _defaultDistance;

        // Modes other than these two leave distance at the remembered value and the sprite
        // unchanged.
        switch (UnitySingleton<RoomManager>.Instance().Mode)
        {
		case RoomManager.RoomMode.ExploreMode:
			var raycastHit = RaycastUtils.RayCastModel(ray, _modelLayerMask, _modelLayer, 1000f);
			distance = raycastHit.HasValue ? raycastHit.Value.distance : float.MaxValue;
			// A hit counts only when moving around is allowed. Otherwise the cursor stays at its
			// old distance even if the ray hits the model.
			if(raycastHit.HasValue && Singleton<RemoteRegistrationManager>.Instance().CanMoveAround)
            {
				StatusImage.sprite = EditSprite;
				_defaultDistance = distance;
            }
            else
            {
				distance = _defaultDistance;
				StatusImage.sprite = MenuSprite;
            }
            break;
        case RoomManager.RoomMode.ImmersiveMode:
            {
			var immersiveHit = RaycastUtils.RayCastModel(ray, _modelLayerMask, _modelLayer, 1000f);
			if(immersiveHit != null) {
				// A miss keeps the previous distance. The sprite depends only on
				// ShowDoubleClickMenu, not on the hit.
				distance = _defaultDistance = immersiveHit.Value.distance;
			}
			StatusImage.sprite = _showDoubleClickMenu ? MenuSprite : WalkSprite;
            break;
            }
        }

		StatusImage.enabled = _showSpriteImage;

        // move us to where the ray intercepts the model
        distance -= 0.01f; // to keep from z-fighting when the cursor intersects the model

        Vector3 end = ray.origin + ray.direction.normalized * distance;

        transform.position = end;
        transform.rotation = UnitySingleton<UnifiedCamera>.Instance().GetCenterTransform().rotation;
        // The distance was already pulled in by 0.01. For example, a hit at 3.0 puts the cursor at
        // 2.99 with scale 2.99, three times its size at distance 1.
        transform.localScale = Vector3.one * distance;
    }
}
