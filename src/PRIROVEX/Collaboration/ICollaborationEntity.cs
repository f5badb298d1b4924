/*
 * Abstract base that gives collaboration entities a settable name and integer id, and can only be
 * constructed by subclasses.
 */
namespace PRIROVEX.Collaboration
{
	abstract public class ICollaborationEntity
	{
		public string Name { get { return m_Name; } set { m_Name = value; } }
		public int UID { get { return m_UID; } set { m_UID = value; } }
	
		protected ICollaborationEntity() {}

		private string m_Name;
		private int m_UID;
	}
}
