/// <summary>
/// A position or direction as three plain floats. A class, so an unset value is null (the
/// serializer writes a presence flag for it).
/// </summary>
public class Vector3Data
{
    public float x;
    public float y;
    public float z;
}
