/*
 * Stores an orbit-style camera as a target point plus distance, pitch and yaw, with an up vector
 * and projection settings, and derives the eye position from them.
 */
using System;
using UnityEngine;

public class CameraEntity
{
	// Keys that are used to insert to the CameraEntity
	public const string CAMERAID_TAG = "cameraId";
	public const string TARGETX_TAG = "targetX";
	public const string TARGETY_TAG = "targetY";
	public const string TARGETZ_TAG = "targetZ";
	public const string DISTANCE_TAG = "distance";
	public const string PITCH_TAG = "pitch";
	public const string YAW_TAG = "yaw";
	public const string UPX_TAG = "upX";
	public const string UPY_TAG = "upY";
	public const string UPZ_TAG = "upZ";
	public const string PROJECTIONTYPE_TAG = "projectionType";
	public const string VIEWANGLE_TAG = "viewAngle";
	public const string VIEWSCALE_TAG = "viewScale";
	public const string VIEWID_TAG = "viewId";
	
	public string cameraId;
	public float targetX;	
	public float targetY;
	public float targetZ;
	public float distance;
	public float pitch;
	public float yaw;
	public float upX;
	public float upY;
	public float upZ;
	public string projectionType;
	public float ViewAngle;
	public float ViewScale;
	public string ViewId;
	
	
	public Vector3 Position { get { 
			// The eye position is the target plus the offset built from the stored yaw, pitch and
			// distance.
			Vector3 posDelta = GetPositionDelta(yaw, pitch, distance);
			Vector3 pos = TargetVector + posDelta; 
			return pos;
		} 
	}

	/// <summary>
	/// Spherical offset with angles in radians, where pitch is measured from +Z. Pitch 0 puts the
	/// eye distance units along +Z, and pitch π/2 with yaw 0 gives (0, -distance, 0). The
	/// parameters hide the fields of the same names.
	/// </summary>
	public Vector3 GetPositionDelta(float yaw, float pitch, float distance)
	{
		Vector3 posDelta = new Vector3();
		posDelta.x= (float)(Math.Sin(yaw) * Math.Sin(pitch) * distance);
		posDelta.y= (float)(-1.0*Math.Cos(yaw) * Math.Sin(pitch) * distance);		
		posDelta.z= (float)(Math.Cos(pitch) * distance);
		return posDelta;
	}
	
	public Vector3 TargetVector { get { return new Vector3(targetX, targetY, targetZ); } }
	public Vector3 UpVector { get { return new Vector3(upX, upY, upZ); } }

}
