/*
 * Pushes one file through three upload-and-download round trips and prints, for each round, the
 * token, how many bytes came back and whether they equal the file. The first round uses
 * StorageHelper, initialised with a DefaultStorageRealize, through a TCP creator. The second uses
 * UploadHelper and DownloadHelper with a DefaultStorage StorageInfo. The third uses the same
 * helpers with an UCloudStorage StorageInfo whose JSON config is built from the bucket URL, after
 * NodeMapping and GetAuthorization are set.
 */
using System;
using System.IO;
using System.Linq;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Common.Storage.Download;
using Alsaren.vCloud.Common.Storage.ObjectStorageInfo;
using Alsaren.vCloud.Common.Storage.Upload;
using Alsaren.vCloud.Protocol.Infrastructures;

namespace Alsaren.vCloud.Common.Storage.Example
{
    /// <summary>
    /// Uploads one file to the storage server and to object storage, downloads each token back and
    /// tells whether the bytes match.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Any argument count other than three prints the usage and returns 2; a completed run
            // returns 0.
            if (args.Length != 3)
            {
                Console.WriteLine("usage: dotnet run --project example -- <storage host:port> <object-storage bucket URL> <file>");
                return 2;
            }

            var storageUrl = args[0];
            var bucketUrl = args[1];
            var filePath = args[2];
            // The whole file, read once, is the reference that every downloaded copy is compared
            // with.
            var data = File.ReadAllBytes(filePath);
            // A new, uniquely named temporary folder per run holds the cache and the downloaded
            // copies, so two runs share no files.
            var work = Directory.CreateTempSubdirectory("storage-example").FullName;

            // The storage server through StorageHelper, with a cache folder for files over 4 MiB.
            StorageHelper.InitStorage(new DefaultStorageRealize(Path.Combine(work, "cache"), storageUrl));
            var creator = StorageHelper.GetTcpCreater();
            var token = StorageHelper.UploadFile(creator, filePath, "example");
            using (var stream = new MemoryStream())
            {
                BufferSaver.Save(StorageHelper.GetFile(creator, token), stream);
                Report("StorageHelper", token, data, stream.ToArray());
            }

            // The storage server through UploadHelper and DownloadHelper.
            var serverInfo = new StorageInfo {StorageType = StorageType.DefaultStorage, Url = storageUrl};
            token = UploadHelper.UploadFile(serverInfo, filePath, "example");
            DownloadHelper.GetFile(token, Path.Combine(work, "server.bin"));
            Report("UploadHelper DefaultStorage", token, data, File.ReadAllBytes(Path.Combine(work, "server.bin")));

            // Object storage: the bucket's host is also reached as localhost, its CDN name here.
            var bucket = new Uri(bucketUrl);
            var objectInfo = new StorageInfo
            {
                StorageType = StorageType.UCloudStorage,
                Config = "{\"StorageUploadConfig\":{\"UrlBucket\":\"" + bucketUrl + "\"},\"StorageNodeItems\":[{\"Name\":\"local\"," +
                         "\"StorageNodeInfo\":{\"Inner\":\"" + bucket.Authority + "\",\"Default\":\"" + bucket.Authority +
                         "\",\"CDN\":\"localhost:" + bucket.Port + "\"}}]}",
            };
            NodeMapping.NodeMappingInilization(objectInfo.StorageNodeItems);
            // Each name is signed as "example-signature " plus that name; it is assigned before
            // the object upload on the next line.
            UploadHelper.GetAuthorization = fileName => "example-signature " + fileName;
            token = UploadHelper.UploadFile(objectInfo, filePath, "example");
            DownloadHelper.GetFile(token, Path.Combine(work, "object.bin"));
            Report("UploadHelper UCloudStorage", token, data, File.ReadAllBytes(Path.Combine(work, "object.bin")));

            Directory.Delete(work, true);
            return 0;
        }

        /// <summary>
        /// SequenceEqual compares element by element, so match is true only for equal lengths and
        /// equal bytes in the same order.
        /// </summary>
        private static void Report(string way, string token, byte[] sent, byte[] received)
        {
            Console.WriteLine($"{way}: token {token}, {received.Length} bytes back, match: {sent.SequenceEqual(received)}");
        }
    }
}
