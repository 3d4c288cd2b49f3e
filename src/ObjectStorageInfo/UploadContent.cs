/*
 * Wraps a file opened for shared reading, or a byte array, as HttpContent. The content writes
 * itself to the request stream in 2 MB pieces and raises ProgressChanged with integer percentages.
 * Both constructors set Content-Type and Content-Length from the source, and the file form picks
 * the MIME type by extension through HttpClientHelper. Disposing the content closes the underlying
 * stream and drops event subscribers.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
namespace Alsaren.vCloud.Common.Storage.ObjectStorageInfo
{
    public class UploadContent : HttpContent
    {
        #region Private Fields

        private const int ChunkSize = 2 * 1024 * 1024; // 2MB
        private readonly Stream _uploadStream;
        private readonly long _fileSize;

        #endregion

        #region Public Events

        public event EventHandler<int> ProgressChanged;

        #endregion

        #region Public Constructors

        public UploadContent(string filePath)
        {
            // A blank or missing path throws a plain Exception before any stream is opened.
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                throw new Exception("UploadFile not find");
            }

            var fileName = Path.GetFileName(filePath);
            // FileShare.ReadWrite lets other handles keep writing, while the length is captured
            // once, here.
            _uploadStream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

            // The extension keeps its dot: "scan.jpg" gives ".jpg", and a name without a dot
            // passes an empty string.
            var dotIndex = fileName.LastIndexOf(".");
            var fileExt = dotIndex >= 0 ? fileName.Substring(dotIndex) : string.Empty;
            var mimeType = HttpClientHelper.GetMimeType(fileExt);

            Headers.ContentType = MediaTypeHeaderValue.Parse(mimeType);
            Headers.ContentLength = _uploadStream.Length;
            _fileSize = _uploadStream.Length;
        }

        public UploadContent(byte[] fileData, MediaTypeHeaderValue mediaTypeHeaderValue)
        {
            if (fileData == null || fileData.Length == 0)
            {
                throw new Exception("FileData is empty");
            }

            // Reads straight from the caller's array.
            _uploadStream = new MemoryStream(fileData);

            Headers.ContentType = mediaTypeHeaderValue;
            Headers.ContentLength = _uploadStream.Length;
            _fileSize = _uploadStream.Length;
        }

        #endregion

        #region Protected & Private Methods

        /// <summary>
        /// Reads sequentially from the stream's current position; offset only counts pieces.
        /// Example: a 5,242,880-byte source is written as 2 MB, 2 MB and 1 MB pieces, reporting 0,
        /// 40 and 80, then 100.
        /// </summary>
        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context)
        {
            var offset = 0L;
            while (offset < _uploadStream.Length)
            {
                var dataToWrite = new byte[Math.Min(ChunkSize, _uploadStream.Length - offset)];
                await _uploadStream.ReadAsync(dataToWrite, 0, dataToWrite.Length);
                await stream.WriteAsync(dataToWrite, 0, dataToWrite.Length);
                OnProgressChanged((int)(100.0 * offset / _uploadStream.Length));
                offset += ChunkSize;
            }

            OnProgressChanged(100);
        }

        /// <summary>
        /// Compares the size captured at construction with a size obtained elsewhere.
        /// </summary>
        public bool CompareFileSizes(long webFileSize)
        {
            return _fileSize == webFileSize;
        }

        /// <summary>
        /// Reporting the length up front lets HttpClient send a Content-Length header.
        /// </summary>
        protected override bool TryComputeLength(out long length)
        {
            length = _uploadStream.Length;
            return true;
        }

        private void OnProgressChanged(int progress)
        {
            ProgressChanged?.Invoke(this, progress);
        }

        /// <summary>
        /// Overrides HttpContent's dispose, so the file is closed however the content is disposed,
        /// including by the request message that carries it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            _uploadStream.Close();
            // Clearing the event releases handlers such as the lambda UploadFile attaches.
            ProgressChanged = null;
        }

        #endregion
    }
}
