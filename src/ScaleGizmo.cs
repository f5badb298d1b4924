/*
 * Exposes on/off switches for a scale gizmo's three axis handles; each getter reads
 * activeInHierarchy, so it stays false after setting true while a parent is inactive.
 */
using UnityEngine;

public partial class ScaleGizmo : MonoBehaviour
{
    // The handles of the three axes
    public GameObject XAxis;
    public GameObject YAxis;
    public GameObject ZAxis;

    public bool XAxisActive {
        get { return XAxis.activeInHierarchy; }
        set { XAxis.SetActive(value); }
    }

    public bool YAxisActive {
        get { return YAxis.activeInHierarchy; }
        set { YAxis.SetActive(value); }
    }

    public bool ZAxisActive {
        get { return ZAxis.activeInHierarchy; }
        set { ZAxis.SetActive(value); }
    }
}
