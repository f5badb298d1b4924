/// <summary>
/// A rotation as four plain floats, w last as in UnityEngine.Quaternion. A class, so an unset
/// value is null.
/// </summary>
public class QuaternionData
{
    public float x;
    public float y;
    public float z;
    public float w;
}
