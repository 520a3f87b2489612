using System;

namespace ClassLibraryUniversal
{
    internal static class CUtility
    {
        /// <summary>
        /// Removes the scheme ("http://", "rtsp://"...) from a URL and checks that the rest can stand as the authority and path of a URL.
        /// </summary>
        public static string PrepareURLRemoveSchemeAndValidate(string sURL)
        {
            string sReturn = sURL.Trim();
            int iSchemeEnd = sReturn.IndexOf("://");
            if (iSchemeEnd >= 0)
            {
                sReturn = sReturn.Substring(iSchemeEnd + 3);
            }

            Uri uri;
            if (!Uri.TryCreate("http://" + sReturn, UriKind.Absolute, out uri))
            {
                throw new FormatException("URL format is incorrect: " + sURL);
            }
            return sReturn;
        }
    }
}
