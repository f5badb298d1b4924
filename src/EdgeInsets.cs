/// <summary>
/// Margins in from each edge of a rect (pixels), e.g. a screen's notch and rounded corners.
/// </summary>
public struct EdgeInsets
{
    public float left;
    public float right;
    public float top;
    public float bottom;

    public static EdgeInsets Zero
    {
        get { return new EdgeInsets(); }
    }

    public bool IsZero
    {
        get { return left == 0f && right == 0f && top == 0f && bottom == 0f; }
    }

    /// <summary>
    /// Every margin scaled by nScale.
    /// </summary>
    public static EdgeInsets operator *(EdgeInsets oInsets, float nScale)
    {
        oInsets.left *= nScale;
        oInsets.right *= nScale;
        oInsets.top *= nScale;
        oInsets.bottom *= nScale;
        return oInsets;
    }
}
