/*
 * Shared fields for queued transfer entries: the queue count and index, a progress callback and
 * the ObjectFileInfo being transferred.
 */
using System;

namespace Alsaren.vCloud.Common.Storage.ObjectStorageInfo
{
    public class QueueRequestBase
    {
        #region Public Properties

        public int QueueCount { get; set; }

        public int QueueIndex { get; set; }

        public Action<double> ProgressCallback { get; set; }

        public ObjectFileInfo FileInfo { get; set; }

        #endregion
    }
}
