// Stand-in for the maker's Alsaren.IUS.Common.Utilities library: content hashes and unique ids.
using System;
using System.IO;

namespace Alsaren.IUS.Common.Utilities
{
    public static class MD5
    {
        public static string GetHashString(Stream stream)
        {
            return Convert.ToHexStringLower(System.Security.Cryptography.MD5.HashData(stream));
        }

        public static string GetHashString(byte[] data)
        {
            return Convert.ToHexStringLower(System.Security.Cryptography.MD5.HashData(data));
        }
    }

    public static class IdHelper
    {
        /// <summary>
        /// A new unique id; only string ids are made.
        /// </summary>
        public static T Generate<T>()
        {
            return (T)(object)Guid.NewGuid().ToString("N");
        }
    }
}
