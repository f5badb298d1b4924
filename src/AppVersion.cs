/// <summary>
/// Holds the application version as a compile-time string constant.
/// </summary>
public class AppVersion
{
    public const string m_sAppVersion = "0.005";
}
