/*
 * Translates a string through the StringManager singleton, adding that component to the
 * UiDispatcher object when it is missing, and returns the input unchanged if no manager exists.
 */
using UnityEngine;

/// <summary>
/// Shorthand access to the string manager's translations
/// </summary>
public class SM
{
    public static string T(string src, string desc = null)
    {
        StringManager manager = UnitySingleton<StringManager>.Instance();
        if (manager == null && UnitySingleton<UiDispatcher>.Instance() != null)
        {
            UnitySingleton<UiDispatcher>.Instance().gameObject.AddComponent<StringManager>();
        }

        manager = UnitySingleton<StringManager>.Instance();
        if (manager == null)
            return src;

        return manager.Translate(src);
    }
}
