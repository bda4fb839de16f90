/*
 * Selects TCP or UDP as the transport protocol for a socket.
 */
namespace Jalvara.Net;

public enum SocketProtocol
{
    Tcp,
    Udp,
}
