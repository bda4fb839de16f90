using System;
using System.Net.Sockets;

namespace Jalvara.Net
{
    /// <summary>
    /// Exposes a socket as ISocket. Connected reads the socket's live state.
    /// </summary>
    public sealed class SocketProxy : ISocket
    {
        public Socket Socket { get; }

        public Boolean Connected => Socket.Connected;

        public SocketProxy(Socket socket)
        {
            Socket = socket;
        }
    }
}
