/*
 * Checks the token-string helpers, FileTokenInfo parsing, StorageInfo settings read from a JSON
 * Config, and NodeMapping host rewriting, none of which need a running server. The assembly
 * attribute turns off parallel test execution for the whole test assembly. That matters because
 * StorageHelper.InitStorage and NodeMapping initialisation change shared state that tests in both
 * files depend on.
 */
using Alsaren.vCloud.Common.Storage;
using Alsaren.vCloud.Common.Storage.ObjectStorageInfo;
using Alsaren.vCloud.Common.Storage.Upload;
using Alsaren.vCloud.Protocol.Infrastructures;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Alsaren.vCloud.Common.Storage.Tests
{
    public class TokenAndConfigTests
    {
        [Fact]
        public void TokenConvertHelper_SplitsHostAndValueAndPrefixesStorageUrl()
        {
            StorageHelper.InitStorage(new DefaultStorageRealize(null, "127.0.0.1:9097"));

            // The host address is the part before the '/', or empty when there is none; the value
            // drops both the "0!U$" prefix and the host; GetTokenFullName replaces the token's own
            // host with the configured address.
            Assert.Equal("host:80", "host:80/abc".GetFileTokenHostAddress());
            Assert.Equal(string.Empty, "abc".GetFileTokenHostAddress());
            Assert.Equal("abc", "0!U$host:80/abc".GetFileTokenValue());
            Assert.Equal("abc", "abc".GetFileTokenValue());
            Assert.Equal("127.0.0.1:9097/abc", "other:1/abc".GetTokenFullName());
        }

        [Fact]
        public void FileTokenInfo_ParsesBothStorageFormsAndToleratesMalformed()
        {
            // A "0!U$" token is read as DefaultStorage, with the host as Url and the part after
            // '/' as TokenId.
            var server = new FileTokenInfo("0!U$127.0.0.1:9097/f00d");
            Assert.Equal(StorageType.DefaultStorage, server.StorageType);
            Assert.Equal("127.0.0.1:9097", server.Url);
            Assert.Equal("f00d", server.TokenId);

            var url = "http://cdn.example.test/bucket/20261214_05_0123abcd.dat";
            // With "1!U$" the whole URL is kept as Url, and only the final underscore-separated
            // part of the file name, without its extension, is expected as TokenId.
            var objectToken = new FileTokenInfo("1!U$" + url);
            Assert.Equal(StorageType.UCloudStorage, objectToken.StorageType);
            Assert.Equal(url, objectToken.Url);
            Assert.Equal("0123abcd", objectToken.TokenId);

            // An extra '/' after the host, or a token with no prefix separator, leaves the fields
            // null instead of throwing.
            var malformed = new FileTokenInfo("0!U$host/a/b");
            Assert.Null(malformed.Url);
            Assert.Null(malformed.TokenId);
            Assert.Null(new FileTokenInfo("no-separator").TokenId);
        }

        [Fact]
        public void StorageInfoConfig_FillsUploadConfigAndNodes()
        {
            // Config holds JSON; reading StorageUploadConfig, StorageNodeItems and IsUCloudServer
            // is expected to yield the nested headers and node list from it.
            var storageInfo = new StorageInfo
            {
                StorageType = StorageType.UCloudStorage,
                Config = "{\"StorageUploadConfig\":{\"UrlBucket\":\"http://b.test/bucket/\",\"Heads\":{\"UserAgent\":" +
                         "{\"ProductInfoHeaderValue\":{\"ProductName\":\"Client\",\"Version\":\"2.1\"}}," +
                         "\"RequestHeads\":[{\"HeadKey\":\"X-Tenant\",\"HeadValue\":\"t1\"}]}}," +
                         "\"StorageNodeItems\":[{\"Name\":\"n1\",\"StorageNodeInfo\":{\"Inner\":\"in.test\",\"Default\":\"def.test\",\"CDN\":\"cdn.test\"}}]," +
                         "\"IsUCloudServer\":true}",
            };

            Assert.Equal("http://b.test/bucket/", storageInfo.StorageUploadConfig.UrlBucket);
            Assert.Equal("2.1", storageInfo.StorageUploadConfig.Heads.UserAgent.ProductInfoHeaderValue.Version);
            Assert.Equal("t1", storageInfo.StorageUploadConfig.Heads.RequestHeads[0].HeadValue);
            Assert.Equal("cdn.test", storageInfo.StorageNodeItems[0].StorageNodeInfo.CDN);
            Assert.True(storageInfo.IsUCloudServer);
        }

        [Fact]
        public void NodeMapping_MapsKnownHostsAndLeavesUnknownUnchanged()
        {
            // Registers one node whose Inner, Default and CDN hosts map to each other; each
            // Do*Mapping call rewrites a URL's host to that form while keeping the scheme and
            // path, and leaves hosts that are not registered unchanged.
            NodeMapping.NodeMappingInilization(new[]
            {
                new StorageNodeItem
                {
                    Name = "a",
                    StorageNodeInfo = new StorageNodeInfo {Inner = "inner.a.test", Default = "default.a.test", CDN = "cdn.a.test"},
                },
            });

            Assert.Equal("http://cdn.a.test/b/x.dat", NodeMapping.DoCDNMapping("http://inner.a.test/b/x.dat"));
            Assert.Equal("http://inner.a.test/b/x.dat", NodeMapping.DoInnerMapping("http://default.a.test/b/x.dat"));
            Assert.Equal("http://default.a.test/b/x.dat", NodeMapping.DoDefaultMapping("http://cdn.a.test/b/x.dat"));
            Assert.Equal("http://unknown.test/b/x.dat", NodeMapping.DoCDNMapping("http://unknown.test/b/x.dat"));
        }
    }
}
