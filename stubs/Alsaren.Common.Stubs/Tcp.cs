// Stand-in for the maker's Alsaren.IUS.Common.Network.Tcp library: the "host:port" a leaf connects to.
namespace Alsaren.IUS.Common.Network.Tcp
{
    public interface ITcpCreator
    {
        string Url { get; }
    }

    public class TcpCreator : ITcpCreator
    {
        public TcpCreator(string url)
        {
            Url = url;
        }

        public string Url { get; }
    }
}
