using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Alsaren.IUS.Common;
using Alsaren.IUS.Common.IO;
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Network.Leaf;
using Alsaren.IUS.Common.Network.Tcp;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.IUS.Common.Utilities;
using Alsaren.vCloud.Protocol.Messages.Client.Storage;
using Alsaren.vCloud.Protocol.Messages.Common;

namespace Alsaren.vCloud.Common.Storage
{
    public class DefaultStorageRealize : IStorageRealize
    {
        /// <summary>
        /// Smallest piece CreateUploadRequest cuts once a full BlockSize block would pass the end
        /// of the data: while more than this many bytes remain past the position, the block ends
        /// MinBlockSize bytes after it, which is MinBlockSize + 1 bytes in all.
        /// </summary>
        private const int MinBlockSize = 1048576;
        /// <summary>
        /// Size of a full block in bytes (4 MiB). It is the block size in every download request,
        /// the split unit of the first UploadFile overload, and the largest upload piece in
        /// CreateUploadRequest.
        /// </summary>
        private const int BlockSize = 4194304;
        /// <summary>
        /// Folder for the ".tmp" files of the GetFile and GetFileAsync overloads that return a
        /// buffer. When it is empty or null, those overloads throw for any file that does not
        /// arrive in one reply.
        /// </summary>
        private string _downloadFileCacheFolder = string.Empty;
        private string _storageServiceUrl = string.Empty;
        /// <summary>
        /// Upload records reused across calls to UploadFileFromStreamAsync on this instance,
        /// matched by MD5, so a repeat upload of the same bytes sends the stored Id, cache name and
        /// position. This class only ever adds to it.
        /// </summary>
        private readonly List<IUploadStorageFileInfo> UploadStorageFileInfoList = new List<IUploadStorageFileInfo>();
        public string StorageTypeName { get; } = StorageHelper.DefaultStorage;

        public DefaultStorageRealize(string downloadFileCacheFolder, string storageServiceUrl)
        {
            _downloadFileCacheFolder = downloadFileCacheFolder;
            _storageServiceUrl = storageServiceUrl;
        }

        public string StorageUrl => _storageServiceUrl;
        /// <summary>
        /// Uploads fileData in StoreFileRequest blocks and returns the token from the reply to the
        /// last block. It returns null when cancellation is seen before a block is sent, and throws
        /// when a block reply does not convert to StoreFileSuccess.
        /// </summary>
        public string UploadFile(ITcpCreator creator, byte[] fileData, Action<double> progress = null,
            CancellationTokenSource cancelTokenSource = null)
        {
            if (creator == null)
            {
                throw new Exception("ITcpCreator is null");
            }

            // A new leaf for this call; the finally below closes it whether the upload returns a
            // token, returns null on cancellation or throws.
            var storageLeaf = new ClientLeaf(new LeafIdContext(), LeafMode.Normal, creator);

            try
            {
                using var stream = new MemoryStream(fileData);
                // Data up to one full block goes as a single request without Index or Count. If
                // its reply does not convert, control falls out of the try, the leaf is closed,
                // and the final throw reports "Store file failed."
                if (stream.Length <= BlockSize)
                {
                    var fileSize = (int) stream.Length;
                    var buffer = new byte[fileSize];
                    stream.Read(buffer, 0, fileSize);
                    var byteBuffer = new ByteBuffer(buffer);
                    var msg = new StoreFileRequest()
                    {
                        FileData = byteBuffer
                    };

                    var token = storageLeaf.ApplyToken();
                    var replyMessage = storageLeaf.Send(token, msg, 10000);
                    var result = StoreFileSuccess.Convert(replyMessage);
                    if (result != null)
                    {
                        progress?.Invoke(1);
                        return result.FileToken;
                    }
                }
                else
                {
                    var fileSize = (int) stream.Length;
                    // blockCount counts the full blocks, and count rounds up when there is a
                    // partial tail. For 10485760 bytes, blockCount is 2 and count is 3: indexes 0
                    // and 1 go in this loop with progress 1/3 and 2/3, and the 2097152-byte tail
                    // goes below as index 2. For exactly 8388608 bytes both are 2, and the loop
                    // returns on index 1.
                    var blockCount = fileSize / BlockSize;
                    var count = fileSize % BlockSize != 0 ? blockCount + 1 : blockCount;
                    for (var i = 0; i < blockCount; i++)
                    {
                        // Cancellation is only checked between blocks. Blocks already sent stay
                        // sent, and the method returns null instead of a token.
                        if (cancelTokenSource is {IsCancellationRequested: true})
                        {
                            return null;
                        }

                        var buffer = new byte[BlockSize];
                        stream.Read(buffer, 0, BlockSize);
                        var byteBuffer = new ByteBuffer(buffer);
                        var msg = new StoreFileRequest()
                        {
                            FileData = byteBuffer,
                            Index = i,
                            Count = count,
                        };

                        var token = storageLeaf.ApplyToken();
                        var replyMessage = storageLeaf.Send(token, msg, 10000);
                        var result = StoreFileSuccess.Convert(replyMessage);
                        if (result == null)
                        {
                            throw new InvalidOperationException("Store file error");
                        }

                        progress?.Invoke((i + 1.0) / count);
                        // The last full block ends the upload only when the size is an exact
                        // multiple of BlockSize, so its reply carries the token returned here.
                        if (count == blockCount && i == blockCount - 1)
                        {
                            return result.FileToken;
                        }

                        // fileSize tracks the bytes not yet sent, so after the loop it holds the
                        // tail length, for example 2097152 for a 10485760-byte input.
                        fileSize -= BlockSize;
                    }

                    // The tail is sent with the last index, count - 1, and the same Count as every
                    // earlier block of the file.
                    if (fileSize > 0)
                    {
                        if (cancelTokenSource is {IsCancellationRequested: true})
                        {
                            return null;
                        }

                        var buffer = new byte[fileSize];
                        stream.Read(buffer, 0, fileSize);
                        var byteBuffer = new ByteBuffer(buffer);
                        var msg = new StoreFileRequest()
                        {
                            FileData = byteBuffer,
                            Index = count - 1,
                            Count = count,
                        };

                        var token = storageLeaf.ApplyToken();
                        var replyMessage = storageLeaf.Send(token, msg, 10000);
                        var result = StoreFileSuccess.Convert(replyMessage);
                        if (result == null)
                        {
                            throw new InvalidOperationException("Store file error");
                        }

                        progress?.Invoke(1.0);
                        return result.FileToken;
                    }
                }
            }
            finally
            {
                storageLeaf.Close();
            }

            // Reached when the single-request path gets a reply that does not convert to
            // StoreFileSuccess.
            throw new InvalidOperationException("Store file failed.");
        }

