using UnityEngine;

[ExecuteInEditMode]
public class SolidColor : MonoBehaviour {

    public Color ObjectColor;

    private Color currentColor;
    private Material materialColored;
    // Update is called once per frame
    void Update()
    {
        // A new material is made only when the color changes; a color left at its default
        // (0,0,0,0) never creates one.
        if (ObjectColor != currentColor)
        {
            materialColored = new Material(Shader.Find("Diffuse"));
            materialColored.color = currentColor = ObjectColor;
            GetComponent<Renderer>().material = materialColored;
        }
    }
}
