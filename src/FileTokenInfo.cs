/*
 * Parses a file token of the form "<storage type>!U$<payload>" into a storage type, a URL and a
 * token id. For UCloudStorage the payload becomes the URL, and the id is cut from the URL's last
 * underscore-separated part. For other types the payload must split into exactly two
 * slash-separated parts. Malformed tokens only log a warning and leave the properties unset.
 */
using System;
using Alsaren.IUS.Common.Log;
using Alsaren.vCloud.Protocol.Infrastructures;

namespace Alsaren.vCloud.Common.Storage
{
    public class FileTokenInfo
    {
        /// <summary>
        /// The separator is matched as one whole string, not as three separate characters;
        /// UploadHelper uses its first entry to build tokens.
        /// </summary>
        public static string[] TokenSplitor = new string[] { "!U$" };

        public StorageType StorageType { get; }

        public string TokenId { get; }

        public string Url { get; }

        public FileTokenInfo(string fileTokenString)
        {
            string[] strs = fileTokenString.Split(TokenSplitor, StringSplitOptions.None);
            if (strs.Length == 2)
            {
                // Enum.TryParse also accepts the numeric text that UploadHelper writes; on failure
                // StorageType keeps its default.
                if (Enum.TryParse(strs[0], out StorageType type))
                {
                    StorageType = type;
                }

                if (StorageType == StorageType.UCloudStorage)
                {
                    Url = strs[1];
                    var id = string.Empty;
                    var u = Url.Split('_');
                    var index = u.Length - 1;
                    if (index > 0)
                    {
                        // Example: "x_y_abc.dat" gives id "abc.dat", then TokenId "abc"; a URL
                        // without an underscore, or an id without a dot, leaves TokenId null.
                        id = u[u.Length - 1];
                    }

                    var tokens = id.Split('.');
                    if (tokens.Length > 1)
                    {
                        TokenId = tokens[0];
                    }
                }
                else
                {
                    string[] v = strs[1].Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                    if (v.Length == 2)
                    {
                        Url = v[0];
                        TokenId = v[1];
                    }
                    else
                    {
                        Logger.WriteLineWarn("Invalid file token string " + fileTokenString);
                    }
                }
            }
            else
            {
                Logger.WriteLineWarn("Invalid file token string " + fileTokenString);
            }
        }
    }

}
