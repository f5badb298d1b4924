/*
 * Watches the first touch each frame and, when it begins, casts a ray from the main camera through
 * that point against this object's BoxCollider within 100 units. A hit raises EventModelTapped
 * with the assigned holder. Taps landing on UI are ignored.
 */
using UnityEngine;

public class ModelTapHandler : MonoBehaviour
{
	public ModelHolder modelHolder;
	public delegate void ModelTapped(ModelHolder holder);
	public event ModelTapped EventModelTapped;

    public bool checkClickEven = true;
    public void Update()
    {
        if (Input.touchCount > 0)
        {
            Touch touch = Input.GetTouch(0);
            if (touch.phase == TouchPhase.Began)
            {
                checkTouch(Input.GetTouch(0).position);
            }

        }
    }
    public void checkTouch(Vector2 position)
    {
        Debug.Log("CHECK TOUCH CALLED" + this.modelHolder.gameObject.name);
        var ray = Camera.main.ScreenPointToRay(position);
        checkModelTap(ray);
    }
    public void checkModelTap(Ray ray)
    {
		if (UtilFunctions.IsPointerOverUIObject())
		{
			return;
		}

		RaycastHit hit;
        BoxCollider boxCollider = this.gameObject.GetComponent<BoxCollider>();
        if (boxCollider.Raycast(ray, out hit, 100f))
        {
            Debug.Log("Raycast CALLED");
            GameObject touchedObject = hit.transform.gameObject;
            // Fires only when this component sits on the model's root GameObject and the event has
            // a subscriber.
            if ((modelHolder.GetModel().GetRootGameObject() == this.gameObject)&&EventModelTapped!=null) {
                EventModelTapped(modelHolder);

            }
        }
    }
}
