using System;
using UnityEngine;

public static partial class TransformUtils
{
    /// <summary>
    /// Moves a player and its camera toward a target by one smoothing step. The body gets yaw and
    /// roll, the camera gets pitch. Returns true only when all three match.
    /// </summary>
    public static bool FirstPersonMoveTo(Transform oPlayerTransform, Transform oPlayerCameraTransform, Vector3 oTargetPosition, Quaternion oTargetRotation, float nSmooth)
    {
        float nXRotation = 0;
        float nYRotation = oTargetRotation.eulerAngles.y;
        float nZRotation = oTargetRotation.eulerAngles.z;

        Quaternion oPlayerRotation = Quaternion.Euler(nXRotation, nYRotation, nZRotation);

        float nPanRotation = oTargetRotation.eulerAngles.x;

        Quaternion oCameraRotation = Quaternion.Euler(nPanRotation, 0, 0);

        // The rate nSmooth * deltaTime is not clamped. Exact position equality is needed below, so
        // arrival may take many frames or never happen.
        oPlayerTransform.position = Vector3.Slerp(oPlayerTransform.position, oTargetPosition, nSmooth * Time.deltaTime);
        oPlayerTransform.rotation = Quaternion.Slerp(oPlayerTransform.rotation, oPlayerRotation, nSmooth * Time.deltaTime);
        oPlayerCameraTransform.transform.localRotation = Quaternion.Slerp(oPlayerCameraTransform.transform.localRotation, oCameraRotation, nSmooth * Time.deltaTime);

        if (oPlayerTransform.position != oTargetPosition)
        {
            return false;
        }
        if (!QuaternionCompare(oPlayerTransform.rotation, oPlayerRotation))
        {
            return false;
        }
        if (!QuaternionCompare(oPlayerCameraTransform.localRotation, oCameraRotation))
        {
            return false;
        }
        return true;
    }

