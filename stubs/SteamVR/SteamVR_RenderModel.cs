// Stand-in for the SteamVR plug-in's SteamVR_RenderModel (no headset here): the component that
// marks the object holding a tracked controller's model, with its parts (such as
// "trackpad/attach") as child objects. Nothing is loaded or drawn.
using UnityEngine;

public class SteamVR_RenderModel : MonoBehaviour
{
}
