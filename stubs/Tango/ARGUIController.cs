// Stand-in for the Tango AR example's ARGUIController (no device here): the object that finds and
// shows planes in the Tango point cloud. The project only switches its object on and off; the
// planes of the stand-in device come through the GoogleARCore stand-in.
using UnityEngine;

public class ARGUIController : MonoBehaviour
{
}
