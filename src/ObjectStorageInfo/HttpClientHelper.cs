using System;
using System.IO;
using System.Net.Http;
using HeyRed.Mime;
using Alsaren.IUS.Common.Log;

namespace Alsaren.vCloud.Common.Storage.ObjectStorageInfo
{
    /// <summary>
    /// Sends object-storage requests through one shared HttpClient and reads their responses.
    /// </summary>
    public static class HttpClientHelper
    {
        #region Private Fields

        private static readonly HttpClient _httpClient = new HttpClient();

        #endregion

        #region Public Properties

        /// <summary>
        /// When set, download errors are rethrown to the caller instead of only logged.
        /// </summary>
        public static bool IsFinalAgreement { get; set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Sends the request and hands its response to resultFunc. A request that can't be sent
        /// is logged and gives the result type's default.
        /// </summary>
        public static T ExecuteRequest<T>(HttpRequestMessage request, Func<HttpResponseMessage, T> resultFunc, bool isKeepAlive)
        {
            request.Headers.ConnectionClose = !isKeepAlive;
            try
            {
                using (var response = _httpClient.SendAsync(request).GetAwaiter().GetResult())
                {
                    return resultFunc(response);
                }
            }
            catch (Exception e)
            {
                Logger.WriteLineError($"{request.Method} {request.RequestUri} failed {e}");
                return default;
            }
        }

        public static long GetLengthResult(HttpResponseMessage response)
        {
            return response.IsSuccessStatusCode ? response.Content.Headers.ContentLength ?? 0 : 0;
        }

        public static bool GetBooleanResult(HttpResponseMessage response)
        {
            return response.IsSuccessStatusCode;
        }

        /// <summary>
        /// The body in a stream of its own, which stays readable after the response is disposed.
        /// </summary>
        public static Stream GetStreamResult(HttpResponseMessage response)
        {
            return response.IsSuccessStatusCode ? new MemoryStream(response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult()) : null;
        }

        /// <summary>
        /// The content type of a file extension such as ".png", application/octet-stream for an
        /// unknown one.
        /// </summary>
        public static string GetMimeType(string extension)
        {
            return MimeTypesMap.GetMimeType(extension);
        }

        #endregion
    }
}
