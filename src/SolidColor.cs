using UnityEngine;

[ExecuteInEditMode]
public class SolidColor : MonoBehaviour {

    public Color ObjectColor;

    private Color currentColor;
    private Material materialColored;
    // Update is called once per frame
    void Update()
    {
        // A material is made on the first color change and reused after; a color left at its default
        // (0,0,0,0) never creates one.
        if (ObjectColor != currentColor)
        {
            if (materialColored == null)
                materialColored = new Material(Shader.Find("Diffuse"));
            materialColored.color = currentColor = ObjectColor;
            GetComponent<Renderer>().material = materialColored;
        }
    }
}
