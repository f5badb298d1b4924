namespace PRIROVEX.Collaboration
{
    /// <summary>
    /// Codes and states shared by the collaboration stacks. Event codes below 100 are the common
    /// ones; the Bruno session manager numbers its own from 100.
    /// </summary>
    public static class CollaborationConstants
    {
        /// <summary>
        /// Photon event codes, sent as bytes. kModelLoad carries "path;networkId" and is cached in
        /// the room so late joiners load the model too.
        /// </summary>
        public enum CollaborationEvents : byte
        {
            kModelLoad = 0,
            kChangeHost = 1,
            kSayHello = 2
        }

        public enum CollaborationStatus
        {
            kCollaborationReady,
            kCollaborationSessionsRefreshed,
            kCollaborationDisrupted,
            kCollaborationSetupDone
        }

        public enum SessionStatus
        {
            kSessionCreated,
            kSessionJoined,
            kSessionLeft,
            kSessionEstablished
        }

        // The sample stack's names for the same codes.
        public const byte MODEL_SELECT_EVENT = (byte)CollaborationEvents.kModelLoad;
        public const byte REQ_HOST_EVENT = (byte)CollaborationEvents.kChangeHost;
        public const byte HELLO_MSG_EVENT = (byte)CollaborationEvents.kSayHello;
        // The cube demo's host announces its cube with this code.
        public const byte CUBE_SELECT_EVENT = 3;
    }
}
