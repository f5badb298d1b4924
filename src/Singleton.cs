/// <summary>
/// Defines singleton class.
/// </summary>
/// <typeparam name="T">ClassType.</typeparam>
public class Singleton<T> where T : class, new()
{
    /// <summary>
    /// Created once per T when Singleton&lt;T&gt; is first used. T needs a public parameterless
    /// constructor.
    /// </summary>
    protected static T m_oInstance = new T();

    protected Singleton()
    {
    }

    /// <summary>
    /// Returns instance.
    /// </summary>
    /// <returns>Instance.</returns>
    public static T Instance()
    {
        return Singleton<T>.m_oInstance;
    }
}
