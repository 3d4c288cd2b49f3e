/*
 * Static entry point for storage access that forwards every upload and download to one
 * IStorageRealize registered through InitStorage. InitStorage must run first, or members that use
 * the implementation fail with a NullReferenceException. Calls that take file tokens first rewrite
 * them through TokenConvertHelper: only the token's last path segment is kept, prefixed with the
 * configured StorageUrl. Exam data ids pass through unchanged. The TcpCreator factories give a
 * connection target only for the default storage type, or for a fixed local server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Alsaren.IUS.Common.IO;
using Alsaren.IUS.Common.Network.Leaf;
using Alsaren.IUS.Common.Network.Tcp;
using Alsaren.vCloud.Common.Storage.Upload;


namespace Alsaren.vCloud.Common.Storage
{
    public class StorageHelper
    {
        public const string UFileStorage = "UFileStorage";
        public const string DefaultStorage = "DefaultStorage";

        /// <summary>
        /// Shared process-wide; a later InitStorage call replaces it for all callers.
        /// </summary>
        private static IStorageRealize _storageRealize;

        public static void InitStorage(IStorageRealize storageRealize)
        {
            _storageRealize = storageRealize;
        }

        /// <summary>
        /// Both properties read through to the registered implementation on every access, so they
        /// reflect whatever InitStorage last set.
        /// </summary>
        public static string StorageTypeName
        {
            get { return _storageRealize.StorageTypeName; }
        }

        public static string StorageUrl
        {
            get { return _storageRealize.StorageUrl; }
        }

        /// <summary>
        /// Returns null when StorageUrl is empty or the storage type name is not DefaultStorage, so
        /// callers must check before connecting.
        /// </summary>
        public static TcpCreator GetTcpCreater()
        {
            string url = StorageUrl;
            TcpCreator tcp = null;
            if (!string.IsNullOrEmpty(url))
            {
                if (StorageTypeName == DefaultStorage)
                {
                    tcp = new TcpCreator(url);
                }
            }

            return tcp;
        }

        public static TcpCreator GetServerTcpCreater()
        {
            // Ignores the registered storage entirely and always targets the same loopback
            // endpoint.
            return new TcpCreator("127.0.0.1:9097");
        }

        /// <summary>
        /// The only upload overload without accountId; the implementation receives the remaining
        /// arguments unchanged.
        /// </summary>
        public static string UploadFile(ITcpCreator creator, byte[] fileData, Action<double> progress = null, CancellationTokenSource cancelTokenSource = null)
        {
            return _storageRealize.UploadFile(creator, fileData, progress, cancelTokenSource);
        }

        public static async Task<string> UploadFileAsync(ITcpCreator creator, byte[] fileData, string accountId, Action<double> progress = null, CancellationTokenSource cancelTokenSource = null)
        {
            return await _storageRealize.UploadFileAsync(creator, fileData,accountId, progress, cancelTokenSource);
        }

        public static string UploadFile(ITcpCreator creator, byte[] fileData,string accountId, Action<double> progress = null, CancellationTokenSource cancelTokenSource = null)
        {
            return _storageRealize.UploadFile(creator, fileData, accountId, progress, cancelTokenSource);
        }

        public static string UploadFile(ITcpCreator creator, string filePath, string accountId, Action<double> progress = null, CancellationTokenSource cancelTokenSource = null)
        {
            return _storageRealize.UploadFile(creator, filePath, accountId, progress, cancelTokenSource);
        }

        /// <summary>
        /// Exam data ids are passed as given, unlike file tokens; timeout defaults to 0 and is
        /// forwarded unchanged.
        /// </summary>
        public static IBuffer GetFileByExamdataId(ITcpCreator creator, string examDataId, Action<double> progress = null,
            CancellationTokenSource cancelTokenSource = null, int timeout =0)
        {
            return _storageRealize.GetFileByExamdataId(creator, examDataId, progress, cancelTokenSource, timeout );
        }

        public static IBuffer GetFileFirstImageByExamDataId(ITcpCreator creator, string examDataId, Action<double> progress = null,
            CancellationTokenSource cancelTokenSource = null, int timeout=0)
        {
            return _storageRealize.GetFileFirstImageByExamDataId(creator, examDataId, progress, cancelTokenSource, timeout);
        }

        public static async Task<IBuffer> GetFileFirstImageByExamDataIdAsync(ITcpCreator creator, string examDataId, Action<double> progress = null,
          CancellationTokenSource cancelTokenSource = null, int timeout=0)
        {
            return await _storageRealize.GetFileFirstImageByExamDataIdAsync(creator, examDataId, progress, cancelTokenSource, timeout);
        }

        public static IBuffer GetFile(ITcpCreator creator, string fileToken, Action<double> progress = null,
           CancellationTokenSource cancelTokenSource = null, int timeout = 0)
        {
            // The token is rewritten first, so its host part is discarded and StorageUrl is used
            // instead.
            return _storageRealize.GetFile(creator, CheckTokenValue(fileToken), progress, cancelTokenSource, timeout);
        }

        /// <summary>
        /// from and to are forwarded without any checks here.
        /// </summary>
        public static IBuffer GetFile(ITcpCreator creator, string fileToken, long from, long to, Action<double> progress = null,
            CancellationTokenSource cancelTokenSource = null,int timeout=0)
        {
            return _storageRealize.GetFile(creator, CheckTokenValue(fileToken), from, to, progress, cancelTokenSource, timeout);
        }

        public static async Task<IBuffer> GetFileAsync(ITcpCreator creator, string fileToken, long from, long to, Action<double> progress = null,
            CancellationTokenSource cancelTokenSource = null,int timeout=0)
        {
            return await _storageRealize.GetFileAsync(creator, CheckTokenValue(fileToken), from, to, progress, cancelTokenSource,timeout);
        }

        public static async Task<IBuffer> GetFileAsync(ITcpCreator creator, string fileToken, Action<double> progress = null,
            CancellationTokenSource cancelTokenSource = null, int timeout = 0)
        {
            return await _storageRealize.GetFileAsync(creator, CheckTokenValue(fileToken), progress, cancelTokenSource, timeout);
        }

        public static async Task<IBuffer> GetFileByExamDataIdAsync(ITcpCreator creator, string examDataId, Action<double> progress = null,
            CancellationTokenSource cancelTokenSource = null, int timeout = 0)
        {
            return await _storageRealize.GetFileByExamDataIdAsync(creator, examDataId, progress, cancelTokenSource,timeout);
        }

        /// <summary>
        /// Writes to filePath instead of returning a buffer; this overload takes no timeout.
        /// </summary>
        public static void GetFile(ITcpCreator creator, string fileToken, string filePath, Action<double> progress = null,
            CancellationTokenSource cancelTokenSource = null)
        {
            _storageRealize.GetFile(creator, CheckTokenValue(fileToken), filePath, progress, cancelTokenSource);
        }

        public static void GetFileFromSrcStorageFile(ITcpCreator creator, string fileToken, string filePath, Action<double> progress = null,
            CancellationTokenSource cancelTokenSource = null)
        {
            // Same token rewrite as GetFile, but routed to the implementation's source-storage
            // read.
            _storageRealize.GetFileFromSrcStorage(creator, CheckTokenValue(fileToken), filePath,progress,cancelTokenSource);
        }

        public static async Task GetFileAsync(ITcpCreator creator, string fileToken, string filePath, Action<double> progress = null,
            CancellationTokenSource cancelTokenSource = null)
        {
            await _storageRealize.GetFileAsync(creator, CheckTokenValue(fileToken), filePath, progress, cancelTokenSource);
        }

        public static IEnumerable<byte[]> GetFiles(ITcpCreator creator, List<string> fileTokens, Action<double> progress = null,
            CancellationTokenSource cancelTokenSource = null,ClientLeaf dedicatedClientLeaf = null)
        {
            // Every token in the list is rewritten before the call; dedicatedClientLeaf may be
            // null and is forwarded as is.
            return _storageRealize.GetFiles(creator, CheckTokenListValue(fileTokens),progress, cancelTokenSource, dedicatedClientLeaf);
        }

        private static string CheckTokenValue(string fileToken)
        {
            return TokenConvertHelper.GetTokenFullName(fileToken);
        }

        private static List<string> CheckTokenListValue(List<string> fileTokenList)
        {
            // ToList makes the rewrite eager; a null list makes Select throw
            // ArgumentNullException.
            return fileTokenList.Select((token) =>
            {
                return CheckTokenValue(token);
            }).ToList();
        }
    }

    /// <summary>
    /// String extension helpers that split tokens of the form &lt;host&gt;/&lt;id&gt; on slashes,
    /// ignoring empty segments.
    /// </summary>
    public static class TokenConvertHelper
    {
        /// <summary>
        /// Example: "host:80/abc" gives "host:80"; null, whitespace, no slash, or a single
        /// non-empty segment such as "/abc" all give an empty string.
        /// </summary>
        public static string GetFileTokenHostAddress(this string token)
        {
            if (!string.IsNullOrWhiteSpace(token))
            {
                if (token.IndexOf("/") > -1)
                {
                    var tokens = token.Split(new char[] { '/' }, System.StringSplitOptions.RemoveEmptyEntries);
                    if (tokens.Length > 1)
                    {
                        return tokens[0];
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Example: "a/b/c" gives "c" and "abc" gives "abc"; "/abc" stays "/abc" because it has
        /// only one non-empty segment, and null or whitespace is returned unchanged.
        /// </summary>
        public static string GetFileTokenValue(this string token)
        {
            if (!string.IsNullOrWhiteSpace(token))
            {
                if (token.IndexOf("/") > -1)
                {
                    var tokens = token.Split(new char[] { '/' }, System.StringSplitOptions.RemoveEmptyEntries);
                    var length = tokens.Length;
                    if (length > 1)
                    {
                        return tokens[length-1];
                    }
                }
            }

            return token;
        }

        /// <summary>
        /// Example: with StorageUrl "s", both "old/x" and "x" become "s/x"; a null token yields
        /// "s/" because string concatenation treats null as empty.
        /// </summary>
        public static string GetTokenFullName(this string token)
        {
            return StorageHelper.StorageUrl + "/" + GetFileTokenValue(token);
        }
    }
}
