/*
 * A queued entry paired with the HttpResponseMessage it received.
 */
using System.Net.Http;

namespace Alsaren.vCloud.Common.Storage.ObjectStorageInfo
{
    public class QueueWorkItem : QueueRequestBase
    {
        #region Public Properties

        public HttpResponseMessage Response { get; set; }

        #endregion
    }
}
