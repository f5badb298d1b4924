using System;
using System.Collections;
using System.Collections.Generic;
using Brimeto.Core;
using UnityEngine;

/// <summary>
/// An object already in the scene handed to a model holder as a model: it has no file, scenes or
/// layers of its own.
/// </summary>
public partial class ModelWrapper : IModel
{
	GameObject m_oGameObject;

	public string ModelID {get; set;}

	public string ModelName {get; set;}

	public ModelWrapper(GameObject oGameObject)
	{
		m_oGameObject = oGameObject;
	}

	public Bounds modelBounds {get; set;}

	public GameObject GetRootGameObject()
	{
		return m_oGameObject;
	}

	public string GetCurrentSceneName()
	{
		return null;
	}

	public List<string> GetSceneNames()
	{
		return new List<string>();
	}

	public List<string> GetLayerNames()
	{
		return new List<string>();
	}

	public bool GetLayerVisibility(string layerName)
	{
		return true;
	}

	public bool SetLayerVisibility(string layerName, bool bShow)
	{
		return true;
	}

	public Result ShowScene(string scenename, bool moveCamera, float transitionTime = 1.0f)
	{
		return new Result(WINERROR.ERROR_BAD_ARGUMENTS, "The model has no scenes");
	}

	public string GetScenePreviewFile(string sceneName)
	{
		return null;
	}

	/// <summary>
	/// The wrapped object is the model, so there is nothing to read: a load reports failure.
	/// </summary>
	public IEnumerator LoadModel(string filePath, Action<Result> completionAction)
	{
		completionAction(new Result(WINERROR.ERROR_NOINTERFACE, "A wrapped object loads no file"));
		yield break;
	}

	public IEnumerator LoadModel(IDownloadData modelData, string resourcesPath, Action<Result> completionAction)
	{
		return LoadModel(modelData.m_sModelFilename, completionAction);
	}

    /// <summary>
    /// Clears every child of the root transform; the root object itself stays attached and is not
    /// destroyed.
    /// </summary>
    public void ResetModel()
	{
		if( m_oGameObject != null )
			TransformUtils.Clear( m_oGameObject.transform );
	}
}
