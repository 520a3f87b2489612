// Stand-in for MD5Core, the portable MD5 class that ClassLibraryUniversal's digest authentication
// (Utility.DigestAuthHeader) calls and which is not in the repo.
// It hands the work on to .NET's MD5 and returns the hash as upper-case hex, as MD5Core does (its callers lower-case it).
using System;
using System.Security.Cryptography;
using System.Text;

namespace ClassLibraryUniversal
{
    public static class MD5Core
    {
        public static string GetHashString(string sInput)
        {
            return (Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(sInput))));
        }
    }
}