        /// <summary>
        /// Checks that the new leaf is online, then lets UploadFileFromStreamAsync drive the
        /// upload. The leaf stays open until that await completes, because the finally runs only
        /// afterwards. Through the MD5-matched record list, a repeat of the same bytes continues
        /// from the stored position.
        /// </summary>
        public async Task<string> UploadFileAsync(ITcpCreator creator, byte[] fileData, String accountId,
            Action<double> progress = null, CancellationTokenSource cancelTokenSource = null)
        {
            if (creator == null)
            {
                throw new Exception("ITcpCreator is null");
            }

            var storageLeaf = new ClientLeaf(new LeafIdContext(), LeafMode.Normal, creator);
            try
            {
                if (!storageLeaf.Online)
                {
                    throw new Exception("storageLeaf is offline for upload file async,url:" + creator.Url);
                }

                using (var stream = new MemoryStream(fileData))
                {
                    return await UploadFileFromStreamAsync(stream, accountId, progress, storageLeaf, cancelTokenSource);
                }
            }
            finally
            {
                storageLeaf.Close();
            }
        }

        /// <summary>
        /// Same flow as UploadFileAsync but blocking, through UploadFileFromStream, which starts a
        /// new record at position 0 on every call instead of looking in the shared list.
        /// </summary>
        public string UploadFile(ITcpCreator creator, byte[] fileData, String accountId,
            Action<double> progress = null, CancellationTokenSource cancelTokenSource = null)
        {
            if (creator == null)
            {
                throw new Exception("ITcpCreator is null");
            }

            var storageLeaf = new ClientLeaf(new LeafIdContext(), LeafMode.Normal, creator);
            try
            {
                if (!storageLeaf.Online)
                {
                    throw new Exception("storageLeaf is offline for upload file,url:" + creator.Url);
                }

                using (var stream = new MemoryStream(fileData))
                {
                    return UploadFileFromStream(stream, accountId, progress, storageLeaf, cancelTokenSource);
                }
            }
            finally
            {
                storageLeaf.Close();
            }
        }

        /// <summary>
        /// Uploads a file from disk by streaming it through UploadFileFromStream. FileShare.Read
        /// lets others read the file during the upload but not write to it, and the file stream
        /// closes before the finally closes the leaf.
        /// </summary>
        public string UploadFile(ITcpCreator creator, string filePath, String accountId,
            Action<double> progress = null, CancellationTokenSource cancelTokenSource = null)
        {
            if (creator == null)
            {
                throw new Exception("ITcpCreator is null");
            }

            var storageLeaf = new ClientLeaf(new LeafIdContext(), LeafMode.Normal, creator);
            try
            {
                if (!storageLeaf.Online)
                {
                    throw new Exception("storageLeaf is offline for upload file,url:" + creator.Url);
                }

                using (var stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    Logger.WriteLineInfo("UploadStoreFile:filePath" + filePath + " begin");
                    return UploadFileFromStream(stream, accountId, progress, storageLeaf, cancelTokenSource);
                }
            }
            finally
            {
                storageLeaf.Close();
            }
        }

        /// <summary>
        /// Asks for a whole file by exam-data id in one request with no block loop. A reply that
        /// does not convert to DownloadStorageFileResult gives an empty ByteBuffer rather than an
        /// exception, and the as cast yields null when FileData is some other IBuffer type.
        /// </summary>
        public IBuffer GetFileByExamdataId(ITcpCreator creator, string examDataId, Action<double> progress = null,
            CancellationTokenSource cancelTokenSource = null, int timeout = 0)
        {
            if (creator == null)
            {
                throw new Exception("ITcpCreator is null");
            }

            var storageLeaf = new ClientLeaf(new LeafIdContext(), LeafMode.Normal, creator);
            try
            {
                if (!storageLeaf.Online)
                {
                    throw new Exception("storageLeaf is offline for get file by examData id examDataId:" + examDataId +
                                        ",url:" + creator.Url);
                }

                var msg = new DownloadStorageFileByExamDataIdRequest()
                {
                    ExamDataId = examDataId,
                };
                var token = storageLeaf.ApplyToken();
                var result = DownloadStorageFileResult.Convert(storageLeaf.Send(token, msg, timeout));
                return result != null ? result.FileData as ByteBuffer : new ByteBuffer(new byte[0]);
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                storageLeaf.Close();
            }
        }

        /// <summary>
        /// Sends the same DownloadStorageFileByExamDataIdRequest as GetFileByExamdataId, so the
        /// reply and result handling are identical to that method's.
        /// </summary>
        public IBuffer GetFileFirstImageByExamDataId(ITcpCreator creator, string examDataId,
            Action<double> progress = null,
            CancellationTokenSource cancelTokenSource = null, int timeout = 0)
        {
            if (creator == null)
            {
                throw new Exception("ITcpCreator is null");
            }

            var storageLeaf = new ClientLeaf(new LeafIdContext(), LeafMode.Normal, creator);
            try
            {
                if (!storageLeaf.Online)
                {
                    throw new Exception("storageLeaf is offline for get file by examData id examDataId:" + examDataId +
                                        ",url:" + creator.Url);
                }

                var msg = new DownloadStorageFileByExamDataIdRequest()
                {
                    ExamDataId = examDataId,
                };
                var token = storageLeaf.ApplyToken();
                var result = DownloadStorageFileResult.Convert(storageLeaf.Send(token, msg, timeout));
                return result != null ? result.FileData as ByteBuffer : new ByteBuffer(new byte[0]);
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                storageLeaf.Close();
            }
        }

        /// <summary>
        /// Async form of GetFileFirstImageByExamDataId, with the same request and the same
        /// empty-buffer result when the reply does not convert.
        /// </summary>
        public async Task<IBuffer> GetFileFirstImageByExamDataIdAsync(ITcpCreator creator, string examDataId,
            Action<double> progress = null,
            CancellationTokenSource cancelTokenSource = null, int timeout = 0)
        {
            if (creator == null)
            {
                throw new Exception("ITcpCreator is null");
            }

            var storageLeaf = new ClientLeaf(new LeafIdContext(), LeafMode.Normal, creator);
            try
            {
                if (!storageLeaf.Online)
                {
                    throw new Exception("storageLeaf is offline for get file by examData id examDataId:" + examDataId +
                                        ",url:" + creator.Url);
                }

                var msg = new DownloadStorageFileByExamDataIdRequest()
                {
                    ExamDataId = examDataId,
                };

                var token = storageLeaf.ApplyToken();
                var result = DownloadStorageFileResult.Convert(await storageLeaf.SendAsync(token, msg, timeout));
                return result != null ? result.FileData as ByteBuffer : new ByteBuffer(new byte[0]);
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                storageLeaf.Close();
            }
        }

