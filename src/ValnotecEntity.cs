/*
 * Wraps a single face or edge with an entity id and a type tag, and gathers such wrappers in a
 * list.
 */
using System.Collections.Generic;
using UnityEngine;

public class ValnotecEntity
{
    public enum eType
    {
        Face,
        Edge
    }

    /// <summary>
    /// This and the type-only constructor leave the id at zero, and without a type argument myType
    /// stays Face, the enum's first value.
    /// </summary>
    public ValnotecEntity()
    {
        EntityID = 0;
    }
    public ValnotecEntity(int mID) {
        EntityID = mID;
    }
    public ValnotecEntity(eType type) {
        EntityID = 0;
        this.myType = type;
    }
    public ValnotecEntity(int mID, eType type) {
        this.EntityID = mID;
        this.myType = type;
    }

    public int EntityID {get;set;}

    public eType myType {get;set;}

    /// <summary>
    /// No constructor sets mFace or mEdge, and nothing here ties them to myType.
    /// </summary>
    public ValnotecFace mFace {get;set;}

    public ValnotecEdge mEdge {get;set;}
}

public class ValnotecEntities
{
    public ValnotecEntities()
    {
        mEntities = new List<ValnotecEntity>();
    }
    
    public List<ValnotecEntity> mEntities {get;set;}
}
