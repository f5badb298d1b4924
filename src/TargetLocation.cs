/*
 * Holds a transform and the pose it should reach. Each Move call slerps it a fraction nSmooth of
 * the remaining way, so callers repeat Move until it returns true.
 */
using UnityEngine;

public partial class TargetLocation
{
    protected Transform m_oTransform;
    protected float m_nSmooth;
    protected Vector3 m_oTargetPosition;
    protected Quaternion m_oTargetRotation;

    public TargetLocation(Transform oTransform, Vector3 oTargetPosition, Quaternion oTargetRotation, float nSmooth)
    {
        m_oTransform = oTransform;
        m_oTargetPosition = oTargetPosition;
        m_oTargetRotation = oTargetRotation;
        m_nSmooth = nSmooth;
    }

    public bool Move()
    {
        return TransformUtils.LerpTransform(m_oTransform, m_oTargetPosition, m_oTargetRotation, m_nSmooth);
    }
}
