/*
 * Defines the abstract manager for collaboration sessions, plus a networked transform that keeps
 * an object placed the same way relative to each client's root transform. The manager stores the
 * current session, a session list and the current user. Its defaults do nothing or return fixed
 * values for backends to override; only CreateSession must be supplied. Its HandleEventRecieved
 * event passes incoming collaboration events to subscribers through sendEventRecievedCallBack.
 * TransformNetworkEntity writes a root-relative pose on the owning client, reads it on the others,
 * and rebuilds a world pose from it every frame.
 */
using UnityEngine;
using System.Collections.Generic;
using Brimeto.Core;
using Assets.PRIROVEX.Collaboration;

namespace PRIROVEX.Collaboration
{
    public abstract partial class SessionManager
    {
        #region DATAMEMBERS
        private SessionEntity currentSession;
        protected List<SessionEntity> m_Sessions = new List<SessionEntity>();
        protected UserEntity m_currentUser;
        public string hostName;
        #endregion

        public SessionEntity CurrentSession
        {
            get { return currentSession; }
            set { currentSession = value; }
        }

        //will connect to the server (default true)
        public virtual bool ConnectToServer()
        {
            return true;
        }

        /// <summary>
        /// Asks the server for a new session with this unique id and display name; returns the
        /// session (null on failure, with the reason in result).
        /// </summary>
        public abstract SessionEntity CreateSession(string uniqueRoomId, string name, int maxPlayersCount, out Result result);

        //shut down
        public virtual void ShutDown()
        {

        }

        //.. host name
        public virtual UserEntity Me()
        {
            return m_currentUser;
        }

        public virtual bool SetHost(int playerID)
        {
            return false;
        }

        //gets the sessions stored in this class
        public virtual List<SessionEntity> GetSessionsList()
        {
            return m_Sessions;
        }

        //get the session by name
        public virtual SessionEntity GetSessionByName(string sessionName)
        {
            // Returns the first session whose Name matches exactly, or null when none matches or
            // the list is null.
            return m_Sessions != null ? m_Sessions.Find(x => x.Name == sessionName) : null;
        }

        //set user
        public virtual void SetCurrentUser(UserEntity user)
        {
            m_currentUser = user;
        }

        //join Session
        public virtual bool JoinSession(SessionEntity session)
        {
            // Both a session and a current user are needed; CurrentSession is set before
            // connecting, so it stays set even when ConnectSession returns false.
            if (session != null && m_currentUser != null)
            {
                CurrentSession = session;
                return session.ConnectSession();
            }
            return false;
        }

        //leave session
        public virtual bool LeaveSession()
        {
            // Delegates to the current session and returns false when there is none;
            // CurrentSession is not cleared here.
            return CurrentSession != null ? CurrentSession.LeaveSession() : false;
        }

        //if currently connected 
        public virtual  bool IsConnected()
        {
            return false;
        }

        //call CollaborationKit for logic.
        public virtual void RequestHostOwnership()
        {

        }

        public virtual void CreateAvatar()
        {

        }

        public virtual void SetCurrentSession()
        {

        }

        public virtual void CreateModelNetworkEntity(ModelHolder modelHolder, int networkID, string modelPath)
        {

        }

        public virtual void DeleteModelNetworkEntity(ModelHolder holder)
        {

        }

        public virtual bool checkIsPresenter(ModelHolder holder)
        {
            return true;
        }
        #region delegates_and_events

        public delegate void onEventRecieved(CollaborationConstants.CollaborationEvents eventType, params object[] values);

        public event onEventRecieved HandleEventRecieved;

        /// <summary>
        /// Passes the type and the same values array to every subscriber; with no subscriber the
        /// call does nothing.
        /// </summary>
        public void sendEventRecievedCallBack ( CollaborationConstants.CollaborationEvents eventType, params object[] values )
        {
            //Send messages to all subscribers
            if ( HandleEventRecieved != null )
                HandleEventRecieved(eventType, values);
        }

        #endregion

        #region Events
        public virtual void sendCollaborationEvent(CollaborationConstants.CollaborationEvents collabortionEvent, object metaData, bool isReliable, RaiseEventOptions options)
        {

        }

        #endregion

        //is host
        public virtual bool isHost()
        {
            return false;
        }

    }//~class
}//~ns

namespace Assets.PRIROVEX.Collaboration
{
    class TransformNetworkEntity : PhotonNetworkEntity
    {
        #region MEMBERVARIABLES
        /// <summary>
        /// Held as a double but read from the stream as a float; its initial 0 keeps Update from
        /// applying a scale before the first read.
        /// </summary>
        private double localScale;
        #endregion

        public TransformNetworkEntity()
        {
            localPos = new Vector3(0, 1, 0);
            localRotation = Quaternion.identity;
        }

        public override void Start()
        {
            base.Start();
        }

        /// <summary>
        /// Must read in the same order OnWrite sends: position, rotation, then one uniform scale.
        /// </summary>
        public override void OnRead()
        {
            localPos = (Vector3)photonStream.ReceiveNext();
            localRotation = (Quaternion)photonStream.ReceiveNext();
            localScale = (float)photonStream.ReceiveNext();
        }

        /// <summary>
        /// Sends nothing while the root transform is null. Example: with the root at (10,0,0) and
        /// no rotation, an object at (12,1,0) sends (2,1,0); a client whose root is at (0,0,5) then
        /// places it at (2,1,5).
        /// </summary>
        public override void OnWrite()
        {
            var rootTransform = CollaborationManager.Instance().m_RootTransform;
            if (rootTransform == null)
            {
                return;
            }

            // world pos and relative pos relative to rooter transform
            var pos = this.transform.position;
            var rotation = this.transform.rotation;
            var relativepos = rootTransform.InverseTransformPoint(pos);
            photonStream.SendNext(relativepos);

            // relative rotation relative to rooter transform
            var relativerot = Quaternion.Inverse(rootTransform.rotation) * rotation;
            photonStream.SendNext(relativerot);

            // local scale
            photonStream.SendNext(this.transform.localScale.x);
        }

        /// <summary>
        /// Only objects owned by another client are moved, because the owner's transform is the
        /// source that OnWrite sends.
        /// </summary>
        public void Update()
        {
            //check for mine
            if (!isMine())
            {
                //Get the photon manager root transform
                var rootTransform = CollaborationManager.Instance().m_RootTransform;
                if (rootTransform == null)
                {
                    return;
                }

                //get the localPos, localRot, localScale and assign it correctly
                //relative postion
                var interp_ponp = rootTransform.TransformPoint(localPos);
                // Multiplying the root rotation by the relative rotation undoes the inverse
                // applied in OnWrite.
                var interp_rotan = rootTransform.rotation * localRotation;
                var _scale = (float)localScale;
                var interp_scale = new Vector3(_scale,_scale,_scale);

                //assign it to this gameobject
                this.transform.position = interp_ponp;
                this.transform.rotation = interp_rotan;
                // A scale of 0 or less, including the value before any read, leaves the current
                // local scale as it is.
                if (_scale > 0)
                    this.transform.localScale = interp_scale;

            }
        }

        public int getNetWorkId()
        {
            return this.networkId;
        }
    }
}
