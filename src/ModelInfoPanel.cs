/*
 * Shows a pinnable panel listing a model's name, last-modified time and triangle count, and
 * switches to a settings view for the room's scene transition and delay times. ShowPanelForModel
 * stores the holder and its model before showing the panel. Start then builds the info list from
 * them, so the holder must be set before Start runs. OnAnimateSettings alternates between the list
 * and the settings view, loading values from RoomSettings when the view opens and saving edited
 * values when it closes.
 */
using System.Collections.Generic; // IEnumerator, List
using Brimeto.Core;
using UnityEngine;
using UnityEngine.UI; // For progression UI
using Photon;

public class ModelInfoPanel : PinnablePanel
{
    public ScrollRect ModelInfoList;
    public NumPadInputField TransitionTime;
    public NumPadInputField DelayTime;
    public GameObject SettingsPanel;

    private BrunoModelHolder _modelHolder = null;
    private IModel _model = null;

    public override void Start()
    {
        LoadModelInfo();
        base.Start();
    }

    public void ShowPanelForModel(BrunoModelHolder model)
    {
        _modelHolder = model;
        _model = model.GetModel();
        ShowPanel(true);
    }

    protected override void LeavePanel()
    {
        // Leaving the panel is signalled to StateManager as a Cancel input.
        StateManager.Instance().NotifyDispatched(SM_INPUT.Cancel);
    }

    private void LoadModelInfo()
    {
        List<KeyValuePair<string, string>> infos = new List<KeyValuePair<string, string>>();
        BrunoModelData data = _modelHolder.Data;

        // The model's own name wins; the holder's display name is used only when ModelName is
        // null, so an empty name is kept.
        infos.Add(new KeyValuePair<string, string>(SM.T("Model Name", "The name of this model"), _model.ModelName ?? data.DisplayName));

        FileInfoEx info;
        // The last-modified row appears only when file info for the holder's data file can be
        // read.
        Result r = PlatformUtils.GetFileInfo(data.InternalDataFile, out info);
        if (!r.Failed())
        {
            infos.Add(new KeyValuePair<string, string>(SM.T("Last Modified", "When this model was last modified"), info.m_oLastModifiedTime.ToString()));
        }
        // "n0" groups digits with no decimals, so 12345 shows as 12,345 in an English culture.
        infos.Add(new KeyValuePair<string, string>(SM.T("Polygons", "The number of polygons in this model"), CountPolygons(_modelHolder.transform).ToString("n0")));

        EntityInfoAttributeTab.AddScrollListItems(infos, ModelInfoList.content);
    }

    /// <summary>
    /// Counts triangles across every MeshFilter under parent, parent included; inactive children
    /// are skipped by GetComponentsInChildren's default. Only submeshes with Triangles topology
    /// count, every three indices being one polygon, so a submesh of 36 indices adds 12. Quad, line
    /// and point submeshes add nothing.
    /// </summary>
    private int CountPolygons(Transform parent)
    {
        int polyCount = 0;

        MeshFilter[] meshFilters = parent.GetComponentsInChildren<MeshFilter>();
        foreach (MeshFilter filter in meshFilters)
        {
            UnityEngine.Mesh mesh = filter.sharedMesh;
            if (mesh != null)
            {
                for (int i = 0; i < mesh.subMeshCount; ++i)
                {
                    if (mesh.GetTopology(i) == MeshTopology.Triangles)
                    {
                        int[] tris = mesh.GetTriangles(i);
                        if (tris != null)
                            polyCount += tris.Length / 3;
                    }
                }
            }
        }

        return polyCount;
    }

    public void OnAnimateSettings()
    {
        if (!SettingsPanel.activeInHierarchy)
        {
            // Opening: the fields are filled with the current settings to one decimal, so a value
            // of 2 shows as 2.0.
            TransitionTime.text = Singleton<RoomSettings>.Instance().SceneTransitionTime.ToString("0.0");
            DelayTime.text = Singleton<RoomSettings>.Instance().SceneDelayTime.ToString("0.0");
        }
        else
        {
            // Closing: each field is written back only if it is non-empty and parses, so a blank
            // or bad entry keeps the previous setting; Save runs either way.
            float value = 0.0f;
            if (TransitionTime.text.Length > 0 && float.TryParse(TransitionTime.text, out value))
                Singleton<RoomSettings>.Instance().SceneTransitionTime = value;

            if (DelayTime.text.Length > 0 && float.TryParse(DelayTime.text, out value))
                Singleton<RoomSettings>.Instance().SceneDelayTime = value;

            Singleton<RoomSettings>.Instance().Save();
        }
        
        // The settings view flips state, then the info list takes the opposite of that new state,
        // so the list hides while settings show and reappears when they close.
        SettingsPanel.SetActive(!SettingsPanel.activeInHierarchy);
        ModelInfoList.gameObject.SetActive(!SettingsPanel.activeInHierarchy);
    }
}
