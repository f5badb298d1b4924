using System;
using System.IO;

using Brimeto.Core;
using Newtonsoft.Json.Linq;

namespace Assets.PRIROVEX.Scripts.BrimetoConnect
{
    /// <summary>
    /// Signs a user in at the identity service (AppSettings.IdentityServiceUrl) with the OAuth2
    /// password grant, for the identity token (a JWT) that Connect takes.
    /// </summary>
    public static class BrimetoIdentityHelper
    {
        private const int TIMEOUT = 30000;

        /// <summary>
        /// The id_token of the reply, or null when the reply holds none. A refused sign-in throws
        /// the WebException (ProtocolError) the request failed with.
        /// </summary>
        public static string GetTIDToken(string sUser, string sPassword)
        {
            string sBody = "grant_type=password&scope=openid" +
                           "&username=" + Uri.EscapeDataString(sUser ?? string.Empty) +
                           "&password=" + Uri.EscapeDataString(sPassword ?? string.Empty);
            Stream oResponse;
            Result oResult = HTTPUtils._PerformHttpPost("https", UriUtils.CanonicalizeUri(AppSettings.Instance().IdentityServiceUrl),
                                                        "oauth2/token", null, null, sBody,
                                                        "application/x-www-form-urlencoded", TIMEOUT, out oResponse);
            if (oResult.Failed())
            {
                if (oResult.m_oException != null)
                {
                    throw oResult.m_oException;
                }
                throw new Exception(oResult.m_sError);
            }
            using (StreamReader oReader = new StreamReader(oResponse))
            {
                JObject oReply = JObject.Parse(oReader.ReadToEnd());
                return oReply.Value<string>("id_token");
            }
        }
    }
}
