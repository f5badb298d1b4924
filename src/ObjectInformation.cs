using System.Collections.Generic;
using UnityEngine;

public class ObjectInformation : MonoBehaviour {
    public int VectexCount;
    public Matrix4x4 ValnotecTransform;
    public List<string> FixesApplied;
}
