/*
 * Runs the storage client end to end against a local storage server. A class fixture starts one
 * server on a loopback port with a temporary data folder. Each test instance points StorageHelper
 * at that server with its own cache folder, then uploads and downloads through the TcpCreator it
 * gets back. The tests cover plain and resumable uploads, whole and ranged downloads into memory
 * or onto disk, resuming from a partial .tmp file, cancellation, lookups by exam data id, batch
 * fetches, and the errors from a missing server, a silent server and an unknown token.
 * StorageHelper.InitStorage sets configuration that later helper calls depend on, so the
 * constructor runs it before any other helper call, and one test calls it again partway through.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Alsaren.IUS.Common.IO;
using Alsaren.IUS.Common.Network.Tcp;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Common.Storage.Download;
using Alsaren.vCloud.Common.Storage.Upload;
using Alsaren.vCloud.Protocol.Infrastructures;
using Xunit;

namespace Alsaren.vCloud.Common.Storage.Tests
{
    /// <summary>
    /// Starts the storage server stand-in on a free port of 127.0.0.1 with a data folder of its own.
    /// </summary>
    public sealed class StorageServerFixture : IDisposable
    {
        public StorageServerFixture()
        {
            // CreateTempSubdirectory makes a new, uniquely named folder under the temp path, so
            // separate runs do not share a folder; the server keeps its files in the "data" child,
            // which the exam test also writes into directly.
            Folder = Directory.CreateTempSubdirectory("storage-test").FullName;
            // Port 0 lets the OS choose a free port; the tests read the resulting address back
            // through Server.Address.
            Server = new StorageServer.StorageServer("127.0.0.1:0", Path.Combine(Folder, "data"));
            Server.Start();
        }

        public string Folder { get; }

        public StorageServer.StorageServer Server { get; }

        public void Dispose()
        {
            // The server is stopped before the folder is deleted; the recursive delete also
            // removes every per-test cache folder and download path, because all of them live
            // under Folder.
            Server.Stop();
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>
    /// One fixture, and so one server and data folder, is shared by every test in the class; xunit
    /// creates a new instance of this class for each test, so each test gets its own cache folder.
    /// </summary>
    public class StorageServerTests : IClassFixture<StorageServerFixture>
    {
        /// <summary>
        /// The test sizes are built from this 4 MiB figure: values just past a multiple of it force
        /// transfers of several blocks ending in a short one.
        /// </summary>
        private const int BlockSize = 4 * 1024 * 1024;
        private readonly StorageServerFixture _fixture;
        private readonly string _cacheFolder;
        private readonly TcpCreator _creator;

        public StorageServerTests(StorageServerFixture fixture)
        {
            _fixture = fixture;
            // A new GUID per instance keeps cache folders apart, so the *.tmp check in the
            // in-memory download test sees only files from its own test.
            _cacheFolder = Path.Combine(fixture.Folder, "cache-" + Guid.NewGuid().ToString("N"));
            // InitStorage replaces the shared storage settings, so it must run before
            // GetTcpCreater, whose connector then targets the fixture server's address.
            StorageHelper.InitStorage(new DefaultStorageRealize(_cacheFolder, fixture.Server.Address));
            _creator = StorageHelper.GetTcpCreater();
        }

        /// <summary>
        /// Seeding Random with the size makes the bytes repeatable for a given size, so two calls
        /// with the same size, as in the repeated-upload test, produce identical data.
        /// </summary>
        internal static byte[] Content(int size)
        {
            var data = new byte[size];
            new Random(size).NextBytes(data);
            return data;
        }

        /// <summary>
        /// Copies any IBuffer, whether it holds bytes in memory or in a file, into a plain array
        /// through BufferSaver so assertions can compare contents.
        /// </summary>
        private static byte[] Bytes(IBuffer buffer)
        {
            using var stream = new MemoryStream();
            BufferSaver.Save(buffer, stream);
            return stream.ToArray();
        }

        private string NewPath(string name)
        {
            // Each path gets its own GUID-named subfolder, which is not created here; callers that
            // write a file there first create the folder themselves.
            return Path.Combine(_fixture.Folder, Guid.NewGuid().ToString("N"), name);
        }

        /// <summary>
        /// Makes path a file one byte longer than int.MaxValue that takes no room on disk.
        /// </summary>
        internal static string SparseFile(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using var stream = File.Create(path);
            // int.MaxValue + 1L is 2147483648, one past the largest int; SetLength extends the
            // file without writing data, and the upload tests expect an OverflowException for this
            // length.
            stream.SetLength(int.MaxValue + 1L);
            return path;
        }

        /// <summary>
        /// Sizes cover less than one block, exactly two blocks, and two blocks plus a 1000-byte
        /// tail; without an account argument the token is expected to be "0!U$", then the server
        /// address, then "/" and a value.
        /// </summary>
        [Theory]
        [InlineData(1000)]
        [InlineData(2 * BlockSize)]
        [InlineData(2 * BlockSize + 1000)]
        public void PlainUpload_OneRequestOrBlocks_DownloadsSameBytes(int size)
        {
            var data = Content(size);

            var token = StorageHelper.UploadFile(_creator, data);

            Assert.StartsWith("0!U$" + _fixture.Server.Address + "/", token);
            Assert.Equal(data, Bytes(StorageHelper.GetFile(_creator, token)));
        }

        /// <summary>
        /// Both sizes, 1 and BlockSize + 1, end in a block holding a single byte, which checks that
        /// the resumable path sends that last byte.
        /// </summary>
        [Theory]
        [InlineData(1)]
        [InlineData(BlockSize + 1)]
        public void ResumableUpload_OfBytes_SendsTheLastByte(int size)
        {
            var data = Content(size);

            var token = StorageHelper.UploadFile(_creator, data, "account-1");

            Assert.NotNull(token);
            Assert.Equal(data, Bytes(StorageHelper.GetFile(_creator, token)));
        }

        [Fact]
        public void ResumableUpload_OfFileOnDisk_WithShortTailBlocks()
        {
            // 6 MiB is one full 4 MiB block plus a 2 MiB tail, read from a file on disk rather
            // than from memory; the progress callback must report exactly 1 last.
            var data = Content(6 * 1024 * 1024);
            var path = NewPath("source.bin");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
            var progress = new List<double>();

            var token = StorageHelper.UploadFile(_creator, path, "account-1", progress.Add);

            Assert.Equal(data, Bytes(StorageHelper.GetFile(_creator, token)));
            Assert.Equal(1, progress.Last());
            // A file one byte past int range must be rejected with OverflowException.
            Assert.Throws<OverflowException>(() => StorageHelper.UploadFile(_creator, SparseFile(NewPath("big.bin")), "account-1"));
        }

        [Fact]
        public async Task ResumableUploadAsync_SameBytesTwice_GivesSameToken()
        {
            // Content seeded by the same size gives identical bytes, and the second upload of them
            // is expected to return a token equal to the first.
            var data = Content(BlockSize + 1);

            var token = await StorageHelper.UploadFileAsync(_creator, data, "account-1");
            var again = await StorageHelper.UploadFileAsync(_creator, data, "account-1");

            Assert.Equal(token, again);
            Assert.Equal(data, Bytes(await StorageHelper.GetFileAsync(_creator, token)));
        }

        [Fact]
        public async Task GetFileIntoMemory_LargeFileComesFromCacheFolder_AndNeedsOne()
        {
            // The two-block file is expected back as a FileBuffer written into the cache folder as
            // a *.tmp file, while the 1000-byte file is not.
            var data = Content(BlockSize * 2 + 5);
            var small = Content(1000);
            var token = StorageHelper.UploadFile(_creator, data);
            var smallToken = StorageHelper.UploadFile(_creator, small);

            var buffer = StorageHelper.GetFile(_creator, token);
            var bufferAsync = await StorageHelper.GetFileAsync(_creator, token);

            Assert.IsType<FileBuffer>(buffer);
            Assert.All(new[] {buffer, bufferAsync}, b => Assert.Equal(data, Bytes(b)));
            Assert.NotEmpty(Directory.GetFiles(_cacheFolder, "*.tmp"));
            // The range arguments match C# ranges with an exclusive end: 100 to 600 yields 500
            // bytes, and the large-file range lies wholly inside the second block, so the offset
            // must be carried past the first block.
            Assert.Equal(small[100..600], Bytes(StorageHelper.GetFile(_creator, smallToken, 100, 600)));
            Assert.Equal(small[100..600], Bytes(await StorageHelper.GetFileAsync(_creator, smallToken, 100, 600)));
            Assert.Equal(data[(BlockSize + 10)..(BlockSize + 1010)], Bytes(StorageHelper.GetFile(_creator, token, BlockSize + 10, BlockSize + 1010)));
            Assert.Equal(data[(BlockSize + 10)..(BlockSize + 1010)], Bytes(await StorageHelper.GetFileAsync(_creator, token, BlockSize + 10, BlockSize + 1010)));

            // With a null cache folder, large downloads fail with a message naming it, while small
            // ones still come back as an in-memory ByteBuffer.
            StorageHelper.InitStorage(new DefaultStorageRealize(null, _fixture.Server.Address));
            var error = Assert.Throws<Exception>(() => StorageHelper.GetFile(_creator, token));
            Assert.Contains("cacheFolder is null", error.Message);
            Assert.IsType<ByteBuffer>(StorageHelper.GetFile(_creator, smallToken));
        }

        [Fact]
        public async Task GetFileToPath_SyncAsyncAndFromSrcStorage_ResumeAPartialTmp()
        {
            var data = Content(BlockSize + 777);
            var token = StorageHelper.UploadFile(_creator, data);
            var path = NewPath("download.bin");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // A .tmp named after the token value and holding the first 1000 bytes is placed beside
            // the target; the download must carry on from it and still yield all BlockSize + 777
            // bytes.
            File.WriteAllBytes(Path.Combine(Path.GetDirectoryName(path), token.GetFileTokenValue() + ".tmp"), data.Take(1000).ToArray());

            StorageHelper.GetFile(_creator, token, path);
            Assert.Equal(data, File.ReadAllBytes(path));

            var asyncPath = NewPath("async.bin");
            Directory.CreateDirectory(Path.GetDirectoryName(asyncPath));
            File.WriteAllBytes(Path.Combine(Path.GetDirectoryName(asyncPath), token.GetFileTokenValue() + ".tmp"), data.Take(1000).ToArray());
            await StorageHelper.GetFileAsync(_creator, token, asyncPath);
            Assert.Equal(data, File.ReadAllBytes(asyncPath));

            var srcPath = NewPath("src.bin");
            // No folder or .tmp is prepared for this path; the call is expected to write the whole
            // file itself.
            StorageHelper.GetFileFromSrcStorageFile(_creator, token, srcPath);
            Assert.Equal(data, File.ReadAllBytes(srcPath));
        }

        [Fact]
        public async Task GetFileToPath_Cancelled_SyncKeepsTmpAsyncDeletesIt()
        {
            var token = StorageHelper.UploadFile(_creator, Content(100));
            // The source is cancelled before any call, so both downloads stop at once; the sync
            // form throws "Process canceled" and keeps the .tmp, while the async form removes it,
            // and neither leaves the target file.
            var cancel = new CancellationTokenSource();
            cancel.Cancel();
            var path = NewPath("cancelled.bin");
            var tmp = Path.Combine(Path.GetDirectoryName(path), token.GetFileTokenValue() + ".tmp");

            var error = Assert.Throws<InvalidOperationException>(() => StorageHelper.GetFile(_creator, token, path, null, cancel));
            Assert.Equal("Process canceled", error.Message);
            Assert.True(File.Exists(tmp));

            await Assert.ThrowsAsync<InvalidOperationException>(() => StorageHelper.GetFileAsync(_creator, token, path, null, cancel));
            Assert.False(File.Exists(tmp));
            Assert.False(File.Exists(path));
        }

        [Fact]
        public async Task GetFileByExamDataId_AllFourCalls_UnknownIdGivesEmptyBuffer()
        {
            var data = Content(3000);
            // Exam-data lookups read files under data/exams/<id> on the server, so the test writes
            // one straight into the fixture's data folder.
            File.WriteAllBytes(Path.Combine(_fixture.Folder, "data", "exams", "exam-7"), data);

            Assert.Equal(data, Bytes(StorageHelper.GetFileByExamdataId(_creator, "exam-7")));
            Assert.Equal(data, Bytes(StorageHelper.GetFileFirstImageByExamDataId(_creator, "exam-7")));
            Assert.Equal(data, Bytes(await StorageHelper.GetFileFirstImageByExamDataIdAsync(_creator, "exam-7")));
            Assert.Equal(data, Bytes(await StorageHelper.GetFileByExamDataIdAsync(_creator, "exam-7")));
            // An unknown exam id yields an empty buffer rather than an exception.
            Assert.Empty(Bytes(StorageHelper.GetFileByExamdataId(_creator, "exam-unknown")));
        }

        [Fact]
        public void GetFiles_InOrder_AndUnknownTokenFailsAll()
        {
            var first = Content(10);
            var second = Content(20000);
            var tokens = new List<string> {StorageHelper.UploadFile(_creator, first), StorageHelper.UploadFile(_creator, second)};

            // Results come back in the same order as the tokens, whatever their sizes.
            Assert.Equal(new[] {first, second}, StorageHelper.GetFiles(_creator, tokens).ToArray());

            // A single unknown token makes the whole batch throw instead of returning partial
            // results.
            tokens.Add("no-such-file");
            var error = Assert.Throws<InvalidOperationException>(() => StorageHelper.GetFiles(_creator, tokens));
            Assert.Contains("Unknown file token", error.Message);
        }

        [Fact]
        public void UploadHelper_DefaultStorage_TokenDownloadsThroughDownloadHelper()
        {
            var data = Content(BlockSize + 1);
            var source = NewPath("upload.bin");
            Directory.CreateDirectory(Path.GetDirectoryName(source));
            File.WriteAllBytes(source, data);
            // This path goes through UploadHelper with a DefaultStorage StorageInfo and back
            // through DownloadHelper, which takes only the token; the partial .tmp is named by
            // FileTokenInfo.TokenId and holds 99 bytes to resume from.
            var storageInfo = new StorageInfo {StorageType = StorageType.DefaultStorage, Url = _fixture.Server.Address};

            var token = UploadHelper.UploadFile(storageInfo, source, "account-1");
            var target = NewPath("downloaded.bin");
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.WriteAllBytes(Path.Combine(Path.GetDirectoryName(target), new FileTokenInfo(token).TokenId + ".tmp"), data.Take(99).ToArray());
            DownloadHelper.GetFile(token, target);

            Assert.Equal(data, File.ReadAllBytes(target));
            Assert.Throws<OverflowException>(() => UploadHelper.UploadFile(storageInfo, SparseFile(NewPath("big.bin")), "account-1"));
        }

        [Fact]
        public async Task MissingServerSilentServerAndUnknownToken_GiveTheLibrarysErrors()
        {
            // Binding port 0 and then stopping the listener leaves a known loopback address with
            // nothing listening on it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var closed = new TcpCreator(listener.LocalEndpoint.ToString());
            listener.Stop();

            // A missing server gives a fixed "Store file failed." message on upload and an
            // Exception mentioning offline on download; a running server with an unknown token
            // gives a third error.
            Assert.Equal("Store file failed.", Assert.Throws<InvalidOperationException>(() => StorageHelper.UploadFile(closed, Content(5))).Message);
            Assert.Contains("offline", Assert.Throws<Exception>(() => StorageHelper.GetFile(closed, "abc")).Message);
            Assert.Contains("Unknown file token", Assert.Throws<InvalidOperationException>(() => StorageHelper.GetFile(_creator, "abc")).Message);

            // This listener accepts connections but never replies; both async calls must still
            // throw, and the stopwatch checks that together they finish within 10 seconds.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            var silentCreator = new TcpCreator(silent.LocalEndpoint.ToString());
            var watch = Stopwatch.StartNew();
            await Assert.ThrowsAsync<InvalidOperationException>(() => StorageHelper.GetFileAsync(silentCreator, "abc", null, null, 1000));
            await Assert.ThrowsAsync<InvalidOperationException>(() => StorageHelper.GetFileAsync(silentCreator, "abc", 0, 10, null, null, 1000));
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), watch.Elapsed.ToString());
            silent.Stop();
        }
    }
}
