/*
 * Downloads a file over a TCP ClientLeaf connection in 4 MB blocks into a .tmp cache file beside
 * the destination, then renames it into place. Each loop pass asks for the block that starts at
 * the cache file's current length. A cache file left by an earlier failed call is therefore
 * resumed rather than restarted. HandleDownloadFileResult appends each block, reports progress as
 * a 0–1 fraction and decides when the file is complete, throwing on error replies. The connection
 * is closed on every exit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Network.Leaf;
using Alsaren.IUS.Common.Network.Tcp;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.IUS.Common.Utilities;
using Alsaren.vCloud.Protocol.Messages.Client.Storage;
using Alsaren.vCloud.Protocol.Messages.Common;

namespace Alsaren.vCloud.Common.Storage.Download
{
    public class VCloudStorageDownloader : IDownloader
    {
        private const int MinBlockSize = 1 * 1024 * 1024;
        /// <summary>
        /// Bytes requested per round trip: 4 × 1024 × 1024 = 4,194,304.
        /// </summary>
        private const int BlockSize = 4 * 1024 * 1024;

        private readonly List<IUploadStorageFileInfo> UploadStorageFileInfoList = new List<IUploadStorageFileInfo>();

        public void GetFile(FileTokenInfo fileTokenInfo, string filePath, Action<double> progress = null, CancellationTokenSource cancelTokenSource=null)
        {
            // A new connection is built for each call and closed in the finally block.
            var storageCreator = new TcpCreator(fileTokenInfo.Url);
            var storageLeaf = new ClientLeaf(new LeafIdContext(), LeafMode.Client, storageCreator);
            try
            {
                var fileToken = fileTokenInfo.TokenId;
                // Online is checked straight after construction, so an unreachable URL fails
                // before any file is touched.
                if (!storageLeaf.Online)
                {
                    throw new Exception("storageLeaf is offline for get file fileToken Id:" + fileToken + ",url:" + storageCreator.Url);
                }
                // The cache name depends only on the token id, so a later call for the same token
                // reopens the partial file and continues from its length.
                var cacheFilePath = GetCacheFilePath(fileToken, filePath);
                bool isDownloaded = false;
                // If another handle holds the cache file exclusively, a random id gives this call
                // its own empty cache file, so the two downloads never write into one file.
                if (FileIsUsing(cacheFilePath))
                {
                    var randomFileToken = IdHelper.Generate<string>();
                    cacheFilePath=GetCacheFilePath(randomFileToken, filePath);
                }
                Directory.CreateDirectory(Path.GetDirectoryName(cacheFilePath));

                //FileStream--Buffer
                using (var stream = !File.Exists(cacheFilePath) ? File.Create(cacheFilePath) : File.Open(cacheFilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
                {
                    while (!isDownloaded)
                    {
                        // Cancellation is checked only between blocks, so a Send already in
                        // progress finishes first. The partial cache file stays on disk for a
                        // later resume.
                        if (cancelTokenSource != null && cancelTokenSource.IsCancellationRequested)
                        {
                            throw new InvalidOperationException("Process canceled");
                        }
                        // Example: a cache file already holding 8,388,608 bytes makes this request
                        // start at byte 8,388,608 for the next 4,194,304 bytes.
                        var position = (int)stream.Length;
                        var request = new DownloadStorageFileRequest
                        {
                            FileToken = fileToken,
                            FilePosition = position,
                            BlockSize = BlockSize
                        };
                        var token = storageLeaf.ApplyToken();
                        var result = storageLeaf.Send(token, request, 10000);
                        var downloadFileResult = DownloadStorageFileResult.Convert(result);
                        // Returns true once the cache file has reached the reported size; an error
                        // reply throws out of the loop.
                        isDownloaded = HandleDownloadFileResult(downloadFileResult, progress, stream, result);
                    }
                }
                //if the file existed,delete it, cover it
                if (File.Exists(filePath))
                {
                    // File.Move throws when the destination exists, so any existing target is
                    // removed first and then overwritten by the move.
                    File.Delete(filePath);
                }
                // Runs after the using block has closed the cache stream.
                File.Move(cacheFilePath, filePath);
                if (progress != null)
                {
                    progress(1);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                storageLeaf.Close();
            }
        }

        /// <summary>
        /// Places the cache file in the target's directory, creating that directory if needed.
        /// Path.GetDirectoryName returns null for a root path, which is rejected here.
        /// </summary>
        private string GetCacheFilePath(string fileTokenId, string filePath)
        {
            var dirName = Path.GetDirectoryName(filePath);
            if (dirName == null)
            {
                throw new InvalidOperationException("filePath :" + filePath + " no found directory name");
            }
            if (!Directory.Exists(dirName))
            {
                Directory.CreateDirectory(dirName);
            }
            return Path.Combine(dirName, fileTokenId + ".tmp");
        }


        /// <summary>
        /// Appends one received block and reports whether the file is complete. A null
        /// downloadFileResult means the reply was not a download result, so it is read as an error
        /// message instead.
        /// </summary>
        private bool HandleDownloadFileResult(DownloadStorageFileResult downloadFileResult, Action<double> progress, Stream stream, Message result)
        {
            if (downloadFileResult != null)
            {
                // A reopened cache file stands at position 0; the block belongs at its end.
                stream.Seek(0, SeekOrigin.End);
                BufferSaver.Save(downloadFileResult.FileData, stream);
                // Uses >= rather than ==, so a cache file that grows past the reported size still
                // ends the loop.
                if (stream.Length >= downloadFileResult.FileSize)
                {
                    if (progress != null)
                    {
                        progress(1);
                    }
                    return true;
                }
                else
                {
                    if (progress != null)
                    {
                        // Example: after the first 4,194,304-byte block of a 10,000,000-byte file,
                        // progress receives 0.4194304.
                        progress(stream.Length * 1.0 / downloadFileResult.FileSize);
                    }
                    return false;
                }
            }
            // Throws the server's error description when the reply carries one, otherwise a
            // generic failure message.
            var resultMsg = ResultMessage.Convert(result);
            if (resultMsg != null)
            {
                var errorResult = ErrorResult.From(resultMsg);
                if (errorResult != null)
                {
                    throw new InvalidOperationException(errorResult.Description);
                }
            }
            throw new InvalidOperationException("Get file failed.");
        }

        /// <summary>
        /// Probes for use by another handle by opening with FileShare.None. Any failure, including
        /// access denial, counts as in use, and a missing file counts as free. A successful probe
        /// handle is closed before returning.
        /// </summary>
        private bool FileIsUsing(string fileFullName)
        {
            bool result;
            if (!File.Exists(fileFullName))
            {
                result = false;
            }
            else
            {
                FileStream fs = null;
                try
                {
                    fs = File.Open(fileFullName, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                    result = false;
                }
                catch (IOException)
                {
                    result = true;
                }
                catch (Exception)
                {
                    result = true;
                }
                finally
                {
                    if (fs != null)
                    {
                        fs.Close();
                    }
                }
            }
            return result;
        }
    }
}
