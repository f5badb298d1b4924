using System.Collections.Generic;

/// <summary>
/// Array tests.
/// </summary>
public static class ArrayHelper
{
    public static bool IsNullOrEmpty<T>(this T[] rgArray)
    {
        return rgArray == null || rgArray.Length == 0;
    }

    /// <summary>
    /// Same length and equal elements in order; two nulls are equal.
    /// </summary>
    public static bool ContentsEqual<T>(T[] rgA, T[] rgB)
    {
        if (rgA == rgB)
        {
            return true;
        }
        if (rgA == null || rgB == null || rgA.Length != rgB.Length)
        {
            return false;
        }
        EqualityComparer<T> oComparer = EqualityComparer<T>.Default;
        for (int i = 0; i < rgA.Length; i++)
        {
            if (!oComparer.Equals(rgA[i], rgB[i]))
            {
                return false;
            }
        }
        return true;
    }
}
