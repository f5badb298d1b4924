/*
 * Unity component that only stores public per-object fields: an int count, a matrix, three axis
 * vectors and a string list.
 */
using System.Collections.Generic;
using UnityEngine;

public class ObjectInformation : MonoBehaviour {
    public int VectexCount;
    public Matrix4x4 ValnotecTransform;
    public Vector3 ValnotecXAxis;
    public Vector3 ValnotecYAxis;
    public Vector3 ValnotecZAxis;
    public List<string> FixesApplied;
}
