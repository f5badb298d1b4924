/*
 * Darkens the screen by drawing a black quad just in front of the main camera and animating its
 * material alpha, using one shared instance reached through static calls. FadeOut builds the quad
 * once from a prefab, raises alpha from 0 to 1 and leaves the state at Faded. FadeIn works only
 * from Faded, lowers alpha back to 0 and hides the quad. FadeFull chains the two with a short
 * pause in between. While the quad is visible, Update moves its corners every frame so it stays in
 * front of the camera. The _fadeState field gates both fades, so calls made at the wrong stage are
 * dropped and their callbacks never run.
 */
using System;
using System.Collections;
using UnityEngine;

public partial class ScreenFadeMgr : UnitySingleton<ScreenFadeMgr>
{		
	/// <summary>
	/// Runs None, FadingOut, Faded, FadingIn, then back to None; only None allows a fade out and
	/// only Faded allows a fade in.
	/// </summary>
	private enum FadeState
	{
		None,
		FadingIn,
		Faded,
		FadingOut
	}
	
	private FadeState _fadeState;
	
	private GameObject _fadePlane;
	private Mesh _fadeMesh;
	private Material _fadeMaterial;
	/// <summary>
	/// Mesh vertex array, shared with _fadeMesh: it is all zeros until Update first fills it with
	/// world-space corners.
	/// </summary>
	private Vector3[] _cameraCorners = new Vector3[4];
	public Vector3 planeRotation = new Vector3(0, 0, 0);
	public float camDist =2.0f;
	/// <summary>
	/// onDone runs one frame after alpha reaches 1; the call is ignored, and onDone is never
	/// invoked, if the state is not None.
	/// </summary>
	public static void FadeOut(float timeInS, Action onDone = null)
	{
		UnitySingleton<ScreenFadeMgr>.Instance()._FadeOut(timeInS, onDone);	
	}
	
	/// <summary>
	/// Does nothing, and never calls onDone, unless a previous fade out has finished and the screen
	/// is fully dark.
	/// </summary>
	public static void FadeIn(float timeInS, Action onDone = null)
	{
		UnitySingleton<ScreenFadeMgr>.Instance()._FadeIn(timeInS, onDone);		
	}

    /// <summary>
    /// A NaN timeInS means the fade in reuses the fade out time: FadeFull(0.5f, cb) fades out over
    /// 0.5 s, calls cb, waits 0.01 s, then fades in over 0.5 s. onDoneOut is called without a null
    /// check, so it must be non-null.
    /// </summary>
    public static void FadeFull(float timeOutInS, Action onDoneOut, Action onDoneIn = null, float timeInS = float.NaN)
    {
        if (float.IsNaN(timeInS))
        {
            timeInS = timeOutInS;
        }
        FadeOut(timeOutInS, () => {
            onDoneOut();
            UnitySingleton<ScreenFadeMgr>.Instance().StartCoroutine(
                UnitySingleton<ScreenFadeMgr>.Instance().FadeWait(0.01f, ()=>FadeIn(timeInS, onDoneIn)));
        });
    }

    /// <summary>
    /// Time.time is checked once per frame, so even a very short wait lasts at least one frame.
    /// </summary>
    IEnumerator FadeWait(float timeInS, Action onDone)
    {
        float startTime = Time.time;
        while (Time.time < startTime + timeInS)
        {
            yield return null;
        }
        if (onDone != null)
        {
            onDone();
        }
    }
    
    /// <summary>
    /// Creates the quad only once; later calls return early. Triangles 0-1-2 and 0-2-3 split the
    /// four corners, in the order Update writes them, into two halves of one quad.
    /// </summary>
    void _CreateFadePlane()
	{
		if (_fadePlane != null)
		{
			return;	
		}
		
		_fadePlane= Instantiate(Resources.Load<GameObject>("Prefabs/FadePlane"));				
		
		_fadeMesh = new Mesh();
		_fadeMesh.vertices = _cameraCorners;
		_fadeMesh.triangles = new int[] {0, 1, 2, 0, 2, 3};
		
		_fadePlane.GetComponent<MeshFilter>().sharedMesh = _fadeMesh;
		_fadeMaterial = _fadePlane.GetComponent<MeshRenderer>().sharedMaterial;
		
		// Stays hidden until a fade switches it on.
		_fadePlane.SetActive(false);
	}
	
