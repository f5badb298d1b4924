/// <summary>
/// One placed instance of a definition, with its own transform, layer, hidden flag and optional
/// material override.
/// </summary>
public class ValnotecComponentReference
{
    public ValnotecComponentReference()
    {
        // -1 means no material override for this instance.
        m_oValnotecMaterial = -1;
    }

    public ValnotecComponentReference(int nEntityID, int nDefinitionID, string sDefinitionName, string sTransforms, string sFlipArray, int nLayerID, bool isHidden)
    {
        m_nDefinitionID = nDefinitionID;
        EntityID = nEntityID;
        m_nLayerID = nLayerID;
        m_sName = sDefinitionName;
        // The transform is stored as bytes produced by ParseFloats, which keeps the json keys and
        // values short. Code that reads it must decode the same layout.
        m_sTransform = ValnotecModelIO.ParseFloats(sTransforms);
        m_sFlipArray = ValnotecModelIO.ParseFloats(sFlipArray);
        m_bHidden = isHidden;

        m_oValnotecMaterial = -1;
    }


    public ValnotecComponentReference(int nEntityID, int nDefinitionID, string sDefinitionName, string sTransforms, string sFlipArray, int nLayerID, bool isHidden, ValnotecMaterial oMaterial)
    {
        m_nDefinitionID = nDefinitionID;
        EntityID = nEntityID;
        m_nLayerID = nLayerID;
        m_sName = sDefinitionName;
        m_sTransform = ValnotecModelIO.ParseFloats(sTransforms);
        m_sFlipArray = ValnotecModelIO.ParseFloats(sFlipArray);
        // A null material turns into -1 instead of throwing, so callers may pass null when there
        // is no override.
        m_oValnotecMaterial = (oMaterial == null) ? -1 : oMaterial.m_nMaterialIdx;
        m_bHidden = isHidden;
    }

    public override string ToString()
    {
        // Only the definition id is printed, so separate instances of the same definition look the
        // same here.
        return string.Format("{0}", m_nDefinitionID);
    }

    public int EntityID
    {
        get;
        set;
    }

    //
    // the layer of this component reference is important if we have
    // a custom component that looks like geometry but shouldn't be
    //
    public int m_nLayerID
    {
        get;
        set;
    }

    //
    // the id of the component definition (matches to a
    // ValnotecComponentDefinition.m_nEntityID)
    //
    public int m_nDefinitionID
    {
        get;
        set;
    }

    //
    // the name of the component (only useful for debugging)
    // component names do not need to be unique
    //
    public string m_sName
    {
        get;
        set;
    }

    //
    // is this component hidden? doesn't really matter for
    // custom components or behavior components but I
    // want to know it anyways
    //
    public bool m_bHidden
    {
        get;
        set;
    }

    //
    // floats that represent the transform as a 4x4 float array in column major order
    // I use bytes to cut down on key length in json
    //
    public byte [] m_sTransform 
    {
        get;
        set;
    }

    //
    // floats that represent the transform to apply when the transform
    // is flipped by the parent transform
    //
    public byte[] m_sFlipArray
    {
        get;
        set;
    }

    //
    // index of the material to use
    //
    public int m_oValnotecMaterial
    {
        get;
        set;
    }
}
