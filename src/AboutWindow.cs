/*
 * Shows an about panel with the app name and version plus this device's host name and IP address.
 * Toggle opens or closes the panel under a given parent.
 */
using UnityEngine;
using UnityEngine.UI;

public partial class AboutWindow : MonoBehaviour
{
    public Text VersionText;
    public Text HostText;
    public Text IPText;

    /// <summary>
    /// The window prefab, loaded once.
    /// </summary>
    private static GameObject _template;

    /// <summary>
    /// Looks for an existing window anywhere under parent. If there is none, it instantiates the
    /// prefab there; if there is one, it destroys it, so repeated calls alternate between open and
    /// closed.
    /// </summary>
    public static void Toggle(Transform parent)
    {
        var it = parent.GetComponentInChildren<AboutWindow>();
        if (it == null)
        {
            if (_template == null)
                _template = Resources.Load<GameObject>("Prefabs/AboutWindow");

            var itemObj = Instantiate(_template);
            itemObj.transform.SetParent(parent, false);
        }
        else
        {
            Destroy(it.gameObject);
        }
    }

    // Use this for initialization
    void Start()
    {
        VersionText.text = string.Format("{0} v{1}", Application.productName, Application.version);
        
        HostText.text = string.Format(SM.T("Host: {0}", "Indicates the hostname for this device"), HTTPServer.Instance().HostName);
        IPText.text = string.Format(SM.T("IP: {0}", "Indicates the IP address for this device"), HTTPServer.Instance().HostIPAddress);
    }

    public void OnClose()
    {
        Destroy(gameObject);
    }
}
