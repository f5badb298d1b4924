/*
 * Exposes three axis arrow objects as visibility flags; reading uses activeInHierarchy, so it can
 * be false after setting true while a parent is inactive.
 */
using UnityEngine;

public partial class MoveGizmo : MonoBehaviour
{
    // The arrows of the three axes
    public GameObject XAxis;
    public GameObject YAxis;
    public GameObject ZAxis;

    public bool XAxisActive { get { return XAxis.activeInHierarchy; } set { XAxis.SetActive(value); } }
    public bool YAxisActive { get { return YAxis.activeInHierarchy; } set { YAxis.SetActive(value); } }
    public bool ZAxisActive { get { return ZAxis.activeInHierarchy; } set { ZAxis.SetActive(value); } }
}
