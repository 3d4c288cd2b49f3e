// Stand-in for the maker's Alsaren.IUS.Common.Network.Leaf library: a client connection over TCP
// that matches each reply to its request by token.
using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Network.Tcp;
using Alsaren.IUS.Common.Network.Transfer;

namespace Alsaren.IUS.Common.Network.Leaf
{
    public class LeafIdContext
    {
    }

    public enum LeafMode
    {
        Normal,
        Client,
    }

    public class ClientLeaf
    {
        /// <summary>
        /// The wait for a reply, in milliseconds, when a send passes a timeout of 0.
        /// </summary>
        private const int DefaultTimeout = 30000;
        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private readonly object _writeLock = new object();
        private readonly ConcurrentDictionary<int, TaskCompletionSource<Message>> _replies =
            new ConcurrentDictionary<int, TaskCompletionSource<Message>>();
        private int _lastToken;

        public ClientLeaf(LeafIdContext context, LeafMode mode, ITcpCreator creator)
        {
            try
            {
                var url = creator.Url;
                var index = url.LastIndexOf(':');
                _client = new TcpClient();
                _client.Connect(url.Substring(0, index), int.Parse(url.Substring(index + 1)));
                _stream = _client.GetStream();
                Task.Run(Receive);
            }
            catch (Exception e)
            {
                Logger.WriteLineWarn($"Leaf can't connect to {creator?.Url}: {e.Message}");
                _client?.Dispose();
                _client = null;
            }
        }

        public bool Online => _client is {Connected: true};

        public int ApplyToken()
        {
            return Interlocked.Increment(ref _lastToken);
        }

        public Message Send(Message message, int timeout)
        {
            return Send(ApplyToken(), message, timeout);
        }

        public Message Send(int token, Message message, int timeout)
        {
            return SendAsync(token, message, timeout).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Gives the reply to this token, or null when none comes within the timeout or the leaf
        /// is not online.
        /// </summary>
        public async Task<Message> SendAsync(int token, Message message, int timeout)
        {
            if (!Online)
            {
                return null;
            }

            var reply = new TaskCompletionSource<Message>(TaskCreationOptions.RunContinuationsAsynchronously);
            _replies[token] = reply;
            try
            {
                lock (_writeLock)
                {
                    MessageFrame.Write(_stream, token, message);
                }

                var done = await Task.WhenAny(reply.Task, Task.Delay(timeout == 0 ? DefaultTimeout : timeout))
                    .ConfigureAwait(false);
                return done == reply.Task ? reply.Task.Result : null;
            }
            catch (Exception e)
            {
                Logger.WriteLineWarn($"Leaf send failed: {e.Message}");
                return null;
            }
            finally
            {
                _replies.TryRemove(token, out _);
            }
        }

        public void Close()
        {
            _client?.Close();
        }

        private void Receive()
        {
            try
            {
                Message message;
                while ((message = MessageFrame.Read(_stream, out var token)) != null)
                {
                    if (_replies.TryGetValue(token, out var reply))
                    {
                        reply.TrySetResult(message);
                    }
                }
            }
            catch (Exception)
            {
                // The connection was closed; waiting sends end with null.
            }

            foreach (var reply in _replies.Values)
            {
                reply.TrySetResult(null);
            }
        }
    }
}
