// Stand-in for UnityEngine.ParticleSystem (no Unity here): the module settings the project writes,
// kept as data; no particles. Like the engine's, the modules are structs that write through to
// their system.
namespace UnityEngine
{
    public sealed class ParticleSystem : Component
    {
        MinMaxGradient m_startColor = new MinMaxGradient(Color.white);
        Vector3 m_shapePosition;
        Mesh m_shapeMesh;
        MinMaxCurve m_rateOverTime = new MinMaxCurve(10f);

        public MainModule main
        {
            get { return new MainModule(this); }
        }

        public ShapeModule shape
        {
            get { return new ShapeModule(this); }
        }

        public EmissionModule emission
        {
            get { return new EmissionModule(this); }
        }

        public struct MainModule
        {
            readonly ParticleSystem m_system;

            internal MainModule(ParticleSystem system)
            {
                m_system = system;
            }

            public MinMaxGradient startColor
            {
                get { return m_system.m_startColor; }
                set { m_system.m_startColor = value; }
            }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem m_system;

            internal ShapeModule(ParticleSystem system)
            {
                m_system = system;
            }

            public Vector3 position
            {
                get { return m_system.m_shapePosition; }
                set { m_system.m_shapePosition = value; }
            }

            public Mesh mesh
            {
                get { return m_system.m_shapeMesh; }
                set { m_system.m_shapeMesh = value; }
            }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem m_system;

            internal EmissionModule(ParticleSystem system)
            {
                m_system = system;
            }

            public MinMaxCurve rateOverTime
            {
                get { return m_system.m_rateOverTime; }
                set { m_system.m_rateOverTime = value; }
            }
        }

        /// <summary>
        /// Only a single color is kept; the engine's MinMaxGradient also carries gradients and a
        /// mode that chooses between them.
        /// </summary>
        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color)
            {
                this.color = color;
            }

            public Color color { get; set; }
        }

        /// <summary>
        /// Only a constant is kept; the engine's MinMaxCurve also holds curves, a min/max pair of
        /// constants and a mode that chooses among them.
        /// </summary>
        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant)
            {
                this.constant = constant;
            }

            public float constant { get; set; }

            public static implicit operator MinMaxCurve(float constant)
            {
                return new MinMaxCurve(constant);
            }
        }
    }
}
