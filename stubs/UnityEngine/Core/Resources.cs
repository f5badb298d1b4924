// Stand-in for UnityEngine.Resources (no Unity here): serves Assets/Resources/<path>. Text files
// load as TextAsset, images as Texture2D/Sprite, `<path>.prefab.json` as a prefab (see
// UnityStandIn.Prefabs). With no file, a GameObject prefab carries the MonoBehaviour named like
// the path's last part where one exists; a material takes the shader named in
// `<path>.mat.json` ({ "shader": "Legacy Shaders/Transparent/Diffuse" }), else "Standard", and
// carries a render texture as its main texture where the file names one ("renderTexture": [w, h, depth]);
// textures, sprites and clips with no file are blank.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityStandIn;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly Dictionary<string, Object> s_cache = new Dictionary<string, Object>();
        static readonly string[] s_textExtensions = { ".txt", ".json", ".bytes", ".xml", ".csv", ".html", "" };
        static readonly string[] s_imageExtensions = { ".png", ".jpg", ".jpeg", ".tga", ".bmp" };

        public static string Folder
        {
            get { return Path.Combine(Application.dataPath, "Resources"); }
        }

        internal static void ClearCache()
        {
            s_cache.Clear();
        }

        static string FindFile(string path, string[] extensions)
        {
            string basePath = Path.Combine(Folder, path);
            return extensions.Select(e => basePath + e).FirstOrDefault(File.Exists);
        }

        public static Object Load(string path)
        {
            return Load(path, typeof(Object));
        }

        public static T Load<T>(string path) where T : Object
        {
            return Load(path, typeof(T)) as T;
        }

        public static Object Load(string path, Type systemTypeInstance)
        {
            string key = systemTypeInstance.FullName + ":" + path;
            if (s_cache.TryGetValue(key, out Object cached) && cached)
            {
                return cached;
            }
            Object result = LoadUncached(path, systemTypeInstance);
            if (result != null)
            {
                result.name = Path.GetFileName(path);
                s_cache[key] = result;
            }
            return result;
        }

        static Object LoadUncached(string path, Type type)
        {
            if (type == typeof(Object))
            {
                type = GuessType(path);
            }
            if (type == typeof(TextAsset))
            {
                string file = FindFile(path, s_textExtensions);
                return file == null ? null : new TextAsset(File.ReadAllBytes(file));
            }
            if (type == typeof(Texture2D) || type == typeof(Texture) || type == typeof(Sprite))
            {
                string file = FindFile(path, s_imageExtensions);
                // With no image file this returns a blank 4x4 texture, or a sprite over one, where
                // Unity would return null.
                var tex = new Texture2D(4, 4);
                if (file != null)
                {
                    tex.LoadImage(File.ReadAllBytes(file));
                }
                if (type == typeof(Sprite))
                {
                    return Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                }
                return tex;
            }
            if (type == typeof(Material))
            {
                string file = FindFile(path, new[] { ".mat.json" });
                Newtonsoft.Json.Linq.JObject json = file == null ? null : Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(file));
                var material = new Material(Shader.Find((string)json?["shader"] ?? "Standard"));
                if (json?["renderTexture"] is Newtonsoft.Json.Linq.JArray size)
                {
                    material.mainTexture = new RenderTexture((int)size[0], (int)size[1], (int)size[2]);
                }
                return material;
            }
            if (type == typeof(AudioClip))
            {
                return new AudioClip();
            }
            if (type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type))
            {
                GameObject prefab = Prefabs.Load(path);
                return type == typeof(GameObject) ? prefab : prefab.GetComponent(type);
            }
            return null;
        }

        /// <summary>
        /// Unity's untyped Load returns whatever asset is at the path; here the type is guessed by
        /// checking for a prefab file, then a material file, an image, a text file with a real
        /// extension, then the words material, texture, sprite or icon in the path, and otherwise
        /// GameObject.
        /// </summary>
        static Type GuessType(string path)
        {
            if (File.Exists(Path.Combine(Folder, path + ".prefab.json")))
            {
                return typeof(GameObject);
            }
            if (File.Exists(Path.Combine(Folder, path + ".mat.json")))
            {
                return typeof(Material);
            }
            if (FindFile(path, s_imageExtensions) != null)
            {
                return typeof(Texture2D);
            }
            if (FindFile(path, s_textExtensions.Where(e => e != "").ToArray()) != null)
            {
                return typeof(TextAsset);
            }
            string folder = path.ToLowerInvariant();
            if (folder.Contains("material"))
            {
                return typeof(Material);
            }
            if (folder.Contains("texture") || folder.Contains("sprite") || folder.Contains("icon"))
            {
                return typeof(Texture2D);
            }
            return typeof(GameObject);
        }

        /// <summary>
        /// Nothing is unloaded here and the operation comes back already done, unlike Unity, which
        /// frees unused assets over later frames.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets()
        {
            return new AsyncOperation();
        }
    }
}