        /// <summary>
        /// Downloads by token into memory when the file fits in the first reply. Otherwise it
        /// continues through a cache file in _downloadFileCacheFolder and returns a FileBuffer over
        /// that file. Error replies surface as exceptions from HandleDownloadFileResult, and the
        /// leaf is closed in every case.
        /// </summary>
        public IBuffer GetFile(ITcpCreator creator, string fileToken, Action<double> progress = null,
            CancellationTokenSource cancelTokenSource = null, int timeout = 0)
        {
            if (creator == null)
            {
                throw new Exception("ITcpCreator is null");
            }

            var storageLeaf = new ClientLeaf(new LeafIdContext(), LeafMode.Normal, creator);
            try
            {
                if (!storageLeaf.Online)
                {
                    throw new Exception("storageLeaf is offline for get file fileToken:" + fileToken + ",url:" +
                                        creator.Url);
                }

                var handleSuccess = false;
                byte[] data;
                {
                    using var ms = new MemoryStream();
                    {
                        // A new MemoryStream stands at position 0, so this first request always
                        // asks for the block that starts at byte 0.
                        var filePosition = (int) ms.Position;
                        var downloadFileRequest = new DownloadStorageFileRequest()
                        {
                            FileToken = fileToken,
                            FilePosition = filePosition,
                            BlockSize = BlockSize,
                        };

                        var message = storageLeaf.Send(downloadFileRequest,timeout:timeout);
                        var downloadFileResult = DownloadStorageFileResult.Convert(message);
                        // HandleDownloadFileResult throws on an error reply, so reaching the next
                        // lines means the block was appended to ms.
                        handleSuccess = HandleDownloadFileResult(downloadFileResult, progress, ms, message);
                    }
                    data = ms.ToArray();
                }

                // True only when the first reply already holds at least the FileSize it states; a
                // 1000-byte file, for instance, ends here with those 1000 bytes.
                if (handleSuccess)
                {
                    progress?.Invoke(1);
                    return new ByteBuffer(data);
                }

                // The rest of the file goes to disk, so without a cache folder this overload
                // cannot fetch a file larger than the first reply.
                if (!string.IsNullOrEmpty(_downloadFileCacheFolder))
                {
                    if (!Directory.Exists(_downloadFileCacheFolder))
                    {
                        Directory.CreateDirectory(_downloadFileCacheFolder);
                    }

                    // The cache name comes from the token value, so later downloads of the same
                    // token meet the same file and resume from it.
                    var cacheFilePath = Path.Combine(_downloadFileCacheFolder,
                        TokenConvertHelper.GetFileTokenValue(fileToken) + ".tmp");
                    // A cache file that cannot be opened exclusively is left alone, and a freshly
                    // generated name is used instead, so that download starts from an empty file.
                    if (FileIsUsing(cacheFilePath))
                    {
                        var newFileName = IdHelper.Generate<string>();
                        cacheFilePath = Path.Combine(_downloadFileCacheFolder, newFileName + ".tmp");
                    }

                    // An existing cache file is kept as is, the block just fetched is dropped, and
                    // downloading resumes at that file's length. A new file receives the first
                    // block, so the next request starts at data.Length.
                    if (!File.Exists(cacheFilePath))
                    {
                        using var fileStream = File.Create(cacheFilePath);
                        fileStream.Write(data, 0, data.Length);
                    }

                    // This method does not delete the cache file; the returned FileBuffer refers
                    // to it by path.
                    return DownloadFileToSaveTmpFile(fileToken, progress, cancelTokenSource, cacheFilePath,
                        storageLeaf, timeout);
                }
                else
                {
                    // Reached only when the file did not fit in the first reply and no cache
                    // folder was set.
                    throw new Exception(string.Format(
                        "Get File error:cacheFolder is null  FileToken:{0} when Get File large then{1}", fileToken,
                        BlockSize));
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                storageLeaf.Close();
            }
        }

        /// <summary>
        /// Passes straight to the GetFile overload that writes to filePath, so the temporary file
        /// sits beside the target rather than in the cache folder.
        /// </summary>
        public void GetFileFromSrcStorage(ITcpCreator creator, string fileToken, string filePath,
            Action<double> progress = null, CancellationTokenSource cancelTokenSource = null)
        {
            GetFile(creator, fileToken, filePath, progress, cancelTokenSource);
        }

        /// <summary>
        /// Async twin of the buffer-returning GetFile, with the same first-block test, cache naming
        /// and error handling. Every request is awaited through SendAsync with an applied token.
        /// </summary>
        public async Task<IBuffer> GetFileAsync(ITcpCreator creator, string fileToken, Action<double> progress = null,
            CancellationTokenSource cancelTokenSource = null, int timeout = 0)
        {
            if (creator == null)
            {
                throw new Exception("ITcpCreator is null");
            }

            var storageLeaf = new ClientLeaf(new LeafIdContext(), LeafMode.Normal, creator);
            try
            {
                if (!storageLeaf.Online)
                {
                    throw new Exception("storageLeaf is offline for get file async fileToken:" + fileToken + ",url:" +
                                        creator.Url);
                }

                var handleSuccess = false;
                byte[] data;
                {
                    using var ms = new MemoryStream();
                    {
                        var filePosition = (int) ms.Position;
                        var downloadFileRequest = new DownloadStorageFileRequest()
                        {
                            FileToken = fileToken,
                            FilePosition = filePosition,
                            BlockSize = BlockSize,
                        };

                        var token = storageLeaf.ApplyToken();
                        var replyMessage = await storageLeaf.SendAsync(token, downloadFileRequest, timeout);
                        var downloadFileResult = DownloadStorageFileResult.Convert(replyMessage);
                        handleSuccess = HandleDownloadFileResult(downloadFileResult, progress, ms, replyMessage);
                    }

                    data = ms.ToArray();
                }

                if (handleSuccess)
                {
                    progress?.Invoke(1);
                    return new ByteBuffer(data);
                }

                if (!string.IsNullOrEmpty(_downloadFileCacheFolder))
                {
                    if (!Directory.Exists(_downloadFileCacheFolder))
                    {
                        Directory.CreateDirectory(_downloadFileCacheFolder);
                    }

                    var cacheFilePath = Path.Combine(_downloadFileCacheFolder,
                        TokenConvertHelper.GetFileTokenValue(fileToken) + ".tmp");
                    if (FileIsUsing(cacheFilePath))
                    {
                        var newFileName = IdHelper.Generate<string>();
                        cacheFilePath = Path.Combine(_downloadFileCacheFolder, newFileName + ".tmp");
                    }

                    if (!File.Exists(cacheFilePath))
                    {
                        using var fileStream = File.Create(cacheFilePath);
                        fileStream.Write(data, 0, data.Length);
                    }

                    return await DownloadFileToSaveTmpFileAsync(fileToken, progress, cancelTokenSource, cacheFilePath,
                        storageLeaf, timeout);
                }
                else
                {
                    throw new Exception(string.Format(
                        "Get File error:cacheFolder is null  FileToken:{0} when Get File large then{1}", fileToken,
                        BlockSize));
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                storageLeaf.Close();
            }
        }

        /// <summary>
        /// Async form of GetFileByExamdataId, with the same single request and the same
        /// empty-buffer result.
        /// </summary>
        public async Task<IBuffer> GetFileByExamDataIdAsync(ITcpCreator creator, string examDataId,
            Action<double> progress = null,
            CancellationTokenSource cancelTokenSource = null, int timeout = 0)
        {
            if (creator == null)
            {
                throw new Exception("ITcpCreator is null");
            }

            var storageLeaf = new ClientLeaf(new LeafIdContext(), LeafMode.Normal, creator);
            try
            {
                if (!storageLeaf.Online)
                {
                    throw new Exception("storageLeaf is offline for get file by examData id async examDataId:" +
                                        examDataId + ",url:" + creator.Url);
                }

                var msg = new DownloadStorageFileByExamDataIdRequest()
                {
                    ExamDataId = examDataId,
                };
                var token = storageLeaf.ApplyToken();
                var result = DownloadStorageFileResult.Convert(await storageLeaf.SendAsync(token, msg, timeout));

                return result != null ? result.FileData as ByteBuffer : new ByteBuffer(new byte[0]);
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                storageLeaf.Close();
            }
        }

        /// <summary>
        /// Downloads by token into a ".tmp" file beside filePath, then replaces filePath with it. A
        /// partial cache file from an earlier call is resumed. Cancellation throws and leaves the
        /// partial file on disk for a later call.
        /// </summary>
        public void GetFile(ITcpCreator creator, string fileToken, string filePath, Action<double> progress = null,
            CancellationTokenSource cancelTokenSource = null)
        {
            if (creator == null)
            {
                throw new Exception("ITcpCreator is null");
            }

            var storageLeaf = new ClientLeaf(new LeafIdContext(), LeafMode.Normal, creator);
            try
            {
                if (!storageLeaf.Online)
                {
                    throw new Exception("storageLeaf is offline for get file fileToken:" + fileToken + ",url:" +
                                        creator.Url);
                }

                var cacheFilePath = GetCacheFilePath(fileToken, filePath);
                var handleSuccess = false;
                // If the token's cache file cannot be opened exclusively, a generated name in the
                // same folder is used, so this call starts over at byte 0.
                if (FileIsUsing(cacheFilePath))
                {
                    var newFileName = IdHelper.Generate<string>();
                    cacheFilePath = GetCacheFilePath(newFileName, filePath);
                }

                var directory = Path.GetDirectoryName(cacheFilePath);
                Directory.CreateDirectory(directory);
                // An existing cache file is opened without truncation, so its length is where the
                // loop resumes.
                using var stream = !File.Exists(cacheFilePath)
                    ? File.Create(cacheFilePath)
                    : File.Open(cacheFilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
                // Loops until the file on disk reaches the size the reply states, checking
                // cancellation before each request.
                while (!handleSuccess)
                {
                    if (cancelTokenSource is {IsCancellationRequested: true})
                    {
                        throw new InvalidOperationException("Process canceled");
                    }

                    // Each request asks for the block after the bytes already on disk; with
                    // 4194304 bytes written, for example, the next request starts at 4194304.
                    var downloadFilePosition = (int) stream.Length;
                    var downloadFileRequest = new DownloadStorageFileRequest()
                    {
                        FileToken = fileToken,
                        FilePosition = downloadFilePosition,
                        BlockSize = BlockSize,
                    };

                    var token = storageLeaf.ApplyToken();
                    var replyMessage = storageLeaf.Send(token, downloadFileRequest, 10000);
                    var downloadFileResult = DownloadStorageFileResult.Convert(replyMessage);
                    // An error reply throws out of the loop and leaves the partial cache file on
                    // disk.
                    handleSuccess = HandleDownloadFileResult(downloadFileResult, progress, stream, replyMessage);
                }

                // The handle must be released before File.Move renames the file. The using
                // declaration alone would only release it when the try block ends, which is after
                // the move.
                stream.Dispose();

                // This File.Move overload does not overwrite, so an existing target is deleted
                // first.
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }

                File.Move(cacheFilePath, filePath);
                progress?.Invoke(1);
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                storageLeaf.Close();
            }
        }

        /// <summary>
        /// Async form of the path-writing GetFile, awaiting each block. Unlike the blocking form,
        /// its finally asks FileHelper.DeleteFile to remove the cache file whenever cancellation
        /// has been requested.
        /// </summary>
        public async Task GetFileAsync(ITcpCreator creator, string fileToken, string filePath,
            Action<double> progress = null, CancellationTokenSource cancelTokenSource = null)
        {
            if (creator == null)
            {
                throw new Exception("ITcpCreator is null");
            }

            var storageLeaf = new ClientLeaf(new LeafIdContext(), LeafMode.Normal, creator);
            // Computed before the try so the finally can reach the path. GetCacheFilePath also
            // creates the target's folder.
            var cacheFilePath = GetCacheFilePath(fileToken, filePath);
            try
            {
                if (!storageLeaf.Online)
                {
                    throw new Exception("storageLeaf is offline for get file async fileToken:" + fileToken + ",url:" +
                                        creator.Url);
                }

                if (FileIsUsing(cacheFilePath))
                {
                    var newFileName = IdHelper.Generate<string>();
                    cacheFilePath = GetCacheFilePath(newFileName, filePath);
                }

                var handleSuccess = false;
                // The using block ends before the move below, so the cache file is closed when
                // File.Move runs.
                using (var stream = !File.Exists(cacheFilePath)
                    ? File.Create(cacheFilePath)
                    : File.Open(cacheFilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
                {
                    while (!handleSuccess)
                    {
                        if (cancelTokenSource is {IsCancellationRequested: true})
                        {
                            throw new InvalidOperationException("Process canceled");
                        }

                        var downloadFilePosition =
                            (int) stream.Length;

                        var downloadFileRequest = new DownloadStorageFileRequest()
                        {
                            FileToken = fileToken,
                            FilePosition = downloadFilePosition,
                            BlockSize = BlockSize,
                        };

                        var token = storageLeaf.ApplyToken();
                        var replyMessage = await storageLeaf.SendAsync(token, downloadFileRequest, 10000);
                        var downloadFileResult = DownloadStorageFileResult.Convert(replyMessage);
                        handleSuccess = HandleDownloadFileResult(downloadFileResult, progress, stream, replyMessage);
                    }
                }

                // Clears any existing target so the move can take its name.
                FileHelper.DeleteFile(filePath);
                File.Move(cacheFilePath, filePath);
                progress?.Invoke(1);
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                // Also checked after success, so a cancellation requested late still triggers the
                // delete; after a completed move, the file has already left this path.
                if (cancelTokenSource is {IsCancellationRequested: true})
                {
                    FileHelper.DeleteFile(cacheFilePath);
                }

                storageLeaf.Close();
            }
        }

        /// <summary>
        /// Builds the cache path for a download to filePath from the target's own folder (created
        /// if missing), the token value and ".tmp". Throws when Path.GetDirectoryName gives null,
        /// as it does for a root path.
        /// </summary>
        private string GetCacheFilePath(string fileToken, string filePath)
        {
            var downloadDir = Path.GetDirectoryName(filePath);
            if (downloadDir == null)
            {
                throw new InvalidOperationException("filePath :" + filePath + " no found directory name");
            }

            if (!Directory.Exists(downloadDir))
            {
                Directory.CreateDirectory(downloadDir);
            }

            return Path.Combine(downloadDir, TokenConvertHelper.GetFileTokenValue(fileToken) + ".tmp");
        }

        /// <summary>
        /// Uploads the stream's contents block by block; each reply confirms the position for the
        /// next block and, at the end, carries the token. A new record at position 0 is made on
        /// every call, so nothing resumes across calls. Cancellation between blocks returns null,
        /// and a reply that does not convert throws.
        /// </summary>
        private string UploadFileFromStream(Stream stream, String accountId, Action<double> progress,
            ClientLeaf storageLeaf, CancellationTokenSource cancelTokenSource = null)
        {
            progress?.Invoke(0.01);

            // Streams longer than int.MaxValue throw an OverflowException here.
            var fileSize = checked((int) stream.Length);
            // Wherever hashing leaves the stream position, CreateUploadRequest sets Position
            // before each read.
            var md5 = MD5.GetHashString(stream);
            IUploadStorageFileInfo currentUploadFileInfo = new UploadStorageFileInfo()
            {
                CacheFileName = String.Empty,
                FilePosition = 0,
                FileSize = fileSize,
                Id = String.Empty,
                MD5 = md5,
            };

            // The loop runs while any byte lies beyond the confirmed position. For an empty
            // stream, no request is sent and the token stays unset.
            while (fileSize > currentUploadFileInfo.FilePosition)
            {
                if (cancelTokenSource is {IsCancellationRequested: true})
                {
                    return null;
                }

                var token = storageLeaf.ApplyToken();
                var uploadStoreFileRequest = CreateUploadRequest(stream, accountId, currentUploadFileInfo, fileSize);
                var uploadStoreFileSuccess =
                    UploadStoreFileResult.Convert(storageLeaf.Send(token, uploadStoreFileRequest, 10000));

                if (uploadStoreFileSuccess != null)
                {
                    var fileInfoMessage = uploadStoreFileSuccess.ClientUploadStorageFileInfoMessage;
                    currentUploadFileInfo.Id = fileInfoMessage.Id;
                    currentUploadFileInfo.CacheFileName = fileInfoMessage.CacheFileName;
                    // The reply's FilePosition, not the size just sent, decides the next block, so
                    // a reply that does not advance it causes the same block to be sent again.
                    currentUploadFileInfo.FilePosition = fileInfoMessage.FilePosition;
                    // The upload is done when a reply carries a non-blank token. Until then, the
                    // record's token keeps its earlier value.
                    if (!string.IsNullOrWhiteSpace(fileInfoMessage.FileToken))
                    {
                        currentUploadFileInfo.FileToken = fileInfoMessage.FileToken;
                        progress?.Invoke(1);
                        return currentUploadFileInfo.FileToken;
                    }
                    else
                    {
                        // Progress is the confirmed share of the file; for example, 1048577 of
                        // 3145728 bytes gives about 0.33.
                        progress?.Invoke((double) currentUploadFileInfo.FilePosition / fileSize);
                    }
                }
                else
                {
                    throw new InvalidOperationException("Store file error");
                }
            }

            // Reached when a reply moves the position to or past fileSize without a non-blank
            // token; the record's token is then returned as it stands.
            return currentUploadFileInfo.FileToken;
        }

        /// <summary>
        /// Same block loop as UploadFileFromStream, but the record comes from
        /// UploadStorageFileInfoList by MD5. Its Id, cache name, position and token therefore carry
        /// over to any later upload of the same bytes on this instance. Each reply's token is
        /// copied even when empty, and a 10 ms pause follows each unfinished block.
        /// </summary>
        private async Task<string> UploadFileFromStreamAsync(Stream stream, String accountId, Action<double> progress,
            ClientLeaf storageLeaf, CancellationTokenSource cancelTokenSource = null)
        {
            progress?.Invoke(0.01);

            var fileSize = (int) stream.Length;
            var md5 = MD5.GetHashString(stream);
            // A match means a record with this MD5 was made by an earlier call, so the upload
            // picks up at the stored FilePosition instead of byte 0.
            var currentUploadFileInfo = UploadStorageFileInfoList.FirstOrDefault(v => v.MD5 == md5);
            if (currentUploadFileInfo is null)
            {
                currentUploadFileInfo = new UploadStorageFileInfo()
                {
                    CacheFileName = String.Empty,
                    FilePosition = 0,
                    FileSize = fileSize,
                    Id = String.Empty,
                    MD5 = md5,
                };
                UploadStorageFileInfoList.Add(currentUploadFileInfo);
            }

            // A reused record takes the current size before that size goes into the request
            // messages.
            currentUploadFileInfo.FileSize = fileSize;
            while (fileSize > currentUploadFileInfo.FilePosition)
            {
                if (cancelTokenSource is {IsCancellationRequested: true})
                {
                    return null;
                }

                var token = storageLeaf.ApplyToken();
                var uploadStoreFileRequest =
                    CreateUploadRequest(stream, accountId, currentUploadFileInfo, fileSize);

                var uploadStoreFileSuccess =
                    UploadStoreFileResult.Convert(await storageLeaf.SendAsync(token, uploadStoreFileRequest, 10000));

                if (uploadStoreFileSuccess != null)
                {
                    var fileInfoMessage = uploadStoreFileSuccess.ClientUploadStorageFileInfoMessage;
                    currentUploadFileInfo.Id = fileInfoMessage.Id;
                    // Copied before the check, so an empty token in a reply clears any token
                    // stored earlier in the record.
                    currentUploadFileInfo.FileToken = fileInfoMessage.FileToken;
                    currentUploadFileInfo.CacheFileName = fileInfoMessage.CacheFileName;
                    currentUploadFileInfo.FilePosition = fileInfoMessage.FilePosition;
                    if (!string.IsNullOrEmpty(currentUploadFileInfo.FileToken))
                    {
                        progress?.Invoke(1);
                        return currentUploadFileInfo.FileToken;
                    }
                    else
                    {
                        progress?.Invoke((double) currentUploadFileInfo.FilePosition / fileSize);
                    }
                }
                else
                {
                    throw new InvalidOperationException("Store file error");
                }

                // Thread.Sleep holds the executing thread for 10 ms before the next block is
                // requested.
                Thread.Sleep(10);
            }

            // A reused record whose stored position already reaches fileSize skips the loop
            // entirely, so no request is sent and the stored token is returned as it is.
            return currentUploadFileInfo.FileToken;
        }

        /// <summary>
        /// Cuts the next block from the record's position and wraps it with the record's Id, MD5,
        /// size, position, token and cache name, plus accountId, which is sent as empty when null.
        /// </summary>
        private UploadStoreFileRequest CreateUploadRequest(Stream stream, string accountId,
            IUploadStorageFileInfo currentUploadFileInfo, int fileSize)
        {
            Logger.WriteLineInfo("UploadStoreFile CreateUploadRequest begin");
            // blockEndIndex is inclusive, so a full block spans BlockSize bytes starting at the
            // position.
            var blockEndIndex = currentUploadFileInfo.FilePosition + BlockSize - 1;
            var lastIndex = fileSize - 1;
            // Past the end, the block shrinks to MinBlockSize + 1 bytes while more than
            // MinBlockSize bytes remain after the position, and otherwise to the exact tail. For
            // 6291456 bytes at position 4194304, the full end 8388607 passes 6291455, and 2097151
            // bytes remaining exceed 1048576, so 1048577 bytes go. If the reply then gives
            // 5242881, only 1048574 remain past it, so the last 1048575 bytes go.
            if (blockEndIndex > lastIndex)
            {
                // This rule also splits files under one BlockSize: 3145728 bytes from position 0
                // send 1048577 bytes first.
                if (lastIndex - currentUploadFileInfo.FilePosition > MinBlockSize)
                {
                    blockEndIndex = currentUploadFileInfo.FilePosition + MinBlockSize;
                }
                else
                {
                    blockEndIndex = lastIndex;
                }
            }

            var blockSize = blockEndIndex - currentUploadFileInfo.FilePosition + 1;
            // Each block is read from the record's position, independent of where earlier reads or
            // hashing left the stream.
            stream.Position = currentUploadFileInfo.FilePosition;
            var buffer = new byte[blockSize];
            stream.Read(buffer, 0, blockSize);
            var byteBuffer = new ByteBuffer(buffer);
            Logger.WriteLineInfo(
                $"UploadStoreFile blockSize: {blockSize} filePosition:{currentUploadFileInfo.FilePosition}");
            var uploadFileMessage = new ClientUploadStorageFileInfoMessage()
            {
                FileData = byteBuffer,
                Id = currentUploadFileInfo.Id,
                FileMd5 = currentUploadFileInfo.MD5,
                AccountId = accountId ?? String.Empty,
                FileSize = currentUploadFileInfo.FileSize,
                FilePosition = currentUploadFileInfo.FilePosition,
                FileToken = currentUploadFileInfo.FileToken,
                CacheFileName = currentUploadFileInfo.CacheFileName,
            };
            return new UploadStoreFileRequest()
            {
                ClientUploadStorageFileInfoMessage = uploadFileMessage
            };
        }

        private void ResizeBuffer(ref byte[] buffer, int size)
        {
            if (buffer == null)
            {
                buffer = new byte[size];
                return;
            }

            if (buffer.Length != size)
            {
                Array.Resize(ref buffer, size);
            }
        }

        /// <summary>
        /// Appends a downloaded block to stream and returns true once the stream's length reaches
        /// the FileSize in the reply, or false while more is needed, reporting progress either way.
        /// A reply that is not a DownloadStorageFileResult always throws: with the error
        /// description when it converts to ResultMessage and ErrorResult, and otherwise with "Get
        /// file failed."
        /// </summary>
        private bool HandleDownloadFileResult(
            DownloadStorageFileResult downloadFileResult, Action<double> progress,
            Stream stream, Message result)
        {
            if (downloadFileResult != null)
            {
                // The block is appended at the end of the stream, since a reopened cache file
                // stands at position 0 while the download goes on from its length.
                stream.Seek(0, SeekOrigin.End);
                BufferSaver.Save(downloadFileResult.FileData, stream);
                // If the replies have brought 8388608 bytes of a 10485760-byte file, for example,
                // progress is 0.8 and the result is false.
                if (stream.Length >= downloadFileResult.FileSize)
                {
                    progress?.Invoke(1);
                    return true;
                }
                else
                {
                    progress?.Invoke((double) stream.Length / downloadFileResult.FileSize);
                }
            }
            else
            {
                var resultMessage = ResultMessage.Convert(result);
                if (resultMessage != null)
                {
                    var errorResult = ErrorResult.From(resultMessage);
                    if (errorResult != null)
                    {
                        throw new InvalidOperationException(errorResult.Description);
                    }
                }

                throw new InvalidOperationException("Get file failed.");
            }

            return false;
        }

        /// <summary>
        /// Finishes a download into the cache file by requesting each block from the file's current
        /// length until HandleDownloadFileResult reports completion, then returns a FileBuffer over
        /// the file. Cancellation between blocks throws and leaves the partial file in place.
        /// </summary>
        private async Task<FileBuffer> DownloadFileToSaveTmpFileAsync(string fileToken, Action<double> progress,
            CancellationTokenSource cancelTokenSource, string cacheFilePath, ClientLeaf storageLeaf, int timeout = 0)
        {
            var handleSuccess = false;

            {
                // The using declaration closes the file at the end of this inner block, before the
                // FileBuffer is made on its path.
                using var stream = !File.Exists(cacheFilePath)
                    ? File.Create(cacheFilePath)
                    : File.Open(cacheFilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);

                while (!handleSuccess)
                {
                    if (cancelTokenSource is {IsCancellationRequested: true})
                    {
                        throw new InvalidOperationException("Process canceled");
                    }

                    // The next request's position is the file's length, so resuming needs no other
                    // stored state.
                    var downloadFilePosition =
                        (int) stream.Length;

                    var downloadFileRequest = new DownloadStorageFileRequest()
                    {
                        FileToken = fileToken,
                        FilePosition = downloadFilePosition,
                        BlockSize = BlockSize,
                    };
                    var token = storageLeaf.ApplyToken();
                    var replyMessage = await storageLeaf.SendAsync(token, downloadFileRequest, timeout);
                    var downloadFileResult = DownloadStorageFileResult.Convert(replyMessage);
                    handleSuccess = HandleDownloadFileResult(downloadFileResult, progress, stream, replyMessage);
                }
            }

            if (handleSuccess)
            {
                progress?.Invoke(1);
                return new FileBuffer(cacheFilePath);
            }

            return null;
        }

        /// <summary>
        /// Blocking twin of DownloadFileToSaveTmpFileAsync, with the same resume-from-length loop,
        /// using Send with the caller's timeout.
        /// </summary>
        private FileBuffer DownloadFileToSaveTmpFile(string fileToken, Action<double> progress,
            CancellationTokenSource cancelTokenSource, string cacheFilePath, ClientLeaf storageLeaf, int timeout = 0)
        {
            var handleSuccess = false;

            {
                using var stream = !File.Exists(cacheFilePath)
                    ? File.Create(cacheFilePath)
                    : File.Open(cacheFilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);

                while (!handleSuccess)
                {
                    if (cancelTokenSource is {IsCancellationRequested: true})
                    {
                        throw new InvalidOperationException("Process canceled");
                    }

                    var downloadFilePosition =
                        (int) stream.Length;

                    var downloadFileRequest = new DownloadStorageFileRequest()
                    {
                        FileToken = fileToken,
                        FilePosition = downloadFilePosition,
                        BlockSize = BlockSize,
                    };
                    var token = storageLeaf.ApplyToken();
                    var replyMessage = storageLeaf.Send(token, downloadFileRequest, timeout);
                    var downloadFileResult = DownloadStorageFileResult.Convert(replyMessage);
                    handleSuccess = HandleDownloadFileResult(downloadFileResult, progress, stream, replyMessage);
                }
            }

            if (progress != null)
            {
                progress.Invoke(1);
            }

            return new FileBuffer(cacheFilePath);
        }

        /// <summary>
        /// Reports whether the file cannot be opened for reading and writing with no sharing. A
        /// missing file counts as not in use.
        /// </summary>
        private bool FileIsUsing(String fileFullName)
        {
            if (!File.Exists(fileFullName))
                return false;
            FileStream fs = null;
            try
            {
                //写方式打开文件
                fs = File.Open(fileFullName, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                // Opening succeeded, so no other handle stood in the way of exclusive access at
                // this moment.
                return false;
            }
            catch (IOException)
            {
                return true;
            }
            catch (Exception)
            {
                // Any failure to open, not only an IOException, counts as in use, so callers
                // switch to a generated file name.
                return true;
            }
            finally
            {
                // The handle opened for the test is closed at once, so the check itself does not
                // keep the file locked.
                if (fs != null)
                    fs.Close();
            }
        }

        /// <summary>
        /// The bytes of buffer from @from up to, not including, to.
        /// </summary>
        private static IBuffer GetRange(IBuffer buffer, long @from, long to)
        {
            // The whole buffer is copied into memory before slicing, so a FileBuffer over a large
            // cache file is read in full. For example, from 10 and to 20 give the 10 bytes at
            // indexes 10 to 19.
            using var stream = new MemoryStream();
            BufferSaver.Save(buffer, stream);
            // from and to are cast to int, and the range slice throws when either lies outside the
            // array or from exceeds to.
            return new ByteBuffer(stream.ToArray()[(int) @from..(int) to]);
        }

        /// <summary>
        /// Fetches several files by token in one GetFilesRequest and returns their bytes in reply
        /// order. A caller-supplied leaf is used instead of a new one, but the finally closes it as
        /// well.
        /// </summary>
        public IEnumerable<byte[]> GetFiles(ITcpCreator creator, List<string> fileTokens, Action<double> progress = null,
            CancellationTokenSource cancelTokenSource = null, ClientLeaf dedicatedClientLeaf = null)
        {
            if (creator == null)
            {
                throw new Exception("ITcpCreator is null");
            }

            var storageLeaf = dedicatedClientLeaf ?? new ClientLeaf(new LeafIdContext(), LeafMode.Normal, creator);
            try
            {
                List<byte[]> fileDatas = new List<byte[]>();
                var token = storageLeaf.ApplyToken();
                using (var request = MessagePool.GetMessage<GetFilesRequest>())
                {
                    request.FileTokens = fileTokens;
                    var message = storageLeaf.Send(token, request, 5000);
                    var success = GetFilesSuccess.Convert(message);
                    if (success != null)
                    {
                        foreach (var fileData in success.FileDatas)
                        {
                            // Cancellation stops the loop and returns the files read so far, so
                            // the list can be shorter than fileTokens.
                            if (cancelTokenSource is {IsCancellationRequested: true})
                            {
                                break;
                            }

                            using (MemoryStream sr = new MemoryStream())
                            {
                                BufferSaver.Save(fileData, sr);
                                if (cancelTokenSource is {IsCancellationRequested: true})
                                {
                                    break;
                                }

                                fileDatas.Add(sr.ToArray());
                            }
                        }

                        return fileDatas;
                    }
                    else
                    {
                        // A failure reply gives the error description when there is one, else the
                        // result code, else the message tag.
                        var resultMessage = ResultMessage.Convert(message);
                        if (resultMessage != null)
                        {
                            var errorResult = ErrorResult.From(resultMessage);
                            if (errorResult != null)
                            {
                                throw new InvalidOperationException(errorResult.Description);
                            }
                            else
                            {
                                throw new InvalidOperationException(string.Format("Get files Failed, code: {0}",
                                    resultMessage.ResultCode));
                            }
                        }
                        else
                        {
                            throw new InvalidOperationException(string.Format("Get files Failed, tag: {0}",
                                message.Tag));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Every exception from the try ends up here, including those thrown above, so
                // callers see this wrapper with the original exception's text in its message.
                throw new InvalidOperationException(string.Format("Get files Failed {0}", ex));
            }
            finally
            {
                storageLeaf.Close();
            }
        }

        /// <summary>
        /// Token download with the same first-block-in-memory and cache-file rules as GetFile,
        /// returning only the bytes from @from up to, not including, to.
        /// </summary>
        public IBuffer GetFile(ITcpCreator creator, string fileToken, long @from, long to, Action<double> progress = null,
            CancellationTokenSource cancelTokenSource = null, int timeout = 0)
        {
            if (creator == null)
            {
                throw new Exception("ITcpCreator is null");
            }

            var storageLeaf = new ClientLeaf(new LeafIdContext(), LeafMode.Normal, creator);
            try
            {
                if (!storageLeaf.Online)
                {
                    throw new Exception("storageLeaf is offline for get file fileToken:" + fileToken + ",url:" +
                                        creator.Url);
                }

                var handleSuccess = false;
                byte[] data;
                {
                    using var ms = new MemoryStream();
                    {
                        // Position 0 again, so the first block is fetched into memory just as in
                        // the token-only GetFile.
                        var filePosition = (int) ms.Position;
                        var downloadFileRequest = new DownloadStorageFileRequest
                        {
                            FileToken = fileToken,
                            FilePosition = filePosition,
                            BlockSize = BlockSize,
                        };

                        var message = storageLeaf.Send(downloadFileRequest,timeout:timeout);
                        var downloadFileResult = DownloadStorageFileResult.Convert(message);
                        handleSuccess = HandleDownloadFileResult(downloadFileResult, progress, ms, message);
                    }

                    data = ms.ToArray();
                }

                if (handleSuccess)
                {
                    if (progress != null)
                    {
                        progress(1);
                    }

                    // The range is cut from the whole file held in memory.
                    return GetRange(new ByteBuffer(data), @from, to);
                }

                if (!string.IsNullOrEmpty(_downloadFileCacheFolder))
                {
                    if (!Directory.Exists(_downloadFileCacheFolder))
                    {
                        Directory.CreateDirectory(_downloadFileCacheFolder);
                    }

                    var cacheFilePath = Path.Combine(_downloadFileCacheFolder,
                        TokenConvertHelper.GetFileTokenValue(fileToken) + ".tmp");
                    if (FileIsUsing(cacheFilePath))
                    {
                        var newFileName = IdHelper.Generate<string>();
                        cacheFilePath = Path.Combine(_downloadFileCacheFolder, newFileName + ".tmp");
                    }

                    if (!File.Exists(cacheFilePath))
                    {
                        using var fileStream = File.Create(cacheFilePath);
                        fileStream.Write(data, 0, data.Length);
                    }

                    // The finished cache file is read back whole by GetRange before slicing, so
                    // the full file is downloaded and loaded even when the range is small.
                    return GetRange(DownloadFileToSaveTmpFile(fileToken, progress, cancelTokenSource,
                        cacheFilePath, storageLeaf, timeout), @from, to);
                }
                else
                {
                    throw new Exception(string.Format(
                        "Get File error:cacheFolder is null  FileToken:{0} when Get File large then{1}", fileToken,
                        BlockSize));
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                storageLeaf.Close();
            }
        }

        /// <summary>
        /// Async form of the overload above, with the same cache naming, returning the same range.
        /// </summary>
        public async Task<IBuffer> GetFileAsync(ITcpCreator creator, string fileToken, long @from, long to,
            Action<double> progress = null, CancellationTokenSource cancelTokenSource = null, int timeout = 0)
        {
            if (creator == null)
            {
                throw new Exception("ITcpCreator is null");
            }

            var storageLeaf = new ClientLeaf(new LeafIdContext(), LeafMode.Normal, creator);
            try
            {
                if (!storageLeaf.Online)
                {
                    throw new Exception("storageLeaf is offline for get file async fileToken:" + fileToken + ",url:" +
                                        creator.Url);
                }

                var handleSuccess = false;
                byte[] data;
                {
                    using var memoryStream = new MemoryStream();
                    {
                        var filePosition = (int) memoryStream.Position;
                        var downloadFileRequest = new DownloadStorageFileRequest
                        {
                            FileToken = fileToken,
                            FilePosition = filePosition,
                            BlockSize = BlockSize,
                        };

                        var token = storageLeaf.ApplyToken();
                        var replyMessage = await storageLeaf.SendAsync(token, downloadFileRequest, timeout);
                        var downloadFileResult = DownloadStorageFileResult.Convert(replyMessage);
                        handleSuccess =
                            HandleDownloadFileResult(downloadFileResult, progress, memoryStream, replyMessage);
                    }

                    data = memoryStream.ToArray();
                }

                if (handleSuccess)
                {
                    progress?.Invoke(1);
                    return GetRange(new ByteBuffer(data), @from, to);
                }

                if (!string.IsNullOrEmpty(_downloadFileCacheFolder))
                {
                    if (!Directory.Exists(_downloadFileCacheFolder))
                    {
                        Directory.CreateDirectory(_downloadFileCacheFolder);
                    }

                    var cacheFilePath = Path.Combine(_downloadFileCacheFolder,
                        TokenConvertHelper.GetFileTokenValue(fileToken) + ".tmp");
                    if (FileIsUsing(cacheFilePath))
                    {
                        var newFileName = IdHelper.Generate<string>();
                        cacheFilePath = Path.Combine(_downloadFileCacheFolder, newFileName + ".tmp");
                    }

                    if (!File.Exists(cacheFilePath))
                    {
                        using var fileStream = File.Create(cacheFilePath);
                        fileStream.Write(data, 0, data.Length);
                    }

                    // As in the blocking overload, the whole cache file is downloaded and read
                    // into memory before the range is taken.
                    return GetRange(await DownloadFileToSaveTmpFileAsync(fileToken, progress, cancelTokenSource,
                        cacheFilePath, storageLeaf, timeout), @from, to);
                }
                else
                {
                    throw new Exception(string.Format(
                        "Get File error:cacheFolder is null  FileToken:{0} when Get File large then{1}", fileToken,
                        BlockSize));
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                storageLeaf.Close();
            }
        }
    }
}
