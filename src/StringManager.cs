/*
 * Loads a per-language key/value strings resource and answers translation lookups from it. Awake
 * picks the resource path from the build type and the system language. LoadStringsFile reads it
 * through Resources, ProcessStringsFile parses its lines into a dictionary, and Translate falls
 * back to the source text when no entry exists. The two escape helpers convert between real
 * control characters and their backslash forms.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Singleton component to manage strings and translations
/// </summary>
public class StringManager : UnitySingleton<StringManager>
{
    private Dictionary<string, string> _stringMap;

    public override void Awake()
    {
        base.Awake();

        Dictionary<string, string> comments;
        string platform = string.Empty;

        if (UnitySingleton<UnifiedCamera>.Instance().IsVRBuild())
        {
            platform = "VR/";
        }
        // This is checked after the VR test, so a build that is both VR and touch-screen uses
        // Touch/. With neither, the file sits directly under Strings/.
        if (UnitySingleton<InputManager>.Instance().IsTouchScreen)
        {
            platform = "Touch/";
        }

        string filename = "Strings/" + platform + LanguageHelper.GetLanguageCodeFromSystemLanguage();


        // A missing resource leaves _stringMap null, which Translate treats as having no
        // translations.
        _stringMap = LoadStringsFile(filename, out comments);
    }

    /// <summary>
    /// Loads a strings file from disk
    /// </summary>
    /// <param name="strFile">File name to load</param>
    /// <param name="comments">output parameter containing a dictionary of every string and its corresponding comment</param>
    /// <returns>Dictionary containing all of the strings and translations</returns>
    public static Dictionary<string, string> LoadStringsFile(string strFile, out Dictionary<string, string> comments)
    {
        comments = null;

        TextAsset ta = Resources.Load<TextAsset>(strFile);

        if (ta != null)
        {
            return ProcessStringsFile(ta.text, out comments);
        }

        return null;
    }

    private static Dictionary<string, string> ProcessStringsFile(string strText, out Dictionary<string, string> comments)
    {
        Dictionary<string, string> dictMap = new Dictionary<string, string>();

        // Process each line as a key/value pair. Comments are collected per key
        comments = new Dictionary<string, string>();
        string[] rgLines = strText.Split('\n');
        string currentComments = string.Empty;
        foreach (string strKV in rgLines)
        {
            if (strKV.IndexOf("/*") >= 0 && strKV.IndexOf("*/") >= 0)
            {
                int start = strKV.IndexOf("/*");
                int end = strKV.IndexOf("*/");

                currentComments = strKV.Substring(start + 2, end - start - 2).Trim();
            }

            if (string.IsNullOrEmpty(strKV) || strKV.IndexOf('=') < 0)
                continue;

            // Lines with '=' inside the key or value split into more than two parts and are
            // skipped by the next check.
            string[] rg = strKV.Split('=');

            if (rg.Length != 2)
                continue;

            string key = rg[0].Trim();
            // For the line "Hi" = "Hallo"; the value trims to "Hallo" without its semicolon, and
            // the quote stripping below gives key Hi and value Hallo.
            string val = rg[1].Trim().TrimEnd(';');

            // Drop off quotes
            key = key.Substring(1, key.Length - 2);
            val = val.Substring(1, val.Length - 2);

            // A later duplicate key overwrites the earlier value.
            dictMap[ProcessEscapeSequences(key)] = ProcessEscapeSequences(val);
            if (!string.IsNullOrEmpty(currentComments))
            {
                comments[ProcessEscapeSequences(key)] = currentComments;
                currentComments = string.Empty;
            }
        }

        return dictMap;
    }

    /// <summary>
    /// Backslashes are doubled first so that the backslashes added by the later replacements are
    /// not doubled again.
    /// </summary>
    public static string AddEscapeSequences(string str)
    {
        if (string.IsNullOrEmpty(str))
            return str;

        return str.Replace(@"\", @"\\")
                  .Replace("\r", @"\r")
                  .Replace("\n", @"\n")
                  .Replace("\t", @"\t")
                  .Replace("\"", @"\""");
    }

    public static string ProcessEscapeSequences(string str)
    {
        if (string.IsNullOrEmpty(str))
            return str;

        return str.Replace(@"\\", @"\")
                  .Replace(@"\r", "\r")
                  .Replace(@"\n", "\n")
                  .Replace(@"\t", "\t")
                  .Replace(@"\""", "\"");
    }      

    public string Translate(string src)
    {
        string trans;
        // Empty input, an unloaded map or an unknown key all return src unchanged.
        if (string.IsNullOrEmpty(src) || _stringMap == null || !_stringMap.TryGetValue(src, out trans))
            return src;

        return trans;
    }
}
