// Stand-in for UnityEngine.TextureFormat (no Unity here): the formats the project names, with the
// engine's values.
namespace UnityEngine
{
    public enum TextureFormat
    {
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5
    }
}
