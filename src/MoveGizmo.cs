using UnityEngine;

public partial class MoveGizmo : MonoBehaviour
{
    /// <summary>
    /// Reads activeInHierarchy, so an axis reports inactive whenever the gizmo itself is inactive,
    /// even if its own flag is set.
    /// </summary>
    public bool XAxisActive { get { return XAxis.activeInHierarchy; } set { XAxis.SetActive(value); } }
    public bool YAxisActive { get { return YAxis.activeInHierarchy; } set { YAxis.SetActive(value); } }
    public bool ZAxisActive { get { return ZAxis.activeInHierarchy; } set { ZAxis.SetActive(value); } }
}
