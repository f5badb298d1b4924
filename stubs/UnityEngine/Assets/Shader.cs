// Stand-in for UnityEngine.Shader (no Unity here): a named blank shader. Find gives the same
// Shader for the same name, for any name; its render queue is the transparent queue (3000) when
// the name says "Transparent", else the geometry queue (2000).
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();

        Shader(string name)
        {
            this.name = name;
        }

        public static Shader Find(string name)
        {
            string key = name ?? "";
            if (!s_shaders.TryGetValue(key, out Shader shader) || shader == null)
            {
                shader = new Shader(key);
                s_shaders[key] = shader;
            }
            return shader;
        }

        public int renderQueue
        {
            get { return name.Contains("Transparent") ? 3000 : 2000; }
        }
    }
}
