/*
 * Hands its object to the intro carousel if it is open; otherwise it removes only itself.
 */
using UnityEngine;

public class ShowWithCarouselModel : MonoBehaviour {

	// Use this for initialization
	void Start () 
	{
		if (IntroCarouselPanel.IsCarouselOpen)
		{
			IntroCarouselPanel.ShowWithModel(gameObject);
		}
		else
		{
			Destroy(this);
		}
	}
}
