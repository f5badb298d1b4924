using UnityEngine;

/// <summary>
/// A model whose scenes give an eye position for immersive mode.
/// </summary>
public interface IImmersiveModeProvider
{
    Vector3? GetScenePosition(string sceneName);
}
