/*
 * Fills three labels once at start: the app name and version, and the host name and IP address
 * read from the HTTPServer singleton.
 */
using UnityEngine.UI;
using UnityEngine;

public class AboutTabItem : ToolBase
{
    public Text VersionText;
    public Text HostText;
    public Text IPText;

    void Start()
    {
        string productName = Application.productName;
        string version = Application.version;

        VersionText.text = string.Format("{0} v{1}", productName, version);
        HostText.text = string.Format(SM.T("Host: {0}"), HTTPServer.Instance().HostName);
        IPText.text = string.Format(SM.T("IP: {0}"), HTTPServer.Instance().HostIPAddress);
    }
}
