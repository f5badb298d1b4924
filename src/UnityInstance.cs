/*
 * Holds one placed instance of a UnityDefinition: entity id, name, offset transform, hand-system
 * value, hidden face indexes and bounding box. The constructor gives every instance a new Guid,
 * which WorkspaceLod uses as its dictionary key.
 */
using System;
using System.Collections.Generic;
using Tekla.Technology.Proto.SimplifiedBimModel;
using UnityEngine;


public class UnityInstance  
{
    public int m_nEntityID;
    public Guid mUniqueID;
    public string m_sName;
    public Matrix4x4 mOffsetTransform;
    public float mHandSystem;
    public UnityDefinition mDefinition;
    public List<int> HiddenFaces;

    public UnityInstance(int entityID, string name, UnityDefinition definition)
    {
        m_nEntityID = entityID;
        m_sName = name;
        mDefinition = definition;
        HiddenFaces = new List<int>();
        mUniqueID = Guid.NewGuid();
    }
    /// <summary>
    /// Not set by the constructor; WorkspaceLod reads it to build its box tree.
    /// </summary>
    public AxisAlignedBox3 mBoundingBox;
    }
