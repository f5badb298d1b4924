using System;
using UnityEngine;

/// <summary>
/// BumpDistance is a class that solves a common problem caused by multiple levels of worldSpace canvases.
/// It allows you to set a nice comfortable depth fromt he camera the UI should be at, and it will do its best
/// to keep the canvases in front of the user (billboarding) at that depth no matter how the user changes their
/// gaze. Optionally it can also bump when centered too in the event you are finding yourself staring at specific points on the interface. 
/// The idea is that an entire UI is up you can naturally look around it while if you chose to
/// look straight down at a specific point on a window (cascader, tooltip, and/or animation) the UI will naturally bump
/// out from under the user to allow that viewing for a time. 
/// </summary>
public class BumpDistance : MonoBehaviour
{
    //! \brief The global UI float distance. This is the universal depth we strive to get our windows to while in full-screen
    protected static float m_nUiDistance = 1.0f;
    /// <summary>
    /// Only x and y extents are read. Size is the rect size times localScale.x.
    /// </summary>
    protected Bounds m_oWindowBounds;

    //! \brief Whether or not to bump the screen horizontally when centered in it. Skipping this is useful when dealing with pagination,
    //! while otherwise leaving this bumping on helps users get more comfartably access the other pages  (This makes sense especially when a user is reading words on a specific angle that may be slightly off to the left or ride side). 
    public bool m_bBumpHorizontal = true;

    //! \brief Determines if the bump distance effects the Y values of a canvas should it become centered on a plane it is extending from. This is useful for negating the skew that can be caused by point-to-point lookups
    //! from dropdown to input fields. Should be false if there are multiple pages to read down.
    public bool m_bBumpVertical = true;

    //! \brief Determines if the plane  rotates to face the camera or remains static as the camera rotates. This can be an effective was to help windows lock in place, or in the case of our dropdown screens used to create
    //! scenarios be more legible to a user no matter where they look.
    public bool m_bBillboard = true;

    //! \brief General variable to help prevent snap-backs to the exact point we calculate the popplane should be at. We found a small amount of padding is useful here,
    //!        it amounts to a small amount of error but feels more natural and can help avoid other adverse effects
    protected float m_nGraceDistance = 0.02f;

    //! \brief A variable which can be set so the specific instance of this class overrides the static m_nUiDistance value.
    protected float m_nDistanceOverride = float.NaN;

    void Start()
    {
        UpdateWindowBounds();

        var centerTransform = UnitySingleton<UnifiedCamera>.Instance().GetCenterTransform();

        transform.position = centerTransform.position + (centerTransform.forward.normalized * _GetLocalUiDistance());

        if (m_bBillboard)
        {
            // This mandates the UI's forward vector must be parallel to the z of the world.
            Vector3 diff = transform.position - centerTransform.position;
            transform.rotation = Quaternion.LookRotation(diff.normalized, Vector3.up);
        }
    }

    public void UpdateWindowBounds()
    {
        var rt = GetComponent<RectTransform>();
        if (rt == null)
        {
            Debug.LogError("BumpDistance failed to find RectTransform.");
            return;
        }
        float scaleVal = transform.localScale.x;
        // Assumes uniform scale, because x scale is applied to both axes.
        m_oWindowBounds = new Bounds(rt.anchoredPosition3D, new Vector3(rt.sizeDelta.x * scaleVal, rt.sizeDelta.y * scaleVal, 0.1f));
    }

