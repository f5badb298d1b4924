using UnityEngine;

/// <summary>
/// What a model moves when a scene asks for a new camera view: the holder showing it.
/// </summary>
public interface IValnoTecModelViewer
{
    void SetModelRotation(Quaternion oRotation, bool bNotify);

    void TransitionModelRotation(Quaternion rotation, float transitionTimeInSeconds);

    void SetModelPosition(Vector3 oPosition, bool bNotify);

    void TransitionModelPosition(Vector3 destPosition, float transitionTimeInSeconds);
}
