// Stand-in for UnityEngine.Renderer (no Unity here): the materials it would draw with and its world
// bounds; nothing is drawn. As on the engine, material/materials hand out this renderer's own
// copies, made on first access, while sharedMaterial/sharedMaterials are the assigned ones.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] m_materials = new Material[0];
        MaterialPropertyBlock m_propertyBlock;

        public bool enabled { get; set; } = true;

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get { return m_materials.Length > 0 ? m_materials[0] : null; }
            set
            {
                Material[] materials = m_materials.Length > 0 ? (Material[])m_materials.Clone() : new Material[1];
                materials[0] = value;
                m_materials = materials;
            }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])m_materials.Clone(); }
            set { m_materials = value == null ? new Material[0] : (Material[])value.Clone(); }
        }

        public Material material
        {
            get
            {
                if (m_materials.Length == 0)
                {
                    return null;
                }
                OwnMaterial(0);
                return m_materials[0];
            }
            set { sharedMaterial = value; }
        }

        public Material[] materials
        {
            get
            {
                for (int i = 0; i < m_materials.Length; i++)
                {
                    OwnMaterial(i);
                }
                return (Material[])m_materials.Clone();
            }
            set { sharedMaterials = value; }
        }

        void OwnMaterial(int index)
        {
            Material m = m_materials[index];
            if (m != null && !m.IsInstanceOf(this))
            {
                Material[] materials = (Material[])m_materials.Clone();
                materials[index] = m.CreateInstanceFor(this);
                m_materials = materials;
            }
        }

        // The world-space box around what is drawn: here the MeshFilter's mesh bounds carried through
        // the transform; an empty box at the object's position when there is no mesh.
        public virtual Bounds bounds
        {
            get
            {
                MeshFilter filter = GetComponent<MeshFilter>();
                Mesh mesh = filter == null ? null : filter.sharedMesh;
                if (mesh == null)
                {
                    return new Bounds(transform.position, Vector3.zero);
                }
                return ToWorld(mesh.bounds);
            }
        }

        internal Bounds ToWorld(Bounds local)
        {
            Matrix4x4 m = transform.localToWorldMatrix;
            Vector3 min = local.min;
            Vector3 max = local.max;
            Bounds world = new Bounds(m.MultiplyPoint3x4(min), Vector3.zero);
            for (int corner = 1; corner < 8; corner++)
            {
                var p = new Vector3((corner & 1) == 0 ? min.x : max.x, (corner & 2) == 0 ? min.y : max.y, (corner & 4) == 0 ? min.z : max.z);
                world.Encapsulate(m.MultiplyPoint3x4(p));
            }
            return world;
        }

        // The block's values are copied, as on the engine.
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            m_propertyBlock = properties == null ? null : properties.Copy();
        }

        internal MaterialPropertyBlock PropertyBlock
        {
            get { return m_propertyBlock; }
        }
    }
}
