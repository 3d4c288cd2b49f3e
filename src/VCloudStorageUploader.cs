/*
 * Uploads a file to the internal storage service in chunks, over a ClientLeaf connection opened
 * for that single upload and closed afterwards. It first takes an MD5 of the whole stream. Each
 * round then reads one chunk from the position the server last reported and sends it with the
 * upload's id, cache file name and hash. The server's reply supplies the next position and, once
 * the file is complete, the file token that is returned. Progress is reported as a fraction from
 * 0.01 to 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Alsaren.IUS.Common.IO;
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Network.Leaf;
using Alsaren.IUS.Common.Network.Tcp;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.IUS.Common.Utilities;
using Alsaren.vCloud.Common.Storage.Upload;
using Alsaren.vCloud.Protocol.Messages.Client.Storage;

namespace Alsaren.vCloud.Common.Storage
{
    public class VCloudStorageUploader : IUploader
    {
        /// <summary>
        /// This list is never read.
        /// </summary>
        readonly List<IUploadStorageFileInfo> UploadStorageFileInfoList = new List<IUploadStorageFileInfo>();
        /// <summary>
        /// Chunks are normally BlockSize (4 MiB); MinBlockSize (1 MiB) caps the chunk size near the
        /// end of the file, as traced in CreateUploadRequest.
        /// </summary>
        private const int MinBlockSize = 1048576;
        private const int BlockSize = 4194304;

        public string UploadFile(StorageInfo storageInfo,
            string filePath, string accountId, Action<double> progress = null, CancellationTokenSource cancelTokenSource = null, bool isReturnCDNUrl = true, Func<string, string> GetAuthentication = null)
        {
            var tcp = new TcpCreator(storageInfo.Url);
            var storageLeaf = new ClientLeaf(new LeafIdContext(), LeafMode.Client, tcp);
            try
            {
                // The offline message embeds StorageInfo.ToString, including the full config text.
                if (!storageLeaf.Online)
                {
                    throw new Exception(string.Format("storageLeaf is offline for upload file,url:{0}", storageInfo));
                }
                using (var fileStream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    Logger.WriteLineInfo("UploadStoreFile:filePath" + filePath + " begin");
                    return UploadFileFromStream(fileStream,  accountId,progress, storageLeaf, cancelTokenSource);
                }
            }
            finally
            {
                // Runs on success, exception and cancellation alike, so the connection is closed
                // on every path.
                storageLeaf.Close();
            }
        }

        private string UploadFileFromStream(Stream stream, string accountId, Action<double> progress, ClientLeaf storageLeaf, CancellationTokenSource cancelTokenSource = null)
        {
            if (progress != null)
            {
                // Reported before hashing, which reads the whole stream first.
                progress(0.01);
            }
            
            // Streams longer than int.MaxValue throw an OverflowException here.
            int fileSize = checked((int)stream.Length);
            // Hashing reads the stream to its end; CreateUploadRequest resets Position before each
            // chunk, so chunk contents are unaffected.
            var fileMd5 = MD5.GetHashString(stream);
            var uploadInfo = new UploadStorageFileInfo
            {
                CacheFileName = string.Empty,
                FilePosition = 0,
                FileSize = fileSize,
                Id = string.Empty,
                MD5 = fileMd5
            };

            // The server decides progress: the loop ends only when it returns a FileToken or the
            // position reaches fileSize. An empty file skips the loop and returns null.
            while (fileSize > uploadInfo.FilePosition)
            {
                // Cancellation is checked only between chunks, and it returns null rather than
                // throwing.
                if(cancelTokenSource != null && cancelTokenSource.IsCancellationRequested)
                {
                    return null;
                }

                var token = storageLeaf.ApplyToken();
                var request = CreateUploadRequest(stream, accountId, uploadInfo, fileSize);
                // Each chunk gets a fresh token from the leaf; a null converted reply aborts the
                // upload with InvalidOperationException and no retry.
                var uploadFileResult = UploadStoreFileResult.Convert(storageLeaf.Send(token, request, 10000));
                if (uploadFileResult != null)
                {
                    var messageInfo = uploadFileResult.ClientUploadStorageFileInfoMessage;
                    uploadInfo.Id = messageInfo.Id;
                    uploadInfo.CacheFileName = messageInfo.CacheFileName;
                    // The next chunk starts at whatever position the server returns, not at the
                    // previous position plus the chunk length.
                    uploadInfo.FilePosition = messageInfo.FilePosition;
                    if (!string.IsNullOrWhiteSpace(messageInfo.FileToken))
                    {
                        uploadInfo.FileToken = messageInfo.FileToken;
                        if (progress != null)
                        {
                            progress(1);
                        }

                        return uploadInfo.FileToken;
                    }
                    else
                    {
                        if (progress != null)
                        {
                            // Example: after 4194304 of 5242880 bytes this reports 0.8.
                            progress(((double)uploadInfo.FilePosition) / fileSize);
                        }
                    }
                }
                else
                {
                    throw new InvalidOperationException("Store file error");
                }
            }

            // Yields null here, because FileToken is set only just before the return inside the
            // loop.
            return uploadInfo.FileToken;
        }

        private UploadStoreFileRequest CreateUploadRequest(Stream stream, string accountId, IUploadStorageFileInfo currentUploadFileInfo, int fileSize)
        {
            Logger.WriteLineInfo("UploadStoreFile CreateUploadRequest begin");
            // Inclusive end index. Example for a 6291456-byte file at position 4194304: end would
            // pass lastIndex 6291455, and the 2097151 remaining exceeds MinBlockSize, so end is
            // position + 1048576 and the chunk is 1048577 bytes. At position 5242881 the remaining
            // 1048574 does not exceed it, so end = lastIndex and the chunk is 1048575 bytes.
            var end = currentUploadFileInfo.FilePosition + BlockSize - 1;
            var lastIndex = fileSize - 1;
            if (end > lastIndex)
            {
                if (lastIndex - currentUploadFileInfo.FilePosition > MinBlockSize)
                {
                    end = currentUploadFileInfo.FilePosition + MinBlockSize;
                }
                else
                {
                    end = lastIndex;
                }
            }

            int blockSize = end - currentUploadFileInfo.FilePosition + 1;
            // Positions explicitly because hashing and earlier chunks moved the stream.
            stream.Position = currentUploadFileInfo.FilePosition;
            var buffer = new byte[blockSize];
            stream.Read(buffer, 0, blockSize);
            var fileData = new ByteBuffer(buffer);

            Logger.WriteLineInfo($"UploadStoreFile blockSize: {blockSize} filePosition:{currentUploadFileInfo.FilePosition}");
            // A null accountId is sent as an empty string.
            var uploadStoreFileInfoMessage = new ClientUploadStorageFileInfoMessage
            {
                FileData = fileData,
                   
                Id = currentUploadFileInfo.Id,
                FileMd5 = currentUploadFileInfo.MD5,
                AccountId = accountId ?? string.Empty,
                FileSize = currentUploadFileInfo.FileSize,
                FilePosition = currentUploadFileInfo.FilePosition,
                FileToken = currentUploadFileInfo.FileToken,
                CacheFileName = currentUploadFileInfo.CacheFileName
            };

            return new UploadStoreFileRequest
            {
                ClientUploadStorageFileInfoMessage = uploadStoreFileInfoMessage
            };
        }
    }
}
