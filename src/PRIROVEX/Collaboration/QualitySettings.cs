namespace PRIROVEX.Collaboration
{
    /// <summary>
    /// The media quality a participant asks of a session.
    /// </summary>
    public enum QualitySettings
    {
        kMedium
    }
}
