namespace Brimeto.Core
{
    /// <summary>
    /// Category of a logged message.
    /// </summary>
    public enum LOGCATEGORY
    {
        Information,
        Warning,
        Error
    }
}
