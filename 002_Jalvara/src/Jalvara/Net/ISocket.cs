/*
 * Declares access to an underlying socket and to whether it is connected.
 */
using System.Net.Sockets;

namespace Jalvara.Net;

public interface ISocket
{
    Socket Socket { get; }
    bool Connected { get; }
}
