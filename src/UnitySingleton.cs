using UnityEngine;

public class UnitySingleton<T> : MonoBehaviour where T : MonoBehaviour
{
    protected static T m_oInstance;

    public virtual void Awake()
    {
        // Set instance to first instantiated version of T.
        UnitySingleton<T>.m_oInstance = (T)FindObjectOfType(typeof(T));
    }

    public static T Instance()
    {
        return UnitySingleton<T>.m_oInstance;
    }
}
