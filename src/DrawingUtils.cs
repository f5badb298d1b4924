/*
 * Builds debug geometry in the scene: coloured spheres, and axis gizmos made either of rows of
 * small spheres or of a two-point LineRenderer. CreateAxis calls CreateAxizLineSegment three
 * times, which in turn calls CreateSphere for each dot, and every piece is parented under a single
 * root object. All materials use the "Custom/Standard-OnTop" shader, which is looked up by name at
 * run time.
 */
using UnityEngine;


public static class DrawingUtils
{
    ////////////////////////////////////////////////////////////////////////////////////////
    // We use this during testing, but could leave it in in case we decide to do some type of drawing
    // in Unity.
    ////////////////////////////////////////////////////////////////////////////////////////
    public static GameObject CreateSphere(Vector3 oPosition, Color nColor, float nDiameter)
    {
        GameObject oGameObject = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        // With no parent, localScale equals world scale, so nDiameter becomes the sphere's world
        // diameter because the built-in sphere primitive has a diameter of 1.
        oGameObject.transform.parent = null;
        oGameObject.transform.localScale = new Vector3(nDiameter, nDiameter, nDiameter);
        oGameObject.transform.position = oPosition;
        oGameObject.transform.localRotation = Quaternion.identity;
        Renderer oRenderer = oGameObject.GetComponent<Renderer>();
        oRenderer.material = new Material(Shader.Find("Custom/Standard-OnTop"));
        oRenderer.material.SetColor("_Color", nColor);
        return oGameObject;
    }
    public static GameObject CreateAxis(float nSize)
    {
        GameObject oAxis = new GameObject("Axis");

        // Each axis starts at the origin and is nSize long, with X red, Y green and Z blue;
        // SetParent with true keeps each segment's world position.
        GameObject oAxisSegmentX = CreateAxizLineSegment(new Vector3(0, 0, 0), new Vector3(nSize, 0, 0), UnityEngine.Color.red);
        oAxisSegmentX.transform.SetParent(oAxis.transform, true);
        GameObject oAxisSegmentY = CreateAxizLineSegment(new Vector3(0, 0, 0), new Vector3(0, nSize, 0), UnityEngine.Color.green);
        oAxisSegmentY.transform.SetParent(oAxis.transform, true);
        GameObject oAxisSegmentZ = CreateAxizLineSegment(new Vector3(0, 0, 0), new Vector3(0, 0, nSize), UnityEngine.Color.blue);
        oAxisSegmentZ.transform.SetParent(oAxis.transform, true);

        return oAxis;
    }

    public static GameObject CreateAxizLineSegment(Vector3 oPointA, Vector3 oPointB, Color nColor)
    {
        GameObject oAxisSegment = new GameObject("AxisLineSegment");

        // The loop is inclusive, so 21 dots are placed at t = i1/20; for a segment from (0,0,0) to
        // (1,0,0) they sit at x = 0, 0.05, ..., 1.0.
        int nNumberOfPoints = 20;
        for(int i1 = 0; i1 <= nNumberOfPoints; i1++)
        {
            Vector3 v = oPointB - oPointA;
            float nDistance = Vector3.Distance(oPointA, oPointB);
            // Equivalent to oPointA + v * t; if the two points coincide, normalized is the zero
            // vector and every dot lands on oPointA.
            Vector3 oPoint = oPointA + v.normalized * nDistance * ((float)i1 / (float)nNumberOfPoints);

            GameObject oDot = DrawingUtils.CreateSphere(oPoint, nColor, 0.01f);
            oDot.transform.SetParent(oAxisSegment.transform, true);

            Renderer rend = oDot.GetComponent<Renderer>();
            rend.material = new Material(Shader.Find("Custom/Standard-OnTop"));
            rend.material.color = nColor;
        }
        return oAxisSegment;
    }

    // Alternate method of doing the same thing as above.
    public static GameObject CreateAxisLineRenderer(Vector3 oPointA, Vector3 oPointB, Color nColor)
    {
        GameObject oAxisLine = new GameObject("AxizLine");
        LineRenderer lineRenderer = oAxisLine.AddComponent<LineRenderer>();
        lineRenderer.SetVertexCount(2);
        lineRenderer.SetPosition(0, oPointA);
        lineRenderer.SetPosition(1, oPointB);
        // Both ends use a width of 0.02, giving a line of uniform thickness.
        lineRenderer.SetWidth(0.02f, 0.02f);
        lineRenderer.material = new Material(Shader.Find("Custom/Standard-OnTop"));
        lineRenderer.material.color = nColor;

        return oAxisLine;
    }
}
