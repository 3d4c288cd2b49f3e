/*
 * Tests the object-storage path against a real nginx process. One fixture per test class starts
 * nginx on a free loopback port under its own prefix folder, seeds and reads objects directly in
 * that folder, and kills nginx and deletes the folder when the class is done. Each test works in a
 * private subfolder. The tests check UploadHelper and DownloadHelper, ObjectStorageSingle's
 * single-file transfers and UploadContent against the bytes on disk. Content and SparseFile are
 * taken from StorageServerTests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Alsaren.IUS.Common.Utilities;
using Alsaren.vCloud.Common.Storage.Download;
using Alsaren.vCloud.Common.Storage.ObjectStorageInfo;
using Alsaren.vCloud.Common.Storage.Upload;
using Alsaren.vCloud.Protocol.Infrastructures;
using Xunit;

namespace Alsaren.vCloud.Common.Storage.Tests
{
    /// <summary>
    /// Runs nginx with stubs/nginx/nginx.conf on a free port of 127.0.0.1, its objects in a folder
    /// of this run's own.
    /// </summary>
    public sealed class NginxFixture : IDisposable
    {
        private readonly Process _nginx;

        public NginxFixture()
        {
            // Port 0 lets the OS choose a free port; the listener is stopped at once so that nginx
            // can bind the same host:port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Host = listener.LocalEndpoint.ToString();
            listener.Stop();
            Prefix = Directory.CreateTempSubdirectory("nginx-test").FullName;
            Directory.CreateDirectory(Path.Combine(Prefix, "objects"));
            var config = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "stubs", "nginx", "nginx.conf");
            File.WriteAllText(Path.Combine(Prefix, "nginx.conf"), File.ReadAllText(config).Replace("127.0.0.1:8090", Host));
            // -p makes relative paths in the config resolve under Prefix, -c selects the rewritten
            // copy, and -e stderr sends nginx's error log to standard error.
            _nginx = Process.Start("nginx", new[] {"-p", Prefix + "/", "-c", Path.Combine(Prefix, "nginx.conf"), "-e", "stderr"});
            // Tries up to 100 connects, 50 ms apart (about 5 seconds), and returns on the first
            // TCP connection that succeeds; if none succeeds it throws.
            for (var i = 0; i < 100; i++)
            {
                try
                {
                    using var client = new TcpClient("127.0.0.1", int.Parse(Host.Split(':')[1]));
                    return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(50);
                }
            }

            throw new InvalidOperationException("nginx did not start");
        }

        public string Host { get; }

        public string Prefix { get; }

        public string Bucket => $"http://{Host}/bucket/";

        public string Put(string name, byte[] data)
        {
            var path = Path.Combine(Prefix, "objects", "bucket", name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
            return Bucket + name;
        }

        /// <summary>
        /// Reads the object from the same folder that Put writes to, so uploads are checked on disk
        /// rather than through HTTP.
        /// </summary>
        public byte[] Stored(string name)
        {
            return File.ReadAllBytes(Path.Combine(Prefix, "objects", "bucket", name));
        }

        /// <summary>
        /// nginx is killed and awaited before Prefix is deleted, so the process holds no files
        /// there during the delete.
        /// </summary>
        public void Dispose()
        {
            _nginx.Kill();
            _nginx.WaitForExit();
            Directory.Delete(Prefix, true);
        }
    }

    public class ObjectStorageTests : IClassFixture<NginxFixture>
    {
        private readonly NginxFixture _nginx;
        private readonly string _folder;

        public ObjectStorageTests(NginxFixture nginx)
        {
            _nginx = nginx;
            // xUnit makes one instance per test, so each test gets its own folder inside Prefix,
            // which goes away when the fixture deletes Prefix.
            _folder = Path.Combine(nginx.Prefix, "local-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_folder);
        }

        private static byte[] Content(int size)
        {
            return StorageServerTests.Content(size);
        }

        [Fact]
        public void UploadHelper_UCloudStorage_StoresObjectAndGivesCdnOrPlainToken()
        {
            var data = Content(5 * 1024 * 1024);
            var source = Path.Combine(_folder, "source.bin");
            File.WriteAllBytes(source, data);
            var port = _nginx.Host.Split(':')[1];
            // Inner names inner.test, which is not the nginx host, while Default is the real host
            // and CDN is localhost on the same port. The config also carries a UserAgent product
            // and an X-Tenant request header.
            var storageInfo = new StorageInfo
            {
                StorageType = StorageType.UCloudStorage,
                Config = "{\"StorageUploadConfig\":{\"UrlBucket\":\"" + _nginx.Bucket + "\",\"Heads\":{\"UserAgent\":" +
                         "{\"ProductInfoHeaderValue\":{\"ProductName\":\"StorageTest\",\"Version\":\"1.0\"}}," +
                         "\"RequestHeads\":[{\"HeadKey\":\"X-Tenant\",\"HeadValue\":\"t1\"}]}}," +
                         "\"StorageNodeItems\":[{\"Name\":\"local\",\"StorageNodeInfo\":{\"Inner\":\"inner.test:" + port +
                         "\",\"Default\":\"" + _nginx.Host + "\",\"CDN\":\"localhost:" + port + "\"}}]}",
            };
            string signedName = null;
            // The assignment expression returns the name, so the signature is the name itself, and
            // signedName records which object name the upload chose.
            UploadHelper.GetAuthorization = name => signedName = name;
            NodeMapping.NodeMappingInilization(storageInfo.StorageNodeItems);

            // The first call leaves isReturnCDNUrl at its default; as the asserts expect, that
            // gives the CDN form, while false gives the bucket URL.
            var cdnToken = UploadHelper.UploadFile(storageInfo, source, "account-1");
            var plainToken = UploadHelper.UploadFile(storageInfo, source, "account-1", isReturnCDNUrl: false);

            // The expected name is the UTC time as yyyyMMdd_HH, an underscore, the lowercase hex
            // MD5 of the content, then .dat.
            var name = $"{DateTime.UtcNow:yyyyMMdd_HH}_{MD5.GetHashString(data)}.dat";
            Assert.Equal(name, signedName);
            Assert.Equal(data, _nginx.Stored(name));
            // The tokens start with 1!U$, where 1 is StorageType.UCloudStorage. They differ only
            // in host: localhost:port for CDN, and the fixture's host for the plain token.
            Assert.Equal($"1!U$http://localhost:{port}/bucket/{name}", cdnToken);
            Assert.Equal("1!U$" + _nginx.Bucket + name, plainToken);
        }

        [Fact]
        public void DownloadHelper_ObjectToken_WritesTheObjectToPath_ProgressEndsAtOne()
        {
            // 3 MiB plus 17 bytes, so the size doesn't fall on a MiB boundary.
            var data = Content(3 * 1024 * 1024 + 17);
            var url = _nginx.Put("download.dat", data);
            var target = Path.Combine(_folder, "download.bin");

            var progress = new List<double>();
            // The object token is 1!U$ followed by the object's URL. Progress arrives as
            // fractions, and the last value reported must be exactly 1.
            DownloadHelper.GetFile("1!U$" + url, target, progress.Add);

            Assert.Equal(data, File.ReadAllBytes(target));
            Assert.Equal(1, progress.Last());
        }

        [Fact]
        public void DownloadFile_WholeResumedKeptAndFailures()
        {
            var data = Content(5 * 1024 * 1024 + 3);
            var url = _nginx.Put("whole.dat", data);
            var storage = ObjectStorageSingle.Instance;

            var whole = Path.Combine(_folder, "whole.bin");
            Assert.True(storage.DownloadFile(whole, url));
            Assert.Equal(data, File.ReadAllBytes(whole));

            var resumed = Path.Combine(_folder, "resumed.bin");
            // A .tmp file next to the target, holding the first 1000 bytes, stands as a partial
            // download that the call is expected to complete.
            File.WriteAllBytes(resumed + ".tmp", data[..1000]);
            Assert.True(storage.DownloadFile(resumed, url));
            Assert.Equal(data, File.ReadAllBytes(resumed));

            // The target already has the right length but holds only zeros. The asserts expect it
            // to be left as it is and still reported as success.
            var kept = new byte[data.Length];
            File.WriteAllBytes(whole, kept);
            Assert.True(storage.DownloadFile(whole, url));
            Assert.Equal(kept, File.ReadAllBytes(whole));

            // An object nginx doesn't have and an empty URL are both expected to give false rather
            // than throw.
            Assert.False(storage.DownloadFile(Path.Combine(_folder, "missing.bin"), _nginx.Bucket + "missing.dat"));
            Assert.False(storage.DownloadFile(Path.Combine(_folder, "empty.bin"), ""));
        }

        [Fact]
        public void UploadFile_PutsBytes_SkipsSameLength_RejectsEmpty()
        {
            var data = Content(2 * 1024 * 1024 + 9);
            var url = _nginx.Bucket + "put.dat";
            var media = MediaTypeHeaderValue.Parse("application/octet-stream");
            var heads = new System.Collections.Generic.Dictionary<string, string> {{"Authorization", "sig"}};
            var storage = ObjectStorageSingle.Instance;

            Assert.True(storage.UploadFile(data, media, url, heads, new ProductInfoHeaderValue("StorageTest", "1.0")));
            Assert.Equal(data, _nginx.Stored("put.dat"));

            // A zero-filled array of the same length is expected to be skipped: the call gives
            // true and the stored object keeps the first bytes.
            Assert.True(storage.UploadFile(new byte[data.Length], media, url, heads, null));
            Assert.Equal(data, _nginx.Stored("put.dat"));

            // Assert.Throws matches the exact type, so a subclass of Exception would fail this
            // check.
            Assert.Throws<Exception>(() => storage.UploadFile(new byte[0], media, url, heads, null));
        }

        [Fact]
        public async Task UploadContent_TypeFromExtension_PutStoresTheFile_ClosesIt_SendsOver2GiB()
        {
            var data = Content(2 * 1024 * 1024 + 100);
            var path = Path.Combine(_folder, "scan.png");
            File.WriteAllBytes(path, data);

            using var content = new UploadContent(path);
            using var request = new HttpRequestMessage(HttpMethod.Put, _nginx.Bucket + "scan.png") {Content = content};

            // The content type is expected to come from the .png extension.
            Assert.Equal("image/png", content.Headers.ContentType.MediaType);
            // Passing false makes ExecuteRequest set ConnectionClose, so this request asks the
            // server to close the connection.
            Assert.True(HttpClientHelper.ExecuteRequest(request, HttpClientHelper.GetBooleanResult, false));
            Assert.Equal(data, _nginx.Stored("scan.png"));
            // After the request is disposed, opening the file with FileShare.None throws if
            // UploadContent still holds a handle on it.
            request.Dispose();
            File.Open(path, FileMode.Open, FileAccess.Read, FileShare.None).Dispose();

            // The sparse file, over 2 GiB per the test name, is copied to Stream.Null. WaitAsync
            // throws after 60 seconds. Progress is in whole percent and must stay within 0 to 100
            // and end at 100.
            using var big = new UploadContent(StorageServerTests.SparseFile(Path.Combine(_folder, "big.bin")));
            var progress = new List<int>();
            big.ProgressChanged += (_, value) => progress.Add(value);
            await Task.Run(() => big.CopyToAsync(Stream.Null)).WaitAsync(TimeSpan.FromSeconds(60));
            Assert.Equal(100, progress.Last());
            Assert.All(progress, value => Assert.InRange(value, 0, 100));
        }
    }
}
