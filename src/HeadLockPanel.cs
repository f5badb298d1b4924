using UnityEngine;

/// <summary>
/// Keeps a panel in front of the viewer's head, easing towards that spot over m_nLerpTime seconds.
/// </summary>
public class HeadLockPanel : MonoBehaviour
{
    public float m_nLerpTime = 0.5f;
    public float m_nDistance = 1.5f;

    public void LateUpdate()
    {
        Transform oCenter = UnitySingleton<UnifiedCamera>.Instance().GetCenterTransform();
        Vector3 vTarget = oCenter.position + oCenter.forward * m_nDistance;
        float fStep = m_nLerpTime <= 0f ? 1f : Mathf.Clamp01(Time.deltaTime / m_nLerpTime);
        transform.position = Vector3.Lerp(transform.position, vTarget, fStep);
        transform.rotation = Quaternion.Slerp(transform.rotation, oCenter.rotation, fStep);
    }
}
