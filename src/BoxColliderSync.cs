/*
 * Keeps a BoxCollider matched to its RectTransform each frame, copying the rect's width, height
 * and center with a fixed depth of 1 and a z center of 0.
 */
using UnityEngine;

[RequireComponent(typeof(BoxCollider))]
[RequireComponent(typeof(RectTransform))]
public class BoxColliderSync : MonoBehaviour
{
	private BoxCollider _collider;
	private RectTransform _rect;
	// Use this for initialization
	void Start () 
	{
		_rect = GetComponent<RectTransform>();
		_collider = GetComponent<BoxCollider>();
	}
	
	// Update is called once per frame
	void Update () 
	{
		float width = _rect.rect.width;
		float height = _rect.rect.height;
		float center_x = _rect.rect.center.x;
		float center_y = _rect.rect.center.y;

		Vector3 size = _collider.size, center = _collider.center;

		// Only x and y are compared, so the collider is rewritten only when the rect itself
		// changes.
		if( size.x != width || size.y != height  || 
			center_x != center.x || center_y != center.y )
		{
			_collider.size = new Vector3( width, height, 1 );
			_collider.center = new Vector3( center_x, center_y, 0 );
		}
	}
}
