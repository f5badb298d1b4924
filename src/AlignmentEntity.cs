/*
 * Holds an alignment record whose fields are read by tag keys, and turns its stored location, axis
 * and reference-direction components into Unity vectors and Euler angles. Location, axis and
 * direction values are divided by 1000 before use. The rotation getters normalise the axis and the
 * reference direction and convert the resulting radians to degrees. GetRotation gathers the three
 * angles into one vector.
 */
using UnityEngine;

//This is an alignment version which has alignment info
public class AlignmentEntity : IConnectEntity
{
    /// <summary>
    /// Key strings naming the fields below, one per field.
    /// </summary>
    public const string VERSIONID_TAG = "versionId";
    public const string FILEID_TAG = "fileId";
    public const string LOCATIONX_TAG = "locationX";
    public const string LOCATIONY_TAG = "locationY";
    public const string LOCATIONZ_TAG = "locationZ";
    public const string AXISX_TAG = "axisX";
    public const string AXISY_TAG = "axisY";
    public const string AXISZ_TAG = "axisZ";
    public const string REFDIRECTIONX_TAG = "refDirectionX";
    public const string REFDIRECTIONY_TAG = "refDirectionY";
    public const string REFDIRECTIONZ_TAG = "refDirectionZ";
    public const string SCALE_TAG = "scale";
    public const string CREATEDON_TAG = "createdOn";
    public const string CREATEDBY_TAG = "createdBy";
    public const string MODIFIEDON_TAG = "modifiedOn";
    public const string MODIFIEDBY_TAG = "modifiedBy";

    public string versionId;
    public string fileId;
    public float locationX;
    public float locationY;
    public float locationZ;
    public float axisX;
    public float axisY;
    public float axisZ;
    public float refDirectionX;
    public float refDirectionY;
    public float refDirectionZ;
    public float scale;
    public UserEntity createdByUser;
    public UserEntity modifiedByUser;
    public string createdOndate;
    public string modifiedOndate;

	/// <summary>
	/// Each component is divided by 1000, so a stored locationX of 2500 becomes 2.5.
	/// </summary>
	private Vector3 Position{ get { return new Vector3(locationX/1000.0f, locationY/1000.0f, locationZ/1000.0f); } }
	private Vector3 Axis{ get { return new Vector3(axisX/1000.0f, axisY/1000.0f, axisZ/1000.0f); } }
	private Vector3 Direction{ get { return new Vector3(refDirectionX/1000.0f, refDirectionY/1000.0f, refDirectionZ/1000.0f); } } 

	public float GetScale()
	{
		return scale;
	}
	
	public Vector3 GetPosition() 
	{ 
		return Position;
	}

	public float GetRotationX()
	{
		// Normalising cancels the divide by 1000, so only each vector's direction matters; a zero
		// vector normalises to zero in Unity.
		Vector3 dir = Direction.normalized; //X axis
		Vector3 axis = Axis.normalized;//Y axis
		Vector3 c = Vector3.Cross(axis, dir);
		// Pitch is atan2 of the z of axis × dir against axis.z.
		double pitch = System.Math.Atan2(c.z, axis.z);
		
		// 57.29577951308232 is 180/π and converts radians to degrees.
		float rotation = (float)(pitch * 57.29577951308232);
		return rotation;
	}
	
	public float GetRotationY()
	{
		Vector3 dir = Direction.normalized; //X axis
		Vector3 axis = Axis.normalized;//Y axis
		Vector3 c = Vector3.Cross(axis, dir);
		// Yaw is asin of the negated z of the unit reference direction, so dir.z = -0.5 gives 30
		// degrees.
		double yaw = System.Math.Asin(-1 * dir.z);
	
		float rotation = (float)(yaw * 57.29577951308232);
		return rotation;
		
	}
	
	public float GetRotationZ()
	{
		Vector3 dir = Direction.normalized; //X axis
		Vector3 axis = Axis.normalized;//Y axis
		Vector3 c = Vector3.Cross(axis, dir);
		// Roll is the angle of the reference direction in the XY plane, so dir = (0, 1, 0) gives
		// 90 degrees.
		double roll = System.Math.Atan2(dir.y, dir.x);

		float rotation = (float)(roll * 57.29577951308232);
		return rotation;
	}

	public Vector3 GetRotation()
	{
		return new Vector3(GetRotationX(), GetRotationY(), GetRotationZ());
	}
}