    public static bool LerpTransform(Transform oTransformFrom, Vector3 oTargetPosition, Quaternion oTargetRotation, float nLerpTime)
    {
        // Returns at once when already there, so repeated calls on a finished move change nothing.
        if (oTransformFrom.position == oTargetPosition && QuaternionCompare(oTransformFrom.rotation, oTargetRotation))
        {
            return true;
        }

        oTransformFrom.position = Vector3.Slerp(oTransformFrom.position, oTargetPosition, nLerpTime);
        oTransformFrom.rotation = Quaternion.Slerp(oTransformFrom.rotation, oTargetRotation, nLerpTime);

        // Position uses exact equality while rotation has a tolerance.
        if (oTransformFrom.position != oTargetPosition)
        {
            return false;
        }
        if (!QuaternionCompare(oTransformFrom.rotation, oTargetRotation))
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Rotations count as equal when less than 0.05 degrees apart. Quaternion.Angle is never
    /// negative.
    /// </summary>
    public static bool QuaternionCompare(Quaternion oQuaternion1, Quaternion oQuaternion2)
    {
        float nDot = Quaternion.Angle(oQuaternion1, oQuaternion2);

        if (Math.Abs(nDot) < 0.05f)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Array form swaps y and z and negates the new x and z: (1, 2, 3) becomes (-1, 3, -2).
    /// ToValnotec reverses it.
    /// </summary>
    public static Vector3 FromValnotec(float[] oValnotecVector)
    {
        return new Vector3(-oValnotecVector[0], oValnotecVector[2], -oValnotecVector[1]);
    }

    /// <summary>
    /// This overload only swaps y and z with no negation, so it is not the inverse of ToValnotecVector.
    /// </summary>
    public static Vector3 FromValnotec(Vector3 oValnotecVector)
    {
        return new Vector3(oValnotecVector.x, oValnotecVector.z, oValnotecVector.y);
    }

    public static Vector3 FromValnotecScale(Vector3 oValnotecVector)
    {
        return new Vector3(oValnotecVector.x, oValnotecVector.z, oValnotecVector.y);
    }

    public static Quaternion FromValnotec(Quaternion oValnotecVector)
    {
        // Swaps y and z and negates w.
        return new Quaternion(oValnotecVector.x, oValnotecVector.z, oValnotecVector.y, -oValnotecVector.w);
    }

    public static float[] ToValnotec(UnityEngine.Vector3 oUnityVector)
    {
        // Inverse of the array FromValnotec: (-1, 3, -2) returns (1, 2, 3).
        return new float[] { -oUnityVector.x, -oUnityVector.z, oUnityVector.y };
    }

    public static Vector3 ToValnotecVector(Vector3 oUnityVector)
    {
        return new Vector3(-oUnityVector.x, -oUnityVector.z, oUnityVector.y);
    }

    /// <summary>
    /// Given a transform and a matrix, this function applies the decomposed matrix values to the transform's local position, rotation and scale
    /// </summary>
    public static void SetupTransformFromMatrix(Transform trans, Matrix4x4 m)
    {
        Vector3 position;
        Quaternion rotation;
        Vector3 scale;
        Decompose4x4Matrix(m, out position, out rotation, out scale);

        trans.localPosition = position;
        trans.localRotation = rotation;
        trans.localScale = scale;
    }


    /// <summary>
    /// Splits a translation-rotation-scale matrix into its parts. A mirroring matrix (negative
    /// determinant) gives a negative x scale.
    /// </summary>
    public static void Decompose4x4Matrix(Matrix4x4 m, out Vector3 position, out Quaternion rotation, out Vector3 scale)
    {
        position = new Vector3(m.m03, m.m13, m.m23);
        Vector3 x = m.GetColumn(0);
        Vector3 y = m.GetColumn(1);
        Vector3 z = m.GetColumn(2);
        scale = new Vector3(x.magnitude, y.magnitude, z.magnitude);
        if (Vector3.Dot(Vector3.Cross(x, y), z) < 0)
        {
            scale.x = -scale.x;
            x = -x;
        }
        if (y.sqrMagnitude > 0 && z.sqrMagnitude > 0)
            rotation = Quaternion.LookRotation(z, y);
        else
            rotation = Quaternion.identity;
    }

    /// <summary>
    /// An easy to use function to determine whether a scale Vector is a flip transform.
    /// </summary>
    public static bool HasFlipTransform(Vector3 scaleVec)
    {
        // XOR of the signs: an odd count of negative axes is a mirror. Two negatives, such as (-1,
        // -1, 1), form a rotation, not a flip.
        bool hasFlip = scaleVec.x < 0;
        hasFlip ^= scaleVec.y < 0;
        hasFlip ^= scaleVec.z < 0;

        return hasFlip;
    }

    /// <summary>
    /// Checks if the passed in matrix has any sort of flip transform.
    /// </summary>
    public static bool HasFlipTransform(UnityEngine.Matrix4x4 m)
    {
        // Check to see if our matrix has a flip transform.
        // We determine this by decomposing the matrix, and checking it's scale.
        // An odd number of negative scale components means we have a flip.
        UnityEngine.Vector3 pos;
        UnityEngine.Quaternion rot;
        UnityEngine.Vector3 scale;
        TransformUtils.Decompose4x4Matrix(m, out pos, out rot, out scale);
        return HasFlipTransform(scale);
    }

    public static void Clear(this Transform oTransform)
    {
        // Destroy is deferred to the end of the frame, so childCount is unchanged right after this
        // call.
        foreach (Transform child in oTransform)
        {
            UnityEngine.Object.Destroy(child.gameObject);
        }
    }

    /// <summary>
    /// Rotate originalVector so it is parallel to the surface specified by surfaceNormal and 
    /// so the resulting vector is facing the desired direction without rolling to either side.
    /// </summary>
    /// <param name="originalFront">A forward vector, presumably the front of an object</param>
    /// <param name="surfaceNormal">The normal on a surface</param>
    /// <param name="originalVector">And original vector, which can be representing an Up direction on the Quaternion we're rotating or the forward vector of the object we want to keep oriented to the surface normal and desired direction.</param>
    /// <param name="desiredDirection">A direction vector which represents the direction you want originalVector to be facing when oriented to the surface</param>
    public static Quaternion RotateFlatOnSurface(Vector3 originalFront, Vector3 surfaceNormal, Vector3 originalVector, Vector3 desiredDirection)
    {
        // find a rotation to align the object's front-side with the surface normal.
        Quaternion rotationToNormal = Quaternion.FromToRotation(originalFront, surfaceNormal);

        // take into consideration that the object may already be rotated away from its front,
        // so apply the above rotation to our "up" to find out "up" direction for the current orientation
        Vector3 originalDirectionRotated = (rotationToNormal * originalVector).normalized;

        // we want to have the object "face" upwards or as close to upwards as possible
        Vector3 upPerpendicular = Vector3.Cross(surfaceNormal, desiredDirection).normalized;

        // Projects desiredDirection onto the surface plane. If it is parallel to the normal the
        // cross product is zero and the result is undefined.
        Vector3 surfaceUp = Vector3.Cross(upPerpendicular, surfaceNormal).normalized;

        // Apply another rotation that is attempted to align our direction vector with the desiredDirection.
        // How we do this is finding how we need to rotate originalDirectionRotated to get to surfaceUp, and then apply the rotation
        return Quaternion.FromToRotation(originalDirectionRotated, surfaceUp) * rotationToNormal;
    }

    /// <summary>
    /// helper function for situations where you want to orient an object to its surface normal,
    /// but always with the camera in mind
    /// </summary>
    public static Quaternion RotateFlatOnSurfaceCameraUp(Quaternion cameraRotation, Vector3 originalFront, Vector3 surfaceNormal, Vector3 originalUpVector)
    {
        Vector3 cameraForward;

        // If we're getting close to projecting on a surface perpindicular to our Y axis we will encounter visual problems 
        // with a flat axis swapping rotations
        if (Mathf.Abs(Vector3.Dot(surfaceNormal, Vector3.up)) > 0.5f)
        {
            cameraForward = (cameraRotation * Vector3.up);
        }
        else
        {
            cameraForward = Vector3.up;
        }

        return RotateFlatOnSurface(originalFront, surfaceNormal, originalUpVector, cameraForward);
    }
}
