/*
 * Defines a point-drawing line type, a holder for end-cap settings, and a component that ties a
 * VectorLine to its GameObject's transform through VectorManager. Setup registers the transform,
 * draws the line at the returned object number and keeps the line; OnDestroy later reads that
 * stored number, so Setup has to run first.
 */
using UnityEngine;
using UnityEngine.Rendering;
using Vectrosity;

namespace Vectrosity {
    /// <summary>
    /// Each constructor forwards its arguments unchanged, passing true as the first base argument,
    /// for 2D or 3D points with no color, a per-point color array, or one color.
    /// </summary>
    public class VectorPoints : VectorLine {
        public VectorPoints(string name, Vector2[] points, Material material, float width) : base(true, name, points, material, width) {}
        public VectorPoints(string name, Vector2[] points, Color[] colors, Material material, float width) : base(true, name, points, colors, material, width) {}
        public VectorPoints(string name, Vector2[] points, Color color, Material material, float width) : base(true, name, points, color, material, width) {}
        public VectorPoints(string name, Vector3[] points, Material material, float width) : base(true, name, points, material, width) {}
        public VectorPoints(string name, Vector3[] points, Color[] colors, Material material, float width) : base(true, name, points, colors, material, width) {}
        public VectorPoints(string name, Vector3[] points, Color color, Material material, float width) : base(true, name, points, color, material, width) {}
    }


    public class CapInfo {
        public EndCap capType;
        public Material material;
        public Texture2D texture;
        public float ratio1, ratio2, offset;
        
        public CapInfo (EndCap capType, Material material, Texture2D texture, float ratio1, float ratio2, float offset) {
            this.capType = capType;
            this.material = material;
            this.texture = texture;
            this.ratio1 = ratio1;
            this.ratio2 = ratio2;
            this.offset = offset;
        }
    }
}

[AddComponentMenu("Vectrosity/VisibilityControlAlways")]
public class VisibilityControlAlways : MonoBehaviour {
    /// <summary>
    /// Set by Setup through VisibilitySetup; OnDestroy uses its i field to unregister this object.
    /// </summary>
    RefInt m_objectNumber;
    VectorLine m_vectorLine;
    bool m_destroyed;
    
    public RefInt objectNumber { get { return m_objectNumber; } }
    
    public void Setup(VectorLine line) {
        VectorManager.VisibilitySetup(transform, line, out m_objectNumber);
        VectorManager.DrawArrayLine2(m_objectNumber.i);
        m_vectorLine = line;
    }
    
    void OnDestroy() {
        // The flag makes unregistering and line destruction happen at most once, even if OnDestroy
        // runs again.
        if (m_destroyed) {
            return;
        }
        m_destroyed = true;
        VectorManager.VisibilityRemove(m_objectNumber.i);
        // The field is passed by ref, so Destroy acts on the stored reference itself.
        VectorLine.Destroy(ref m_vectorLine);
    }   
}
