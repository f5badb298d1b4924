/*
 * Base for modal dialogs: a dialog is instantiated from a prefab resource and shown with OK and
 * cancel callbacks, and each button closes the panel before running its callback.
 */
using UnityEngine;

public class DlgBase : PanelBase
{
    public delegate void DialogOk();
    public delegate void DialogCancel();

    protected DialogOk m_oCallbackOk;
    protected DialogCancel m_oCallbackCancel;

    /// <summary>
    /// Loads the prefab by resource path, instantiates it at the origin and returns its T
    /// component, which is null if the prefab has none.
    /// </summary>
    public static T CreateDialog<T>(string sPrefabResourcePath) where T : DlgBase
    {
        UnityEngine.Object pObject = Resources.Load(sPrefabResourcePath);
        GameObject pGameObject = (GameObject)Object.Instantiate(pObject, new Vector3(0, 0, 0), Quaternion.identity);
        T pPanel = pGameObject.GetComponent<T>();
        return pPanel;
    }
    public virtual void ShowModal(DialogOk oCallbackOk, DialogCancel oCallbackCancel)
    {
        ShowModal(null, oCallbackOk, oCallbackCancel);
    }
    public virtual void ShowModal(PanelBase oParent, DialogOk oCallbackOk, DialogCancel oCallbackCancel)
    {
        m_oCallbackOk = oCallbackOk;
        m_oCallbackCancel = oCallbackCancel;
        ShowPanel(oParent, true);
    }
    public virtual void OnButtonOk()
    {
        ClosePanel();
        // Either callback may be null, in which case the button only closes the dialog.
        if (m_oCallbackOk != null)
            m_oCallbackOk();
    }
    public virtual void OnButtonCancel()
    {
        ClosePanel();
        if (m_oCallbackCancel != null)
            m_oCallbackCancel();
    }
}
