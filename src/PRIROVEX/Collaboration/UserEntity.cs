/*
 * Abstract base for a collaboration user that stores the user's status, session quality and voice
 * and video mute flags. Virtual setters write these fields and read-only properties expose them,
 * so a subclass can override a setter to act on each change.
 */
using UnityEngine;

namespace PRIROVEX.Collaboration {
    public abstract class UserEntity : ICollaborationEntity {
        
        protected UserStatus m_userStatus;

        protected QualitySettings m_quality = QualitySettings.kMedium;

        protected bool m_VoiceMuted = false;
        protected bool m_VideoMuted = false;

        /// <summary>
        /// The avatar CreateAvatar instantiated over the network for this user.
        /// </summary>
        protected GameObject roboHeadAvatar;

        bool isHost = false;

        protected UserEntity() {
        }

        public virtual void SetUserStatus(UserStatus value) {
            m_userStatus = value;
        }

        /// <summary>
        /// Relay on means not muted: SetVoiceRelay(true) stores false, which VoiceMuted then
        /// returns.
        /// </summary>
        public virtual void SetVoiceRelay(bool voiceRelay) {
            m_VoiceMuted = !voiceRelay;
        }

        public virtual void SetVideoRelay(bool videoRelay) {
            m_VideoMuted = !videoRelay;
        }

        public virtual void SetSessionQuality(QualitySettings quality) {
            m_quality = quality;
        }

        public bool VoiceMuted {
            get { return m_VoiceMuted; }
        }

        public bool VideoMuted {
            get { return m_VideoMuted; }
        }

        public QualitySettings Quality {
            get { return m_quality; }
        }

        public virtual bool IsHost() {
            return isHost;
        }

        /// <summary>
        /// Does nothing here; a subclass overrides it to create its avatar.
        /// </summary>
        public virtual void CreateAvatar() {
        }
    }
}
