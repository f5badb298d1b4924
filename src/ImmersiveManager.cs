using UnityEngine;

/// <summary>
/// Takes a model from the tabletop into immersive mode: full size, around the viewer.
/// </summary>
public class ImmersiveManager : UnitySingleton<ImmersiveManager>
{
    /// <summary>
    /// Scales the model to 1:1 with its origin on the floor under the viewer, keeping its
    /// rotation; the holder keeps the tabletop pose to go back to.
    /// </summary>
    public void LaunchImmersiveMode(ModelHolder holder)
    {
        Camera cam = Camera.main;
        Vector3 viewer = cam != null ? cam.transform.position : Vector3.zero;
        holder.SetImmersiveMode(new Vector3(viewer.x, 0, viewer.z), holder.GetModelRotation(), 1.0f);
    }
}
