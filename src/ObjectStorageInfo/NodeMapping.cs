/*
 * Keeps a process-wide table from each form of a storage node URL (Inner, Default, CDN) to that
 * node's StorageNodeInfo, and rewrites URLs between the forms. NodeMappingInilization fills the
 * table from config items. Each mapping method finds a registered form contained in a URL and
 * substitutes the requested form. Before initialization, or for a URL containing no registered
 * form, the URL comes back unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using Alsaren.IUS.Common.Log;

namespace Alsaren.vCloud.Common.Storage.ObjectStorageInfo
{
    public static class NodeMapping
    {
        #region Private Fields

        /// <summary>
        /// Shared by all callers; the code here only ever adds to it.
        /// </summary>
        private static Dictionary<string, StorageNodeInfo> _storageNodeInfos = new Dictionary<string, StorageNodeInfo>();

        #endregion

        #region Public Methods

        public static void NodeMappingInilization(IList<StorageNodeItem> storageNodes)
        {
            if (storageNodes == null)
            {
                return;
            }

            foreach (var storageNodeItem in storageNodes)
            {
                var storageNodeInfo = storageNodeItem.StorageNodeInfo;
                if (storageNodeInfo != null)
                {
                    // A value already registered keeps its first node, so repeated initialization
                    // adds only unseen values. A null Default, CDN or Inner makes ContainsKey
                    // throw ArgumentNullException.
                    if (!_storageNodeInfos.ContainsKey(storageNodeInfo.Default))
                    {
                        _storageNodeInfos.Add(storageNodeInfo.Default, storageNodeInfo);
                    }
                    if (!_storageNodeInfos.ContainsKey(storageNodeInfo.CDN))
                    {
                        _storageNodeInfos.Add(storageNodeInfo.CDN, storageNodeInfo);
                    }
                    if (!_storageNodeInfos.ContainsKey(storageNodeInfo.Inner))
                    {
                        _storageNodeInfos.Add(storageNodeInfo.Inner, storageNodeInfo);
                    }
                }
            }
        }

        public static string DoCDNMapping(string url)
        {
            // The first matching key follows the dictionary's enumeration order, which matters
            // when one registered value is a substring of another. Replace swaps every occurrence.
            // Example: a URL containing a node's Inner value gets that part replaced by the same
            // node's CDN value.
            var key = _storageNodeInfos.Keys.FirstOrDefault(x => url.Contains(x));
            if (key != null)
            {
                var newUrl = url.Replace(key, _storageNodeInfos[key].CDN);
                Logger.WriteLineInfo($"Inner/Default url:{url}=> CDN url:{newUrl}");
                return newUrl;
            }

            return url;
        }

        public static string DoInnerMapping(string url)
        {
            var key = _storageNodeInfos.Keys.FirstOrDefault(x => url.Contains(x));
            if (key != null)
            {
                url = url.Replace(key, _storageNodeInfos[key].Inner);
            }

            return url;
        }

        public static string DoDefaultMapping(string url)
        {
            var key = _storageNodeInfos.Keys.FirstOrDefault(x => url.Contains(x));
            if (key != null)
            {
                url = url.Replace(key, _storageNodeInfos[key].Default);
            }

            return url;
        }

        #endregion
    }
}