    private void Update()
    {
        try
        {
            UpdateWindowBounds();

            var cameraTransform = UnitySingleton<UnifiedCamera>.Instance().GetCenterTransform();

            // DISTANCE
            var distance = Vector3.Distance(cameraTransform.position, transform.position);
            var distanceDiff = distance - _GetLocalUiDistance();

            // Bump our distance if we are outside the grace bounds
            if (Mathf.Abs(distanceDiff) > m_nGraceDistance)
            {
                Vector3 curDirection = cameraTransform.position - transform.position;
                var posOffset = transform.position + (curDirection.normalized * distanceDiff);
                // Moves 10% of the distance error per frame, stopping once inside
                // m_nGraceDistance, which prevents jitter around the exact distance.
                transform.position = Vector3.Slerp(transform.position, posOffset, 1.0f * 0.1f);
            }


            if (m_bBumpHorizontal)
            {
                // LEFT RIGHT BUMP
                var cameraDirection = new Vector3(cameraTransform.forward.x, 0.0f, cameraTransform.forward.z); // Gaze Directon
                var panelDirection = new Vector3(transform.position.x - cameraTransform.transform.position.x, 0.0f, transform.position.z - cameraTransform.transform.position.z);

                // Angle to the fromDirection from toDirection
                var angle = Vector3.Angle(cameraDirection, panelDirection);

                // Determine if it's clockwise or counter_clockwise
                float sideway = Mathf.Sign(Vector3.Cross(cameraDirection, panelDirection).y);
                // work with degrees
                var distanceFromCenter = m_oWindowBounds.extents.x * 1.15f;   // We're using 1.15f for padding because users will realistically never reach the edge
                // Despite the name this value is in degrees: the half-width angle of the window at
                // the UI distance.
                var visibleRadians = (180.0f / Mathf.PI) * Mathf.Atan2(distanceFromCenter, _GetLocalUiDistance());

                // Bump the panel if need be
                if (angle > visibleRadians)
                {
                    // Rotates only the excess beyond the visible angle, so the panel edge stays at
                    // the gaze instead of recentring.
                    transform.RotateAround(cameraTransform.position, -1.0f * sideway * Vector3.up, angle - visibleRadians);
                }
            }

            // TOP BOTTOM BUMP
            if (m_bBumpVertical)
            {
                var horizontalCameraForward = cameraTransform.forward;
                var horizontalCameraDirection = new Vector3(horizontalCameraForward.x, 0.0f, horizontalCameraForward.z); // Gaze Directon
                var horizontalAngle = Vector3.Angle(horizontalCameraDirection, horizontalCameraForward);// Angle to the fromDirection from toDirection
                var horizontalHirection = Mathf.Sign(horizontalCameraForward.y); // Determine if it's clockwise or counter_clockwise
                // Maps camera pitch to 0..180, where 90 is level, so it can be compared with the
                // panel's elevation below.
                horizontalAngle = 90.0f + (horizontalHirection * horizontalAngle);


                var panelDirection = new Vector3(transform.position.x - cameraTransform.transform.position.x,
                    transform.position.y - cameraTransform.transform.position.y,
                    transform.position.z - cameraTransform.transform.position.z);
                var horizontalPanelDirection = new Vector3(panelDirection.x, 0.0f, panelDirection.z); // Gaze Directon
                var verticalAngle = Vector3.Angle(horizontalPanelDirection, panelDirection);// Angle to the fromDirection from toDirection
                var verticalSign = Mathf.Sign(panelDirection.y); // Determine if it's clockwise or counter_clockwise
                verticalAngle = 90.0f + (verticalSign * verticalAngle);

                // Let's work in degrees
                var verticalDiff = horizontalAngle - verticalAngle;
                // Padding of 1.2 vertically versus 1.15 horizontally.
                var visibleHeight = m_oWindowBounds.extents.y * 1.2f;   // We're using 1.2f for padding because users will realistically never reach the edge

                var visibleRadians = (180.0f / Mathf.PI) * Mathf.Atan2(visibleHeight, _GetLocalUiDistance());

                // Check if we should bump ourselves up or down
                if (Mathf.Abs(verticalDiff) > visibleRadians)
                {
                    float bumpDeltaInDegrees = 0.0f;
                    if (verticalDiff > 0.0f)
                    {
                        // Rotates about the camera's right axis by the excess beyond the visible
                        // angle, with its sign taken from which side the gaze left.
                        bumpDeltaInDegrees = visibleRadians - verticalDiff;

                    }
                    else
                    {
                        bumpDeltaInDegrees = -(visibleRadians + verticalDiff);
                    }

                    transform.RotateAround(cameraTransform.position, cameraTransform.right, bumpDeltaInDegrees);
                }
            }

            if (m_bBillboard)
            {
                // This mandates the UI's forward vector must be parallel to the z of the world.
                Vector3 diff = transform.position - cameraTransform.position;
                // Faces away from the camera with world up, so the panel never rolls.
                transform.rotation = Quaternion.LookRotation(diff.normalized, Vector3.up);
            }
        }
        catch (System.Exception e)
        {
            // Errors are logged each frame and the rest of this frame's update is skipped.
            Debug.LogError(e.Message);
        }
    }

    //! \brief Sets the global UI Distance, which is used when full-screen
    public static void SetUiDistance(float nUiDistance)
    {
        m_nUiDistance = nUiDistance;
    }

    //! \brief Gets the global UI Distance, which is used when the screen is full-screen
    public static float GetUiDistance()
    {
        return m_nUiDistance;
    }

    //! \brief Sets the local UI distance
    public virtual void SetLocalUiDistance(float nUiDistance)
    {
        m_nDistanceOverride = nUiDistance;
    }

    //! \brief Gets the local specific UI distance that this BumpDistance instance wants to use.
    public virtual float _GetLocalUiDistance()
    {
        // NaN means no override. Setting NaN restores the shared distance.
        if (! float.IsNaN(m_nDistanceOverride))
        {
            return m_nDistanceOverride;
        }
        return m_nUiDistance;
    }
}
