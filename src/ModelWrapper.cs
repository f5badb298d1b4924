using UnityEngine;

public partial class ModelWrapper : IModel
{
	public ModelWrapper(GameObject oGameObject)
	{
		m_oGameObject = oGameObject;
	}

	public Bounds modelBounds {get; set;}

	public GameObject GetRootGameObject()
	{
		return m_oGameObject;
	}

    /// <summary>
    /// Clears every child of the root transform; the root object itself stays attached and is not
    /// destroyed.
    /// </summary>
    public void ResetModel()
	{
		if( m_oGameObject != null )
			TransformUtils.Clear( m_oGameObject.transform );
	}
}
