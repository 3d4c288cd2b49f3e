/*
 * Adds to a queued entry the HttpRequestMessage to send and callbacks for a completed
 * QueueWorkItem or a thrown exception.
 */
using System;
using System.Net.Http;

namespace Alsaren.vCloud.Common.Storage.ObjectStorageInfo
{
    public class QueueRequestEntity : QueueRequestBase
    {
        #region Public Properties

        public HttpRequestMessage Request { get; set; }

        public Action<QueueWorkItem> CompleteWorker { get; set; }

        public Action<Exception> ExceptionWorker { get; set; }

        #endregion
    }
}
