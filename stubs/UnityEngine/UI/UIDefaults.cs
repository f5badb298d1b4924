// Stand-in for the default parts the editor gives a UI control (no Unity here): a child object
// with its RectTransform and, if asked, a component, made by the stand-in's UI components when
// nothing was wired in their place.
using UnityEngine;

namespace UnityEngine.UI
{
    /// <summary>The default parts the editor gives a UI control, made when nothing was wired.</summary>
    static class UIDefaults
    {
        public static RectTransform Child(Transform parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        public static T Child<T>(Transform parent, string name) where T : Component
        {
            return Child(parent, name).gameObject.AddComponent<T>();
        }
    }
}
