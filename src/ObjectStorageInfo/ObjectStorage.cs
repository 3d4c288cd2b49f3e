/*
 * Moves files between local disk and an HTTP object store through HttpClientHelper. DownloadFile
 * sends a HEAD request for the remote length and keeps a matching target written within the last
 * hour. Otherwise it fills filePath plus ".tmp" in 2 MB ranged GETs via Downloading and
 * DoHttpRequest, then renames it to filePath once its length equals the remote size. A temp file
 * younger than an hour is reopened, so the download resumes from its length. UploadFile skips the
 * PUT when a HEAD reports a remote object of the same length, and otherwise streams the bytes
 * through UploadContent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using Alsaren.IUS.Common.Log;

namespace Alsaren.vCloud.Common.Storage.ObjectStorageInfo
{
    public class ObjectStorage : IObjectStorage
    {
        #region Private Fields

        /// <summary>
        /// Bytes per ranged GET: 2 × 1024 × 1024 = 2,097,152.
        /// </summary>
        private const int chunkSize = 2 * 1024 * 1024;

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns false for blank arguments, for a zero remote length, or when the temp file does
        /// not reach the remote size. Progress is reported in percent, from 0 to 100.
        /// </summary>
        public bool DownloadFile(string filePath, string requestUrl, Action<double> progressCallback = null)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                Logger.WriteLineError("filePath can't be empty");
                return false;
            }
            if (string.IsNullOrWhiteSpace(requestUrl))
            {
                Logger.WriteLineError("requestUrl can't be empty");
                return false;
            }

            using (var request = new HttpRequestMessage())
            {
                request.RequestUri = new Uri(requestUrl);
                request.Method = HttpMethod.Head;

                // The HEAD reply supplies the remote size that both the cached-file check and the
                // completion test compare against.
                var length = HttpClientHelper.ExecuteRequest(request, HttpClientHelper.GetLengthResult, false);

                //Create New Directory
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                // CreateNew throws if the file exists. It is kept only when no temp file is
                // present, because a stale one is deleted below and a fresh one switches the mode.
                var fileMode = FileMode.CreateNew;

                //Check File
                if (File.Exists(filePath))
                {
                    var file = new FileInfo(filePath);
                    // Example: a 5,000,000-byte target written 30 minutes ago, with a HEAD length
                    // of 5,000,000, is reused with no GET. A different length or an age over one
                    // hour deletes it.
                    if (file.Length == length && (DateTime.UtcNow - file.LastWriteTimeUtc).TotalHours <= 1)
                    {
                        progressCallback?.Invoke(100);
                        return true;
                    }
                    else
                    {
                        File.Delete(filePath);
                    }
                }

                var tempPath = filePath + ".tmp";

                //Checking temp file for resume
                if (File.Exists(tempPath))
                {
                    var file = new FileInfo(tempPath);
                    if ((DateTime.UtcNow - file.LastWriteTimeUtc).TotalHours <= 1)
                    {
                        // Opening keeps the temp file's bytes, and Downloading continues from its
                        // length.
                        fileMode = FileMode.OpenOrCreate;
                    }
                    else
                    {
                        File.Delete(tempPath);
                    }
                }

                using (var fileStream = new FileStream(tempPath, fileMode, FileAccess.ReadWrite, FileShare.ReadWrite))
                {
                    // Checked after the temp file is opened, so a zero length still leaves that
                    // file on disk.
                    if (length == 0)
                    {
                        return false;
                    }

                    // from and to set to -1 select the sequential chunk loop in Downloading.
                    return Downloading(requestUrl, filePath, fileStream, length, -1, -1, true, progressCallback);
                }
            }
        }

        public bool UploadFile(
        byte[] fileData,
        MediaTypeHeaderValue mediaTypeHeaderValue,
        string requestUrl,
        Dictionary<string, string> heads,
        ProductInfoHeaderValue productInfoHeader,
        Action<double> progressCallback = null)
        {
            // Empty data throws instead of returning false.
            if (fileData == null || fileData.Length == 0)
            {
                throw new Exception("FileData is empty");
            }

            var length = 0L;
            using (var getHeadRequest = new HttpRequestMessage())
            {
                try
                {
                    getHeadRequest.RequestUri = new Uri(requestUrl);
                    getHeadRequest.Method = HttpMethod.Head;

                    length = HttpClientHelper.ExecuteRequest(getHeadRequest, HttpClientHelper.GetLengthResult, false);

                    // An equal length is taken as already uploaded; the content itself is not
                    // compared.
                    if (fileData.Length == length)
                    {
                        return true;
                    }
                }
                catch (Exception e)
                {
                    // A failed HEAD is only logged, and the PUT still runs.
                    Logger.WriteLineError($"Get file head error {e}");
                }
            }

            using (var request = new HttpRequestMessage())
            {
                using (var uploadContent = new UploadContent(fileData, mediaTypeHeaderValue))
                {
                    // Relays UploadContent's integer percentages to the caller's callback.
                    uploadContent.ProgressChanged += (sender, progress) => progressCallback?.Invoke(progress);

                    request.RequestUri = new Uri(requestUrl);
                    request.Method = HttpMethod.Put;
                    request.Content = uploadContent;

                    if (productInfoHeader != null)
                    {
                        request.Headers.UserAgent.Add(productInfoHeader);
                    }

                    // heads must be non-null, since foreach over null throws.
                    // TryAddWithoutValidation skips format checks and returns false, without
                    // throwing, for headers that belong on content.
                    foreach (var head in heads)
                    {
                        request.Headers.TryAddWithoutValidation(head.Key, head.Value);
                    }

                    return HttpClientHelper.ExecuteRequest(request, HttpClientHelper.GetBooleanResult, false);
                }
            }
        }

        #endregion

        #region Protected & Private Methods

        /// <summary>
        /// When from and to are both -1, runs the sequential loop; any other pair sends a single
        /// range request with up to two attempts. Success depends only on the final stream length
        /// equalling fileSize, after which filePath plus ".tmp" is renamed to filePath. The stream
        /// is closed before this returns.
        /// </summary>
        private bool Downloading(string requestUrl, string filePath, Stream fileStream, long fileSize, long from = -1, long to = -1, bool isKeepAlive = false, Action<double> progressCallback = null)
        {
            bool result = false;
            if (fileStream == null)
            {
                Logger.WriteLineError("fileStream can't be null");
                return false;
            }
            if (string.IsNullOrWhiteSpace(filePath) && !(fileStream is MemoryStream))
            {
                Logger.WriteLineError("filePath can't be empty");
                return false;
            }
            if (string.IsNullOrWhiteSpace(requestUrl))
            {
                Logger.WriteLineError("requestUrl can't be empty");
                return false;
            }

            try
            {
                if (from == -1 && to == -1)
                {
                    // Moves from the current position, which is 0 for a just-opened file, to the
                    // end, so new bytes append after any resumed data.
                    fileStream.Seek(fileStream.Length, SeekOrigin.Current);
                    var fileIndex = (int)fileStream.Length;

                    while (true)
                    {
                        if (fileStream.Length >= fileSize)
                        {
                            break;
                        }

                        // Each range runs from the current length to the next chunk boundary,
                        // capped at fileSize.
                        var rangeTo = GetNewLength(fileStream.Length, chunkSize, fileSize);

                        // A failed request ends the loop without retrying. The completion check
                        // below then yields false, and the partial temp file stays for a later
                        // resume.
                        if (!DoHttpRequest(requestUrl, fileStream, fileStream.Length, rangeTo, fileIndex, fileSize, isKeepAlive, progressCallback))
                        {
                            break;
                        }

                        // fileIndex only drives progress. It follows the length actually written.
                        fileIndex = (int)fileStream.Length;
                    }
                }
                else
                {
                    // retryTimes < 2 allows at most two attempts. Passing fileSize as the progress
                    // index makes a success report 100.
                    int retryTimes = 0;

                    do
                    {
                        if (DoHttpRequest(requestUrl, fileStream, from, to, fileSize, fileSize, isKeepAlive, progressCallback))
                        {
                            break;
                        }

                        retryTimes++;

                    } while (retryTimes < 2);
                }


                //Normal Download Complate!
                if (fileStream.Length == fileSize)
                {
                    result = true;
                    progressCallback?.Invoke(100);

                    if (!string.IsNullOrWhiteSpace(filePath))
                    {
                        fileStream.Close();
                        // The rename assumes the temp path is filePath plus ".tmp", the name
                        // DownloadFile opened. DownloadFile has already deleted any existing
                        // target.
                        File.Move(filePath + ".tmp", filePath);
                    }
                }
            }
            catch (Exception exc)
            {
                // IsFinalAgreement decides whether an exception is logged and swallowed, leaving
                // result false, or rethrown to the caller.
                if (!HttpClientHelper.IsFinalAgreement)
                {
                    Logger.WriteLineError($"Downloding ufile error {exc}");
                }
                else
                {
                    throw exc;
                }
            }
            finally
            {
                fileStream.Close();
            }

            return result;
        }

        /// <summary>
        /// Sends one ranged GET and writes what a single read returns. It returns false on a null
        /// stream, a blank URL, a null response or any exception, which is logged as a warning.
        /// </summary>
        private bool DoHttpRequest(string requestUrl, Stream fileStream, long rangeFrom, long rangeTo, long fileIndex, long fileSize, bool isKeepAlive, Action<double> progressCallback)
        {
            if (fileStream == null)
            {
                Logger.WriteLineError("fileStream can't be null");
                return false;
            }

            if (string.IsNullOrWhiteSpace(requestUrl))
            {
                Logger.WriteLineError("requestUrl can't be empty");
                return false;
            }

            try
            {
                using (var request = new HttpRequestMessage())
                {
                    request.RequestUri = new Uri(requestUrl);
                    request.Method = HttpMethod.Get;
                    // Keeps the range end within the known file size.
                    if (rangeTo > fileSize)
                    {
                        rangeTo = fileSize;
                    }

                    request.Headers.Range = new RangeHeaderValue(rangeFrom, rangeTo);

                    using (var responseStream = HttpClientHelper.ExecuteRequest(request, HttpClientHelper.GetStreamResult, isKeepAlive))
                    {
                        //Error arise while getting response
                        if (responseStream == null)
                        {
                            return false;
                        }

                        //Reads Buffer and Writes on Stream
                        //Setting Buffer Size
                        var bufferLength = rangeTo - rangeFrom;
                        // The buffer is sized to the requested span, but one Read may return fewer
                        // bytes. Only actualLength bytes are written, and the caller's next range
                        // starts at the true stream length.
                        var buffer = new byte[bufferLength];
                        var actualLength = responseStream.Read(buffer, 0, (int)bufferLength);
                        fileStream.Write(buffer, 0, actualLength);

                        // fileIndex is the length before this chunk. Example: 2,097,152 of
                        // 4,194,304 reports 50.
                        progressCallback?.Invoke((int)(100 * fileIndex / fileSize));

                        //Reading and writing is successfull
                        return true;
                    }
                }
            }
            catch (Exception exc)
            {
                Logger.WriteLineWarn($"Download fail {exc}");
                return false;
            }
        }

        /// <summary>
        /// Example: a length of 3,145,728 plus 2,097,152 gives 5,242,880, which exceeds a
        /// 4,194,304-byte file, so 4,194,304 is returned.
        /// </summary>
        private long GetNewLength(long streamLength, long chunkSize, long fileSize)
        {
            var newLength = streamLength + chunkSize;
            return newLength <= fileSize ? newLength : fileSize;
        }

        #endregion
    }
}
