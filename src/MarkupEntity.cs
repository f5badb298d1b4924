/// <summary>
/// Holds one markup placed in a view: its type, colour, one or two 3D positions, plane
/// coefficients, size, screen-space distance, text and audit data, with a key string for each
/// field. The view id is keyed by "mashupId". GetMarkupType and GetMarkupString convert between a
/// type name and MarkupTypeEnum and are inverses for the seven named types: line, arrow, text,
/// cloud, redline, measure and measure_with_pick, where "text" comes from TEXT_TAG. Matching in
/// GetMarkupType is case-sensitive, so "Arrow", an unknown name or null all fall back to kLine.
/// GetMarkupString likewise returns "line" for any enum value outside the seven cases.
/// </summary>
public class MarkupEntity 
{
	// Keys that are used to insert to the MarkupEntity
	public const string MARKUP_ID = "markupId";
	public const string POSITIONX_TAG = "positionX";
	public const string POSITIONY_TAG = "positionY";
	public const string POSITIONZ_TAG = "positionZ";	
	public const string COLOR_TAG = "color";	
	public const string PROJECTID_TAG = "projectId";
	public const string TYPE_TAG = "type";	
	public const string PLANEA_TAG = "planeA";	
	public const string PLANEB_TAG = "planeB";	
	public const string PLANEC_TAG = "planeC";	
	public const string PLANED_TAG = "planeD";	
	public const string WIDTH_TAG = "width";	
	public const string HEIGHT_TAG = "height";	
	public const string SCREENSPACEDISTANCE_TAG = "screenSpaceDistance";	
	public const string TEXT_TAG = "text";	
	public const string POSITION2X_TAG = "position2X";	
	public const string POSITION2Y_TAG = "position2Y";	
	public const string POSITION2Z_TAG = "position2Z";	
	public const string CREATEDON_TAG = "createdOn";	
	public const string MODIFIEDON_TAG = "modifiedOn";	
	public const string CREATEDBY_TAG = "createdBy";	
	public const string MODIFIEDBY_TAG = "modifiedBy";
	public const string VIEWID_TAG = "mashupId";
	
	
	// Entity variables
	public string markupId;
	public string projectId;
	public string type;
	public ColorEntity color;	
	public float positionX;
	public float positionY;
	public float positionZ;
	public MarkupTypeEnum markupType;
	public float planeA;
	public float planeB;
	public float planeC;
	public float planeD;
	public float width;
	public float height;
	public float screenSpaceDistance;
	public string text;
	public float position2X;
	public float position2Y;
	public float position2Z;
	public string createdOndate;
	public string modifiedOndate;
	public UserEntity createdByUser;
	public UserEntity modifiedByUser;
	public string ViewId;
		
	public static MarkupTypeEnum GetMarkupType(string str)
	{
		if(string.Compare(str, "line")==0) 
		{
            return MarkupTypeEnum.kLine;
        }
        if (string.Compare(str, "arrow") == 0)
        {
            return MarkupTypeEnum.kArrow;
        }
        if (string.Compare(str, TEXT_TAG) == 0)
        {
            return MarkupTypeEnum.kText;
        }
        if (string.Compare(str, "cloud") == 0)
        {
            return MarkupTypeEnum.kCloud;
        }
        if (string.Compare(str, "redline") == 0)
        {
            return MarkupTypeEnum.kRedline;
        }
        if (string.Compare(str, "measure") == 0)
        {
            return MarkupTypeEnum.kMeasure;
        }
        if (string.Compare(str, "measure_with_pick") == 0)
        {
            return MarkupTypeEnum.kMeasureWithPick;
        }

        return MarkupTypeEnum.kLine;
	}
	
	public static string GetMarkupString(MarkupTypeEnum mType)
	{
		switch(mType)
		{
			case MarkupTypeEnum.kLine:
				return "line";
			
			case MarkupTypeEnum.kArrow:
				return "arrow";
			
			case MarkupTypeEnum.kText:
				return TEXT_TAG;
			
			case MarkupTypeEnum.kCloud:
				return "cloud";
			
			case MarkupTypeEnum.kRedline:
				return "redline";
			
			case MarkupTypeEnum.kMeasure:
				return "measure";
			
			case MarkupTypeEnum.kMeasureWithPick:
				return "measure_with_pick";
		}
		
		return "line";		
	}
}
