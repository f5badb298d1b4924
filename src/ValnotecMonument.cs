/*
 * Records a marker's kind together with its position and rotation data.
 */
using UnityEngine;

public class ValnotecMonument
{
    public enum MonumentType
    {
        Unknown,
        Origin
    }
    
    public ValnotecMonument()
    {

    }
    
    /// <summary>
    /// Reads Unknown, the enum's first value, until assigned.
    /// </summary>
    public MonumentType m_MonumentType {get;set;}
    
    public Vector3Data m_PositionVector {get;set;}
    
    public QuaternionData m_PositionQuaternion {get;set;}
}
