/*
 * Holds a project's metadata and supplies three comparers for sorting project lists. Two sort by
 * name, ascending or descending, ignoring case. The third sorts by last-modified date with the
 * newest first, and puts every project without a usable date after all the dated ones.
 */
using System;
using System.Collections.Generic;

public class ProjectEntity : IConnectEntity 
{	
	public const string LABEL_TAG = "label";	
	public const string NAME_TAG = "name";	
	public const string DESCRIPTION_TAG = "description";	
	public const string STARTDATE_TAG = "startDate";	
	public const string ENDDATE_TAG = "endDate";	
	public const string THUMBNAIL_TAG = "thumbnail";
	public const string SIZE_TAG = "size";
	public const string ROOTID_TAG = "rootId";
	public const string FILESCOUNT_TAG = "filesCount";
	public const string VERSIONSCOUNT_TAG = "versionsCount";
	public const string USERSCOUNT_TAG = "usersCount";	
	public const string CREATEDON_TAG = "createdOn";	
	public const string CREATEDBY_TAG = "createdBy";	
	public const string MODIFIEDON_TAG = "modifiedOn";	
	public const string MODIFIEDBY_TAG = "modifiedBy";
	public const string LASTVISITEDON_TAG = "lastVisitedOn";
	
	public string name;
	public string description;
	public string startDate;
	public string endDate;
	public string thumbURL;
	public long size;
	public string rootID;
	public int filesCount;
	public int versionsCount;
	public int usersCount;
	public UserEntity createdByUser;	
	public UserEntity modifiedByUser;
	public string createdOndate;	
	public string modifiedOndate;
	public string lastVisitedOn;
	public string baseURL;
	public string thumbFilePath;

	public static IComparer<ProjectEntity> SortByNameAsc() 
	{
		return new SortByNameAscHelper();
	}

	public static IComparer<ProjectEntity> SortByNameDsc() 
	{
		return new SortByNameDscHelper();
	}

	public static IComparer<ProjectEntity> SortByLastModifiedDate() 
	{
		return new SortByLastModifiedDateHelper();
	}
	
	private class SortByNameAscHelper : IComparer<ProjectEntity> {

		int IComparer<ProjectEntity>.Compare(ProjectEntity entity1, ProjectEntity entity2) 
		{			
			// Passing true ignores case, so "alpha" and "Alpha" compare equal; a null name sorts
			// before any other name.
			return string.Compare(entity1.name, entity2.name, true);
		}
	}

	private class SortByNameDscHelper : IComparer<ProjectEntity> {

		int IComparer<ProjectEntity>.Compare(ProjectEntity entity1, ProjectEntity entity2) 
		{			
			// Swapping the arguments reverses the ascending order.
			return string.Compare(entity2.name, entity1.name, true);
		}
	}

	private class SortByLastModifiedDateHelper : IComparer<ProjectEntity> {

		int IComparer<ProjectEntity>.Compare(ProjectEntity entity1, ProjectEntity entity2) 
		{
			//Entities with zero timestamp should appear last in the list
			DateTime dateTime1 = DateTime.MinValue;
			DateTime dateTime2 = DateTime.MinValue;
			
			try
			{
				// A null string converts to DateTime.MinValue without throwing, so it joins the
				// missing-date group; text that cannot be parsed is caught as FormatException.
				dateTime1 = Convert.ToDateTime(entity1.modifiedOndate);
			}
			catch (FormatException)
			{
				dateTime1 = DateTime.MinValue;
			}			
			
			try
			{
				dateTime2 = Convert.ToDateTime(entity2.modifiedOndate);				
			}
			catch (FormatException) 
			{
				dateTime2 = DateTime.MinValue;
			}
			
			// MinValue marks a missing date. One missing date puts that entity after the other,
			// and two missing dates compare equal.
			if (dateTime1 == DateTime.MinValue)
			{
				if (dateTime2 == DateTime.MinValue)
				{
					return 0;
				}	
				else
				{
					return 1;
				}
			}	
			
			if (dateTime2 == DateTime.MinValue)
			{				
				return -1;
			}

			// Arguments are reversed so that a project modified later sorts ahead of one modified
			// earlier.
			return DateTime.Compare(dateTime2, dateTime1);
		}
	}
}
