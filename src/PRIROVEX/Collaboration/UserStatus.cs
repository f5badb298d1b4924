namespace PRIROVEX.Collaboration
{
    /// <summary>
    /// A participant's presence, kept by UserEntity.SetUserStatus.
    /// </summary>
    public enum UserStatus
    {
    }
}
