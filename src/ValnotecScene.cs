/*
 * Describes a saved scene by its label, a camera built from three separately staged vectors, the
 * names of inactive layers and a list of hidden entities.
 */
using System.Collections.Generic;

public class ValnotecScene
{
    public bool UseHiddenLayers = true;
    public bool UseHiddenEntities = true;

    public ValnotecScene()
    {
        InactiveLayers = new List<string>();
        HiddenEntities = new List<ValnotecEntity>();
    }

    public ValnotecScene(string name)
    {
        Label = name;
        InactiveLayers = new List<string>();
        HiddenEntities = new List<ValnotecEntity>();
    }

    public int EntityID { get; set; }

    public string Label { get; set; }

    public CameraData m_Camera { get; set; }

    /// <summary>
    /// These three vectors are only staged here and have no effect until UpdateCamera builds
    /// m_Camera from them.
    /// </summary>
    private Vector3Data cameraPosition;

    private Vector3Data cameraTarget;

    private Vector3Data cameraUp;

    public List<string> InactiveLayers { get; set; }

    public List<ValnotecEntity> HiddenEntities { get; set; }

    public void SetCameraPosition(Vector3Data position) {
        cameraPosition = position;
    }

    public void SetCameraTarget(Vector3Data target) {
        cameraTarget = target;
    }

    public void SetCameraUp(Vector3Data up) {
        cameraUp = up;
    }

    /// <summary>
    /// Call after the three setters, since m_Camera is built from whatever vectors are stored at
    /// this moment; later setter calls leave it unchanged until this runs again.
    /// </summary>
    public void UpdateCamera()
    {
        m_Camera = new CameraData(cameraPosition, cameraTarget, cameraUp);
    }

    /// <summary>
    /// Appends with no duplicate check, so a name added twice is listed twice.
    /// </summary>
    public void AddInactiveLayer(string layerName)
    {
        InactiveLayers.Add(layerName);
    }

}
