/*
 * Describes a saved view: its project, model and file references, audit fields, and scene state
 * (background colour, camera, markups), each with a key string. Identity is the id alone: Equals
 * and GetHashCode both use it, so collections using the default equality comparer treat two
 * instances with the same id as one, whatever their other fields hold. Three comparers sort views
 * by name in either direction or newest-modified first.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Collections.Generic;

public class ViewEntity : IConnectEntity, IEquatable<ViewEntity>
{
    public const string NAME_TAG = "name";
    public const string DESCRIPTION_TAG = "description";
    public const string PROJID_TAG = "projectId";
    public const string MODELS_TAG = "models";
    public const string FILES_TAG = "files";
    public const string CREATEDON_TAG = "createdOn";
    public const string MODIFIEDON_TAG = "modifiedOn";
    public const string MODIFIEDBY_TAG = "modifiedBy";
    public const string CREATEDBY_TAG = "createdBy";
    public const string THUMBNAIL_TAG = "thumbnail";

    public string name, description;
    public string projectID;
    public string[] models;
    public string[] files;
    public string createdOndate, modifiedOndate;
    public UserEntity createdByUser, modifiedByUser;
    public string thumbURL;
    public string thumbFilePath;


    /// <summary>
    /// Key strings for the scene-state fields that follow.
    /// </summary>
    public const string ASSIGNEES_TAG = "assignees";
    public const string BACKGROUNDCOLOR_TAG = "backgroundColor";
    public const string CAMERA_TAG = "camera";
    public const string MARKUPS_TAG = "markups";

    public System.Collections.ArrayList assignees;
    public ColorEntity backgroundColor;
    public CameraEntity camera;
    public List<MarkupEntity> markups;

    /// <summary>
    /// Only the ids are compared; this typed overload serves IEquatable, while the == operator on
    /// two ViewEntity values still compares references.
    /// </summary>
    public bool Equals(ViewEntity other)
    {
        if (other == null)
        {
            return false;
        }
        // Two views whose ids are both null pass this test and count as equal.
        if (this.id != other.id)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Hash of id alone, consistent with Equals.
    /// </summary>
    public override int GetHashCode()
    {
        // A null id hashes to 0, matching Equals, which treats two null ids as equal.
        return object.ReferenceEquals(this.id, null) ? 0 : this.id.GetHashCode();
    }

    /// <summary>
    /// Case-insensitive name order; a null name sorts before any text.
    /// </summary>
    private class SortByNameAscHelper : IComparer<ViewEntity>
    {
        int IComparer<ViewEntity>.Compare(ViewEntity entity1, ViewEntity entity2)
        {
            return string.Compare(entity1.name, entity2.name, true); //true for case insensitive compare
        }
    }

    /// <summary>
    /// Arguments are swapped to reverse the ascending order.
    /// </summary>
    private class SortByNameDscHelper : IComparer<ViewEntity>
    {
        int IComparer<ViewEntity>.Compare(ViewEntity entity1, ViewEntity entity2)
        {
            return string.Compare(entity2.name, entity1.name, true); //true for case insensitive compare
        }
    }

    /// <summary>
    /// Newest modified first. Null or unparseable modifiedOndate becomes MinValue and sorts last;
    /// two such views tie. Example: entity1 modified 2018-05-25 and entity2 modified 2018-08-04
    /// gives a positive result, so entity2 comes first.
    /// </summary>
    private class SortByLastModifiedDateHelper : IComparer<ViewEntity>
    {
        int IComparer<ViewEntity>.Compare(ViewEntity entity1, ViewEntity entity2)
        {
            DateTime date1 = DateTime.MinValue;
            DateTime date2 = DateTime.MinValue;
            try
            {
                date1 = Convert.ToDateTime(entity1.modifiedOndate);
            }
            catch (FormatException)
            {
                date1 = DateTime.MinValue;
            }

            try
            {
                date2 = Convert.ToDateTime(entity2.modifiedOndate);
            }
            catch (FormatException)
            {
                date2 = DateTime.MinValue;
            }

            if (date1 == DateTime.MinValue) //should be at the bottom
            {
                if (date2 == DateTime.MinValue)
                {
                    return 0;
                }
                else
                {
                    return 1;
                }
            }
            if (date2 == DateTime.MinValue) //should be at the bottom
            {
                return -1;
            }
            return (DateTime.Compare(date2, date1));
        }
    }

    /// <summary>
    /// Each call returns a new comparer for List&lt;ViewEntity&gt;.Sort.
    /// </summary>
    public static IComparer<ViewEntity> SortByNameAsc()
    {
        return new SortByNameAscHelper();
    }

    public static IComparer<ViewEntity> SortByNameDsc()
    {
        return new SortByNameDscHelper();
    }

    public static IComparer<ViewEntity> SortByLastModifiedDate()
    {
        return new SortByLastModifiedDateHelper();
    }
}
