using System;

/// <summary>
/// Service addresses in the form the Connect calls append their paths to.
/// </summary>
public static class UriUtils
{
    /// <summary>
    /// Drops the scheme (the calls pass theirs separately) and ends the address with one '/':
    /// "https://host:5443" and "host:5443/" both give "host:5443/".
    /// </summary>
    public static string CanonicalizeUri(string sUri)
    {
        string sResult = sUri.Trim();
        int nSchemeEnd = sResult.IndexOf("://", StringComparison.Ordinal);
        if (nSchemeEnd >= 0)
        {
            sResult = sResult.Substring(nSchemeEnd + 3);
        }
        return sResult.TrimEnd('/') + "/";
    }
}
