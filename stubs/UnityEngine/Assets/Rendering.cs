// Stand-in for the UnityEngine.Rendering enums the project uses (no Unity here), with the engine's
// values.
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1
    }

    public enum CullMode
    {
        Off = 0,
        Back = 2
    }
}
