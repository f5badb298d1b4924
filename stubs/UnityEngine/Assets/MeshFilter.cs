// Stand-in for UnityEngine.MeshFilter (no Unity here): the mesh of an object. As on the engine,
// mesh hands out this filter's own copy of the shared mesh, made on first access (a new empty mesh
// when there is none), while sharedMesh is the assigned one.
namespace UnityEngine
{
    public sealed class MeshFilter : Component
    {
        Mesh m_mesh;

        public Mesh sharedMesh
        {
            get { return m_mesh; }
            set { m_mesh = value; }
        }

        public Mesh mesh
        {
            get
            {
                if (m_mesh == null)
                {
                    m_mesh = new Mesh().CreateInstanceFor(this);
                }
                else if (!m_mesh.IsInstanceOf(this))
                {
                    m_mesh = m_mesh.CreateInstanceFor(this);
                }
                return m_mesh;
            }
            set { m_mesh = value; }
        }
    }
}
