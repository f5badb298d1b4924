using System;

namespace Assets.PRIROVEX.Scripts.BrimetoConnect
{
    /// <summary>
    /// Base64url (RFC 4648 §5), as JWT parts are written: '-' and '_' instead of '+' and '/', and
    /// no '=' padding.
    /// </summary>
    internal static class Base64UrlEncoder
    {
        /// <summary>
        /// Padding is optional. Text that is not base64url throws a FormatException.
        /// </summary>
        public static byte[] DecodeBytes(string str)
        {
            if (str == null)
            {
                throw new ArgumentNullException("str");
            }

            string base64 = str.Replace('-', '+').Replace('_', '/');
            switch (base64.Length % 4)
            {
                case 0:
                    break;
                case 2:
                    base64 += "==";
                    break;
                case 3:
                    base64 += "=";
                    break;
                default:
                    throw new FormatException("Not a base64url encoded string.");
            }

            return Convert.FromBase64String(base64);
        }
    }
}
