/*
 * Data holder for material settings: diffuse color, texture name, entity id string, index,
 * transparency, alpha and size.
 */
using UnityEngine;

public class UnityMaterial  {

    public Color DiffuseColor;
    public string TextureName;
    public string EntityID;
    public int Index;
    public bool IsTransparent;
    public float Alpha;
    public float Width;
    public float Height;


    public UnityMaterial()
    {
    }

}
