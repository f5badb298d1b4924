namespace PRIROVEX.Collaboration
{
    /// <summary>
    /// What a session manager's network observer reports: setup, the session list, the local
    /// user's session, and the other users.
    /// </summary>
    public interface ICollaborationNotifier
    {
        void OnCollaborationSetupReady();
        void OnCollbaorationSetupDisrupted();
        void OnSessionListRefreshed();
        void OnSessionCreated();
        void OnSessionJoined();
        void OnSessionLeft();
        void OnUserJoined(UserEntity user);
        void OnUserLeft(UserEntity user);
        void OnUserChanged(UserEntity user);
        void OnHostChanged(UserEntity user);
    }
}
