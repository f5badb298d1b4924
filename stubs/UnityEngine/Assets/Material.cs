// Stand-in for UnityEngine.Material (no Unity here): a shader and the properties set on it, kept
// in dictionaries and read back; nothing is drawn. A shallow copy (Instantiate) copies the
// dictionaries before its first change, so it never changes the original.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Keeps each kind of property in a dictionary keyed by name, and every setter runs
    /// BeforeChange first. When this object's instance id no longer matches m_stateId, BeforeChange
    /// gives it its own dictionaries. A Renderer's own copy, made by CreateInstanceFor, is
    /// recognised by IsInstanceOf through the stored owner and id.
    /// </summary>
    public class Material : Object
    {
        const string ColorProperty = "_Color";
        const string MainTexProperty = "_MainTex";

        Shader m_shader;
        int m_renderQueue = -1;
        Dictionary<string, Color> m_colors = new Dictionary<string, Color>();
        Dictionary<string, float> m_floats = new Dictionary<string, float>();
        Dictionary<string, Texture> m_textures = new Dictionary<string, Texture>();
        Dictionary<string, Vector2> m_textureScales = new Dictionary<string, Vector2>();
        Dictionary<string, string> m_tags = new Dictionary<string, string>();

        // The id this material had when its dictionaries were made; a shallow copy has another id.
        int m_stateId;

        // The Renderer that made this material as its own copy (Renderer.material), with the id
        // this material had then.
        Renderer m_instanceOwner;
        int m_instanceOwnerId;

        public Material(Shader shader)
        {
            m_shader = shader;
            m_stateId = GetInstanceID();
        }

        public Material(Material source)
        {
            m_stateId = GetInstanceID();
            name = source.name;
            m_shader = source.m_shader;
            m_renderQueue = source.m_renderQueue;
            m_colors = new Dictionary<string, Color>(source.m_colors);
            m_floats = new Dictionary<string, float>(source.m_floats);
            m_textures = new Dictionary<string, Texture>(source.m_textures);
            m_textureScales = new Dictionary<string, Vector2>(source.m_textureScales);
            m_tags = new Dictionary<string, string>(source.m_tags);
        }

        internal bool IsInstanceOf(Renderer renderer)
        {
            return ReferenceEquals(m_instanceOwner, renderer) && m_instanceOwnerId == GetInstanceID();
        }

        internal Material CreateInstanceFor(Renderer renderer)
        {
            var copy = new Material(this);
            copy.name = name + " (Instance)";
            copy.m_instanceOwner = renderer;
            copy.m_instanceOwnerId = copy.GetInstanceID();
            return copy;
        }

        void BeforeChange()
        {
            if (m_stateId == GetInstanceID())
            {
                return;
            }
            m_colors = new Dictionary<string, Color>(m_colors);
            m_floats = new Dictionary<string, float>(m_floats);
            m_textures = new Dictionary<string, Texture>(m_textures);
            m_textureScales = new Dictionary<string, Vector2>(m_textureScales);
            m_tags = new Dictionary<string, string>(m_tags);
            m_stateId = GetInstanceID();
        }

        public Shader shader
        {
            get { return m_shader; }
            set { m_shader = value; }
        }

        public int renderQueue
        {
            get { return m_renderQueue >= 0 ? m_renderQueue : (m_shader != null ? m_shader.renderQueue : 2000); }
            set { m_renderQueue = value; }
        }

        public Color color
        {
            get { return GetColor(ColorProperty); }
            set { SetColor(ColorProperty, value); }
        }

        public Texture mainTexture
        {
            get { return GetTexture(MainTexProperty); }
            set { SetTexture(MainTexProperty, value); }
        }

        public Vector2 mainTextureScale
        {
            get { return m_textureScales.TryGetValue(MainTexProperty, out Vector2 scale) ? scale : Vector2.one; }
            set
            {
                BeforeChange();
                m_textureScales[MainTexProperty] = value;
            }
        }

        // An unset colour reads as white for _Color (the usual shader default), else clear.
        public Color GetColor(string name)
        {
            if (m_colors.TryGetValue(name, out Color value))
            {
                return value;
            }
            return name == ColorProperty ? Color.white : Color.clear;
        }

        public void SetColor(string name, Color value)
        {
            BeforeChange();
            m_colors[name] = value;
        }

        public float GetFloat(string name)
        {
            return m_floats.TryGetValue(name, out float value) ? value : 0f;
        }

        public void SetFloat(string name, float value)
        {
            BeforeChange();
            m_floats[name] = value;
        }

        // Integers share the float properties, as on the engine.
        public int GetInt(string name)
        {
            return (int)GetFloat(name);
        }

        public void SetInt(string name, int value)
        {
            SetFloat(name, value);
        }

        public Texture GetTexture(string name)
        {
            return m_textures.TryGetValue(name, out Texture value) ? value : null;
        }

        public void SetTexture(string name, Texture value)
        {
            BeforeChange();
            m_textures[name] = value;
        }

        public void SetOverrideTag(string tag, string val)
        {
            BeforeChange();
            m_tags[tag] = val;
        }

        public string GetTag(string tag, bool searchFallbacks)
        {
            return GetTag(tag, searchFallbacks, "");
        }

        /// <summary>
        /// Only tags set through SetOverrideTag are found here, and searchFallbacks is ignored.
        /// Unity also reads the tags the shader itself defines, and with searchFallbacks set it
        /// searches every subshader and fallback.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks, string defaultValue)
        {
            string val;
            return m_tags.TryGetValue(tag, out val) ? val : defaultValue;
        }
    }
}
