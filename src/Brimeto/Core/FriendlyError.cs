/*
 * Maps a few known network error prefixes to shorter messages and passes any other text through
 * unchanged.
 */
using System;


namespace Brimeto.Core
{
    public static class FriendlyError
    {
        /// <summary>
        /// Matching is by prefix only, so any detail after a known prefix is dropped; sText must
        /// not be null, since StartsWith is called on it.
        /// </summary>
        public static string MakeFriendlyError( string sText )
        {
            if( sText.StartsWith("Error: NameResolutionFailure") )
            {
                return String.Format("DNS lookup failed.");
            }
            else if( sText.StartsWith("Exception from HRESULT: 0x80072EE7") )
            {
                // DNS lookup failed! 0x80072EE7 - 'DNS Lookup failure'
                return "DNS Lookup failure.";
            }
            else if(sText.StartsWith("Error: ConnectFailure(No connection could be made because the target machine actively refused it."))
            {
                return "No connection could be made because the target machine actively refused it.";
            }
            else
                return sText;
        }
    }
}
