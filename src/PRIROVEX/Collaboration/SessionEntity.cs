/*
 * Abstract base for one collaboration session, holding its user counts, host, room name and user
 * list. Its virtual methods return those fields, and ConnectSession and LeaveSession report
 * success without doing anything, so subclasses override whatever they can answer live.
 */
using System.Collections.Generic;
using Brimeto.Core;
using UnityEngine;

namespace PRIROVEX.Collaboration
{
    public abstract class SessionEntity : ICollaborationEntity
    {
        #region DATAMEMBERS
        protected int m_UserCount;
        protected int m_MaxUserCount;
        protected UserEntity m_HostUser;
        protected string m_RoomName;
        protected List<UserEntity> m_Users = new List<UserEntity>();
        #endregion

        public virtual bool ConnectSession()
        {
            return true;
        }

        public virtual bool LeaveSession()
        {
            return true;
        }

        public virtual int GetUsersCount()
        {
            return m_UserCount;
        }

        public virtual int GetMaxUsersCount()
        {
            return m_MaxUserCount;
        }

        /// <summary>
        /// Returns the stored list itself, not a copy; it starts out empty.
        /// </summary>
        public virtual List<UserEntity> GetUsersList()
        {
            return m_Users;
        }

        public virtual UserEntity GetHostUser()
        {
            return m_HostUser;
        }

        public string RoomName
        {
            get { return m_RoomName; }
            set { m_RoomName = value; }
        }
    }//~class
}//~ns
