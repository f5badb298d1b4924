/*
 * Holds one shared registration Pose and converts poses between the registered local frame and the
 * world frame. Instance returns a static instance created once. IsRegistered stays false until
 * Transform is set, and every conversion reads Transform, so it must be set first.
 * TransformLocalToWorld subtracts the registration position and then rotates by the inverse
 * registration rotation; TransformWorldToLocal rotates and then adds, which undoes it.
 * UnitTestTransform passes a pose through both directions with two managers and logs whether it
 * comes back unchanged.
 */
using UnityEngine;

public class RegistrationManager
{
	/// <summary>
	/// Protected, so other code goes through Instance(); the test helper inside the class builds
	/// its own separate managers.
	/// </summary>
	protected RegistrationManager()
    {
        this.Transform = null;
	}

	public static RegistrationManager Instance()
	{
		return m_oInstance;
	}

	public Pose Transform { get; set; } //the relative transform 
	protected static RegistrationManager m_oInstance = new RegistrationManager();

    public virtual bool IsRegistered()
    {
        return Transform != null;
    }

    /// <summary>
    /// Example: with Transform at (1,2,3) and identity rotation, (2,2,2) maps to (1,0,-1). The
    /// rotation is composed as inverse(R) * local.
    /// </summary>
    public virtual Pose TransformLocalToWorld(Pose oLocalPosition)
    {
        Pose oWorldPosition = new Pose();

        // Adjust position.
        oWorldPosition.m_oPosition = oLocalPosition.m_oPosition;
        oWorldPosition.m_oPosition = oWorldPosition.m_oPosition - Transform.m_oPosition;
        oWorldPosition.m_oPosition = Quaternion.Inverse(Transform.m_oRotation) * oWorldPosition.m_oPosition;

        // Increment rotation.
        oWorldPosition.m_oRotation = Quaternion.Inverse(Transform.m_oRotation) * oLocalPosition.m_oRotation;

        return oWorldPosition;
    }

    /// <summary>
    /// Rotates by R and then adds P, the exact inverse of TransformLocalToWorld; with Transform at
    /// (1,2,3), (1,0,-1) returns to (2,2,2).
    /// </summary>
    public virtual Pose TransformWorldToLocal(Pose oWorldPosition)
    {
        Pose oLocalPosition = new Pose();

        // Adjust position.
        oLocalPosition.m_oPosition = oWorldPosition.m_oPosition;

        oLocalPosition.m_oPosition = Transform.m_oRotation * oLocalPosition.m_oPosition;
        oLocalPosition.m_oPosition = oLocalPosition.m_oPosition + Transform.m_oPosition;

        // Increment rotation.
        oLocalPosition.m_oRotation = Transform.m_oRotation * oWorldPosition.m_oRotation;

        return oLocalPosition;
    }

    public Pose TransformLocalToWorld(Vector3 oPosition, Quaternion oRotation)
    {
        Pose oPose = new Pose();
        oPose.m_oPosition = oPosition;
        oPose.m_oRotation = oRotation;

        return TransformLocalToWorld(oPose);
    }
    public Pose TransformLocalToWorld(Vector3Data oPosition, QuaternionData oRotation)
    {
        // The components are copied one by one; the x, y, z, w order matches Unity's Quaternion
        // constructor.
        return TransformLocalToWorld(new Vector3(oPosition.x, oPosition.y, oPosition.z),
            new Quaternion(oRotation.x, oRotation.y, oRotation.z, oRotation.w));
    }

    public virtual Pose TransformWorldToLocal(Vector3 oPosition, Quaternion oRotation)
    {
        Pose oPose = new Pose();
        oPose.m_oPosition = oPosition;
        oPose.m_oRotation = oRotation;

        return TransformWorldToLocal(oPose);
    }
    public virtual Pose TransformWorldToLocal(Vector3Data oPosition, QuaternionData oRotation)
    {
        return TransformWorldToLocal(new Vector3(oPosition.x, oPosition.y, oPosition.z),
            new Quaternion(oRotation.x, oRotation.y, oRotation.z, oRotation.w));
    }


    /// <summary>
    /// Second case traced: A at (1,2,3), B at (4,5,6), location (10,10,10). A local-to-world gives
    /// (9,8,7), B world-to-local gives (13,13,13), B back gives (9,8,7) and A back gives
    /// (10,10,10).
    /// </summary>
    internal static void UnitTestTransform()
    {
        Pose oCornerA1 = new Pose { m_oPosition = new Vector3(1.0f, 2.0f, 3.0f), m_oRotation = Quaternion.Euler(0.0f, 0.0f, 0.0f) };
        Pose oCornerB1 = new Pose { m_oPosition = new Vector3(1.0f, 2.0f, 3.0f), m_oRotation = Quaternion.Euler(0.0f, 0.0f, 0.0f) };

        _UnitTestTransform(oCornerA1, oCornerB1, new Pose { m_oPosition = new Vector3(2.0f, 2.0f, 2.0f), m_oRotation = Quaternion.Euler(0.0f, 0.0f, 0.0f) });

        oCornerA1 = new Pose { m_oPosition = new Vector3(1.0f, 2.0f, 3.0f), m_oRotation = Quaternion.Euler(0.0f, 0.0f, 0.0f) };
        oCornerB1 = new Pose { m_oPosition = new Vector3(4.0f, 5.0f, 6.0f), m_oRotation = Quaternion.Euler(0.0f, 0.0f, 0.0f) };

        _UnitTestTransform(oCornerA1, oCornerB1, new Pose { m_oPosition = new Vector3(10.0f, 10.0f, 10.0f), m_oRotation = Quaternion.Euler(0.0f, 0.0f, 0.0f) });
    }

    internal static void _UnitTestTransform(
        Pose oCornerA,
        Pose oCornerB,
        Pose oLocation)
    {
        var oRegistrationManager = new RegistrationManager();
        var oRegistrationManager2 = new RegistrationManager();

        oRegistrationManager.Transform = oCornerA;
        oRegistrationManager2.Transform = oCornerB;

        // Local -> World -> Local -> World -> Local
        Pose oPose1 = oRegistrationManager.TransformLocalToWorld(oLocation);
        Pose oPose2 = oRegistrationManager2.TransformWorldToLocal(oPose1);

        Pose oPose3 = oRegistrationManager2.TransformLocalToWorld(oPose2);
        Pose oPose4 = oRegistrationManager.TransformWorldToLocal(oPose3);

        // Positions are compared with exact float equality and rotations through
        // TransformUtils.QuaternionCompare; the outcome is only logged.
        if ((oLocation.m_oPosition.x == oPose4.m_oPosition.x &&
            oLocation.m_oPosition.y == oPose4.m_oPosition.y &&
            oLocation.m_oPosition.z == oPose4.m_oPosition.z) &&
            TransformUtils.QuaternionCompare(oLocation.m_oRotation, oPose4.m_oRotation))
        {
            Debug.Log("Passed");
        }
        else
        {
            Debug.Log("Failed");
        }
    }
}

public partial class Pose
{
    public Vector3 m_oPosition;
    public Quaternion m_oRotation;

    /// <summary>
    /// Starts at the origin with identity rotation, so a new Pose used as Transform leaves poses
    /// unchanged.
    /// </summary>
    public Pose()
    {
        m_oPosition = Vector3.zero;
        m_oRotation = Quaternion.identity;
    }
}
