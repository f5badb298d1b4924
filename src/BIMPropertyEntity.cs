/*
 * Groups BIM property set items under one set name and hands them back ordered by ascending rank.
 * Items stay in insertion order until GetPropertySetItems sorts the list in place and returns that
 * same list, not a copy.
 */
using System.Collections.Generic;
					
public class BIMPropertyEntity 
{
	public const string PROP_SET_NAME_TAG = "psetName";
	
	private string propertySetName;
	private List<BIMPropertySetItemEntity> propertySetItems;

	public BIMPropertyEntity(string setName) 
	{
		propertySetName = setName;
		propertySetItems = new List<BIMPropertySetItemEntity>();
	}
	
	public void AddPropertySetItem(BIMPropertySetItemEntity setItem) 
	{
		propertySetItems.Add(setItem);
	}

	static IComparer<BIMPropertySetItemEntity> SortByRank() 
	{
		return new SortByRankHelper();
	}
	
	private class SortByRankHelper : IComparer<BIMPropertySetItemEntity> 
	{
		public int Compare(BIMPropertySetItemEntity x, BIMPropertySetItemEntity y) 
		{
			// Equal ranks compare as 0, and List.Sort is not stable, so such items may come back
			// in any order.
			if (x.rank == y.rank)
			{
				return 0;
            }
			
			if (x.rank < y.rank)
			{
				return -1;
			}

			return 1;
		}
	}

	public string GetPropertySetName()
	{
		return propertySetName;
	} 
	
	public List<BIMPropertySetItemEntity> GetPropertySetItems ()
	{
		//make sure we sort the list by rank property
		propertySetItems.Sort(SortByRank());
		return propertySetItems;
	}
}
