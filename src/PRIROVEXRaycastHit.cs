/*
 * Holds a settable copy of a Unity RaycastHit together with any SimpleMeshCollider found on the
 * hit object. The constructor copies every RaycastHit field one to one, then does a single
 * component lookup; a default-constructed value leaves every property at its zero or null default.
 */
using UnityEngine;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
public partial struct PRIROVEXRaycastHit
{
    public Vector3 point
    {
        get; set;
    }

    public Vector3 normal
    {
        get;set;
    }

    public Vector3 barycentricCoordinate
    {
        get;set;
    }

    public Collider collider
    {
        get; set;
    }

    public float distance
    {
        get; set;
    }

    public Vector2 lightmapCoord
    {
        get; set;
    }

    public Rigidbody rigidbody
    {
        get; set;
    }

    public Vector2 textureCoord
    {
        get; set;
    }

    public Vector2 textureCoord2
    {
        get; set;
    }

    public Transform transform
    {
        get; set;
    }

    public int triangleIndex
    {
        get; set;
    }

    /// <summary>
    /// The SimpleMeshCollider that refined the hit, or null.
    /// </summary>
    public SimpleMeshCollider simpleMeshCollider
    {
        get; set;
    }

    /// <summary>
    /// Copies the hit field by field, so later edits to this struct never change the source
    /// RaycastHit.
    /// </summary>
    public PRIROVEXRaycastHit(RaycastHit hit)
    {
        this.barycentricCoordinate = hit.barycentricCoordinate;
        this.collider = hit.collider;
        this.distance = hit.distance;
        this.lightmapCoord = hit.lightmapCoord;
        this.normal = hit.normal;
        this.point = hit.point;
        this.rigidbody = hit.rigidbody;
        this.textureCoord = hit.textureCoord;
        this.textureCoord2 = hit.textureCoord2;
        this.transform = hit.transform;
        this.triangleIndex = hit.triangleIndex;

        // RaycastHit.transform is the attached Rigidbody's transform when there is one, so
        // GetComponent searches that object only, not children or parents; no transform or no
        // component gives null.
        this.simpleMeshCollider = hit.transform != null ? hit.transform.GetComponent<SimpleMeshCollider>() : null;
    }
}