	void _FadeOut(float timeInS, Action onDone)
	{
		// The quad is built before the state check, so _fadeMaterial exists for the rest of the
		// fade cycle, including _FadeIn, which never builds it.
		_CreateFadePlane();
		if (_fadeState != FadeState.None)
		{
			return;
		}
		
		_fadeMaterial.color = new Color(0,0,0,0);
		
		_fadePlane.SetActive(true);
		
		StartCoroutine(_DoFadeOut(timeInS, onDone));
	}
	
	/// <summary>
	/// Alpha rises linearly with elapsed time: with timeInS 2, alpha is 0.25 after 0.5 s. The loop
	/// stops short of 1, so alpha is set to 1 afterwards, and the extra yield delays onDone by one
	/// frame after the state becomes Faded.
	/// </summary>
	IEnumerator _DoFadeOut(float timeInS, Action onDone)
	{
		_fadeState = FadeState.FadingOut;
		
		float startTime = Time.time;
		while (Time.time < startTime + timeInS)
		{
			float alpha = (Time.time - startTime) / timeInS;
			_fadeMaterial.color = new Color(0,0,0,alpha);
			yield return null;
		}
		
		_fadeMaterial.color = new Color(0,0,0,1);
		
		_fadeState = FadeState.Faded;
		yield return null;
		
		if (onDone != null)
		{
			onDone();
		}
	}
	
	void _FadeIn(float timeInS, Action onDone)
	{
		if (_fadeState != FadeState.Faded)
		{
			return;
		}
		
		_fadeMaterial.color = new Color(0,0,0,0);
		
		_fadePlane.SetActive(true);
		
		StartCoroutine(_DoFadeIn(timeInS, onDone));		
	}
	
	IEnumerator _DoFadeIn(float timeInS, Action onDone)
	{
		_fadeState = FadeState.FadingIn;
		
		float startTime = Time.time;
		while (Time.time < startTime + timeInS)
		{
			float progress = (Time.time - startTime) / timeInS;			
			// The squared progress keeps the screen dark for longer and clears it faster near the
			// end: halfway through, alpha is 1 - 0.25 = 0.75.
			_fadeMaterial.color = new Color(0,0,0,1-(progress*progress));
			yield return null;
		}
		
		_fadeMaterial.color = new Color(0,0,0,0);
		// Deactivating the quad also stops Update from moving its corners.
		_fadePlane.SetActive(false);
		
		_fadeState = FadeState.None;
		yield return null;
		
		if (onDone != null)
		{
			onDone();
		}
	}
	
	// Update is called once per frame
	void Update () 
	{
		if (_fadePlane != null && _fadePlane.activeInHierarchy)
		{
			// Placing the quad at twice the near clip distance keeps it beyond the near plane, so
			// it is not clipped away.
			camDist = 2 * Camera.main.nearClipPlane;
			
			//put it close to camera
			
			_cameraCorners[0] = Camera.main.ViewportToWorldPoint(new Vector3(-1,-1, camDist));
			// Viewport coordinates from -1 to 2 stretch the quad one viewport width past every
			// screen edge. The corner order is bottom-left, top-left, top-right, bottom-right,
			// which matches the triangle indices.
			_cameraCorners[1] = Camera.main.ViewportToWorldPoint(new Vector3(-1, 2, camDist));
			_cameraCorners[2] = Camera.main.ViewportToWorldPoint(new Vector3( 2, 2, camDist));
			_cameraCorners[3] = Camera.main.ViewportToWorldPoint(new Vector3( 2,-1, camDist));
			_fadeMesh.vertices = _cameraCorners;
			// The bounds are recalculated because the vertices moved; stale bounds could get the
			// quad culled.
			_fadeMesh.RecalculateBounds();			
		}
	}
}
