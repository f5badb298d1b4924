// Stand-in for HoloToolkit's WorldAnchorManager (no spatial anchors without a headset): keeps the
// name each anchored object was given until its anchor is removed; the object stays where it is.
using System.Collections.Generic;
using UnityEngine;

namespace HoloToolkit.Unity
{
    public class WorldAnchorManager
    {
        static WorldAnchorManager s_instance;

        readonly Dictionary<GameObject, string> _anchors = new Dictionary<GameObject, string>();

        public static WorldAnchorManager Instance
        {
            get { return s_instance ?? (s_instance = new WorldAnchorManager()); }
        }

        public void AttachAnchor(GameObject gameObjectToAnchor, string anchorName)
        {
            _anchors[gameObjectToAnchor] = anchorName;
        }

        public void RemoveAnchor(GameObject gameObjectToUnanchor)
        {
            _anchors.Remove(gameObjectToUnanchor);
        }
    }
}
