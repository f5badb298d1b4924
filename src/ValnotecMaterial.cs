using UnityEngine;

/// <summary>
/// m_nMaterialIdx is the value that faces, definitions and references store in their material
/// fields.
/// </summary>
public class ValnotecMaterial
{
    public ValnotecMaterial()
    {
    }

    public ValnotecMaterial(int matIdx, string sType, string sName, bool bUseAlpha)
    {
        m_nMaterialIdx = matIdx;
        m_sType = sType;
        m_sName = sName;
        m_bUseAlpha = bUseAlpha;
        // The file name stays null until a material file is assigned.
        m_sMaterial = null;
    }

    public override string ToString()
    {
        return string.Format("{0} [{1}]", m_sName, m_sType);
    }

    //
    // the material idx
    //
    public int m_nMaterialIdx { get; set; }

    //
    // the material type (decal, texture, shader, color)
    //
    public string m_sType { get; set; }

    //
    // the color or shader name
    //
    public string m_sName { get; set; }

    //
    // use the alpha layer?
    //
    public bool m_bUseAlpha { get; set; }

    //
    // the width of the image
    //
    public float m_fWidth { get; set; }

    //
    // the height of the image
    //
    public float m_fHeight { get; set; }

    //
    // the currently used alpha value
    //
    public float m_fAlpha { get; set; }

    //
    // the material file name
    //
    public string m_sMaterial { get; set; }
}
