using System;
using System.Collections;
using System.Collections.Generic;
using Brimeto.Core;
using UnityEngine;

/// <summary>
/// A loaded model as the room, the holders and the scene and layer tabs see it, whatever file
/// format it came from.
/// </summary>
public interface IModel
{
    string ModelID { get; set; }

    string ModelName { get; set; }

    Bounds modelBounds { get; set; }

    GameObject GetRootGameObject();

    string GetCurrentSceneName();

    List<string> GetSceneNames();

    List<string> GetLayerNames();

    bool GetLayerVisibility(string layerName);

    /// <summary>
    /// Shows or hides a layer; returns the visibility it had before.
    /// </summary>
    bool SetLayerVisibility(string layerName, bool bShow);

    Result ShowScene(string scenename, bool moveCamera, float transitionTime = 1.0f);

    string GetScenePreviewFile(string sceneName);

    IEnumerator LoadModel(string filePath, Action<Result> completionAction);

    IEnumerator LoadModel(IDownloadData modelData, string resourcesPath, Action<Result> completionAction);

    void ResetModel();
}
