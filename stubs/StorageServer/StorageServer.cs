// Stand-in for the block-based storage server: it stores, resumes and serves files over the leaf
// messages of stubs/, keeping them in a data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Alsaren.IUS.Common.IO;
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.IUS.Common.Utilities;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages.Client.Storage;
using Alsaren.vCloud.Protocol.Messages.Common;

namespace Alsaren.vCloud.StorageServer
{
    /// <summary>
    /// Files live in data/files/&lt;id&gt;, uploads in progress in data/uploads, and exam records
    /// in data/exams/&lt;examDataId&gt;. A token is "0!U$&lt;host:port&gt;/&lt;id&gt;", and any
    /// token is found by its last '/' segment.
    /// </summary>
    public class StorageServer
    {
        private readonly TcpListener _listener;
        private readonly string _filesFolder;
        private readonly string _uploadsFolder;
        private readonly string _examsFolder;

        public StorageServer(string address, string dataFolder)
        {
            var index = address.LastIndexOf(':');
            _listener = new TcpListener(IPAddress.Parse(address.Substring(0, index)), int.Parse(address.Substring(index + 1)));
            _filesFolder = Directory.CreateDirectory(Path.Combine(dataFolder, "files")).FullName;
            _uploadsFolder = Directory.CreateDirectory(Path.Combine(dataFolder, "uploads")).FullName;
            _examsFolder = Directory.CreateDirectory(Path.Combine(dataFolder, "exams")).FullName;
        }

        /// <summary>
        /// The "host:port" that the server listens on, once started.
        /// </summary>
        public string Address { get; private set; }

        public static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("usage: StorageServer <host:port> <data folder>");
                Environment.Exit(2);
            }

            var server = new StorageServer(args[0], args[1]);
            server.Start();
            Logger.WriteLineInfo("Storage server listening on " + server.Address);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            Address = _listener.LocalEndpoint.ToString();
            Task.Run(Accept);
        }

        public void Stop()
        {
            _listener.Stop();
        }

        private async Task Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }

                _ = Task.Run(() => Serve(client));
            }
        }

        /// <summary>
        /// Answers the requests of one connection in turn; the blocks of a StoreFileRequest file
        /// are gathered per connection.
        /// </summary>
        private void Serve(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                string blockFilePath = null;
                try
                {
                    Message request;
                    while ((request = MessageFrame.Read(stream, out var token)) != null)
                    {
                        Message reply;
                        try
                        {
                            reply = Handle(request, ref blockFilePath);
                        }
                        catch (Exception e)
                        {
                            Logger.WriteLineWarn($"{request.Tag} failed: {e.Message}");
                            reply = new ErrorResult {ResultCode = 1, Description = e.Message};
                        }

                        MessageFrame.Write(stream, token, reply);
                    }
                }
                catch (IOException)
                {
                    // The client went away.
                }
            }
        }

        private Message Handle(Message request, ref string blockFilePath)
        {
            switch (request)
            {
                case StoreFileRequest store when store.Count == 0:
                    return new StoreFileSuccess {FileToken = StoreFile(store.FileData.ToArray())};
                case StoreFileRequest block:
                    if (block.Index == 0)
                    {
                        blockFilePath = Path.Combine(_uploadsFolder, IdHelper.Generate<string>());
                        File.WriteAllBytes(blockFilePath, Array.Empty<byte>());
                    }

                    using (var file = new FileStream(blockFilePath, FileMode.Append))
                    {
                        BufferSaver.Save(block.FileData, file);
                    }

                    return new StoreFileSuccess {FileToken = block.Index == block.Count - 1 ? MoveToFiles(blockFilePath) : null};
                case UploadStoreFileRequest upload:
                    return new UploadStoreFileResult {ClientUploadStorageFileInfoMessage = Upload(upload.ClientUploadStorageFileInfoMessage)};
                case DownloadStorageFileRequest download:
                    using (var file = File.OpenRead(FindFile(download.FileToken)))
                    {
                        var data = new byte[Math.Max(0, Math.Min(download.BlockSize, file.Length - download.FilePosition))];
                        file.Position = download.FilePosition;
                        file.ReadExactly(data);
                        return new DownloadStorageFileResult {FileData = new ByteBuffer(data), FileSize = file.Length};
                    }
                case DownloadStorageFileByExamDataIdRequest exam:
                    var examData = File.ReadAllBytes(Path.Combine(_examsFolder, exam.ExamDataId));
                    return new DownloadStorageFileResult {FileData = new ByteBuffer(examData), FileSize = examData.Length};
                case GetFilesRequest files:
                    return new GetFilesSuccess {FileDatas = files.FileTokens.Select(t => (IBuffer)new ByteBuffer(File.ReadAllBytes(FindFile(t)))).ToList()};
                default:
                    throw new NotSupportedException("Unknown request " + request.Tag);
            }
        }

        /// <summary>
        /// Writes one block of a resumable upload at its position; the last block checks the MD5
        /// of the whole file and stores it.
        /// </summary>
        private ClientUploadStorageFileInfoMessage Upload(ClientUploadStorageFileInfoMessage info)
        {
            if (string.IsNullOrEmpty(info.Id))
            {
                info.Id = IdHelper.Generate<string>();
                info.CacheFileName = info.Id + ".cache";
            }

            var cachePath = Path.Combine(_uploadsFolder, info.CacheFileName);
            using (var file = new FileStream(cachePath, FileMode.OpenOrCreate))
            {
                file.Position = info.FilePosition;
                BufferSaver.Save(info.FileData, file);
                info.FilePosition = (int)file.Position;
            }

            info.FileData = null;
            if (info.FilePosition >= info.FileSize)
            {
                using (var file = File.OpenRead(cachePath))
                {
                    if (MD5.GetHashString(file) != info.FileMd5)
                    {
                        throw new InvalidDataException("MD5 of upload " + info.Id + " does not match");
                    }
                }

                info.FileToken = MoveToFiles(cachePath);
            }

            return info;
        }

        private string StoreFile(byte[] data)
        {
            var id = IdHelper.Generate<string>();
            File.WriteAllBytes(Path.Combine(_filesFolder, id), data);
            return MakeToken(id);
        }

        private string MoveToFiles(string path)
        {
            var id = IdHelper.Generate<string>();
            File.Move(path, Path.Combine(_filesFolder, id));
            return MakeToken(id);
        }

        private string MakeToken(string id)
        {
            return $"{(int)StorageType.DefaultStorage}!U${Address}/{id}";
        }

        private string FindFile(string fileToken)
        {
            var path = Path.Combine(_filesFolder, fileToken.Substring(fileToken.LastIndexOf('/') + 1));
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("Unknown file token " + fileToken);
            }

            return path;
        }
    }
}
