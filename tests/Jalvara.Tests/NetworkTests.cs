/*
 * Checks the library's networking helpers: address and CIDR arithmetic, route matching, choice of
 * the best local address, NTP time queries and TCP connects. The pure facts work only on parsed
 * addresses. The others rely on the host's loopback interface, and the NTP facts talk to
 * NtpServer, a UDP socket whose background task receives one request, optionally answers it, and
 * returns the request's bytes. Facts that use the network carry timeouts, so a lost packet or a
 * hang fails the test instead of stalling the run.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Jalvara.Net;
using Xunit;

namespace Jalvara.Tests;

public class NetworkTests
{
    private static IPAddress Ip(string s) => IPAddress.Parse(s);

    [Fact]
    public void Cidr_SubnetBroadcastNetworkAndKinds()
    {
        var cidr = CidrAddress.Parse("192.168.1.5/24");
        var mask = new IPAddress(cidr.SubnetMask);

        Assert.Equal(Ip("192.168.1.255"), Ip("192.168.1.5").GetBroadcastAddress(mask));
        Assert.Equal(Ip("192.168.1.0"), Ip("192.168.1.5").GetNetworkAddress(mask));
        Assert.True(Ip("192.168.1.200").IsInSubnet(cidr));
        Assert.False(Ip("192.168.2.1").IsInSubnet(cidr));
        Assert.True(LocalNetwork.IsPrivate(Ip("192.168.1.5")));
        Assert.True(Ip("169.254.3.4").IsDhcpFallback());
        Assert.False(Ip("169.253.3.4").IsDhcpFallback());
    }

    [Fact]
    public void Cidr_ToStringUsesPrefixForAnyContiguousMask()
    {
        // Contiguous masks of any length, including /0 and /32, print in prefix form.
        Assert.Equal("10.0.0.0/20", CidrAddress.Parse("10.0.0.0/20").ToString());
        Assert.Equal("10.0.0.0/8", CidrAddress.Parse("10.0.0.0/8").ToString());
        Assert.Equal("10.0.0.1/32", CidrAddress.Parse("10.0.0.1/32").ToString());
        Assert.Equal("0.0.0.0/0", CidrAddress.Parse("0.0.0.0/0").ToString());
        Assert.Equal("10.0.0.0 255.0.255.0", new CidrAddress(Ip("10.0.0.0"), new byte[] { 255, 0, 255, 0 }).ToString());
        // Parsing needs both the slash and a numeric prefix; where TryParse returns false, Parse
        // throws FormatException.
        Assert.False(CidrAddress.TryParse("10.0.0.0", out _));
        Assert.False(CidrAddress.TryParse("10.0.0.0/x", out _));
        Assert.Throws<FormatException>(() => CidrAddress.Parse("10.0.0.0/x"));
    }

    [Theory]
    [InlineData("172.16.0.1", true)]
    [InlineData("172.17.0.1", true)]
    [InlineData("172.31.255.255", true)]
    [InlineData("172.15.0.1", false)]
    [InlineData("172.32.0.1", false)]
    [InlineData("10.1.2.3", true)]
    [InlineData("11.1.2.3", false)]
    public void IsPrivate_CoversRfc1918Blocks(string ip, bool expected) => Assert.Equal(expected, LocalNetwork.IsPrivate(Ip(ip)));

    [Fact]
    public void RouteEntry_DefaultRouteContainsAll_OtherRowsByMask()
    {
        // Both entries share the gateway and the trailing arguments; only destination and mask
        // differ.
        var lan = new Ip4RouteEntry(Ip("10.0.0.0"), Ip("255.0.0.0"), Ip("10.0.0.1"), 1, default, 0, 5);
        var defaultRoute = new Ip4RouteEntry(Ip("0.0.0.0"), Ip("0.0.0.0"), Ip("10.0.0.1"), 1, default, 0, 5);

        Assert.True(lan.Contains(Ip("10.9.8.7")));
        Assert.False(lan.Contains(Ip("11.0.0.1")));
        Assert.True(defaultRoute.Contains(Ip("11.0.0.1")));
        Assert.Equal("10.0.0.0/8", lan.Cidr.ToString());
    }

    [Fact(Timeout = 5000)]
    public async Task LocalFacts_BestAddressPrefersLocalSubnet()
    {
        Assert.Contains(LocalNetwork.GetLocalSubnets(), x => x.Address.Equals(IPAddress.Loopback) && x.IPv4Mask.Equals(Ip("255.0.0.0")));
        Assert.Equal(IPAddress.Loopback, LocalNetwork.GetBestAddress(new[] { Ip("203.0.113.9"), IPAddress.Loopback }));
        Assert.Equal(new IPEndPoint(IPAddress.Loopback, 7001), LocalNetwork.GetBestAddress(new[] { "198.51.100.23", "127.0.0.1" }.Select(a => new IPEndPoint(Ip(a), 7001))));
        // A literal address becomes an IPEndPoint, while a host name stays a DnsEndPoint.
        Assert.IsType<IPEndPoint>(LocalNetwork.GetEndpoints("127.0.0.1", 80));
        Assert.IsType<DnsEndPoint>(LocalNetwork.GetEndpoints("example.invalid", 80));
        // Resolving a DnsEndPoint whose host is a literal gives the matching IPEndPoint on the
        // same port.
        Assert.Equal(new IPEndPoint(IPAddress.Loopback, 80), await new DnsEndPoint("127.0.0.1", 80).GetBestAddressAsync(CancellationToken.None));
    }

    [Fact(Timeout = 5000)]
    public async Task BestAddress_SkipsIPv6Candidates_AndFallsBackToFirst()
    {
        // IPv6 loopback is passed over even though it is first in the list.
        Assert.Equal(IPAddress.Loopback, LocalNetwork.GetBestAddress(new[] { IPAddress.IPv6Loopback, IPAddress.Loopback }));
        // With no candidate in a local subnet the first one is returned, and an empty list gives
        // null.
        Assert.Equal(Ip("203.0.113.9"), LocalNetwork.GetBestAddress(new[] { Ip("203.0.113.9"), Ip("198.51.100.9") }));
        Assert.Null(LocalNetwork.GetBestAddress(Array.Empty<IPAddress>()));
        Assert.Null(LocalNetwork.GetBestAddress(Array.Empty<IPEndPoint>()));
        // IPv6 literals still parse here, unlike in candidate selection above.
        Assert.Equal(IPAddress.IPv6Loopback, await LocalNetwork.GetNetworkAddressAsync("::1"));
    }

    private static (Socket server, Task<byte[]> request) NtpServer(byte[]? reply, IPAddress address)
    {
        // Port 0 lets the system pick a free port, which callers read back through LocalEndPoint.
        var server = new Socket(address.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        server.Bind(new IPEndPoint(address, 0));
        var request = Task.Run(() =>
        {
            // 100 bytes is more than the 48-byte NTP packet, so count gives the exact request
            // length.
            var buffer = new byte[100];
            EndPoint client = new IPEndPoint(address, 0);
            var count = server.ReceiveFrom(buffer, ref client);
            // A null reply simulates a lost answer: the request is read but never answered.
            if (reply != null) server.SendTo(reply, client);
            return buffer.AsSpan(0, count).ToArray();
        });
        return (server, request);
    }

    [Fact(Timeout = 5000)]
    public async Task NetworkTime_ReadsTransmitTimestamp()
    {
        // All other reply bytes stay zero; offset 40 is where the NTP transmit timestamp sits.
        var reply = new byte[48];
        // 2020-01-01T00:00:00Z is 3786825600 s after 1900; the fraction 0x80000000 adds 500 ms.
        new byte[] { 0xE1, 0xB6, 0x5F, 0x80, 0x80, 0, 0, 0 }.CopyTo(reply, 40);
        // The server listens on [::1]: the client's socket takes the endpoint's address family.
        var (server, request) = NtpServer(reply, IPAddress.IPv6Loopback);
        using (server)
        {
            // The client is pointed at the server's actual endpoint, including the port the system
            // chose.
            var time = await LocalNetwork.GetNetworkTimeAsync((IPEndPoint)server.LocalEndPoint!, CancellationToken.None);

            Assert.Equal(new DateTime(2020, 1, 1, 0, 0, 0, 500, DateTimeKind.Utc), time);
            var sent = await request;
            Assert.Equal(48, sent.Length);
            Assert.Equal(0x1B, sent[0]);
        }
    }

    [Fact(Timeout = 8000)]
    public async Task NetworkTime_LostReply_EndsAfterReceiveTimeoutOrOnCancel()
    {
        var (server, _) = NtpServer(null, IPAddress.Loopback);
        using (server)
        {
            var endPoint = (IPEndPoint)server.LocalEndPoint!;
            // With no token, nothing can cancel this call, so the assertion below needs the
            // receive timeout to end it with OperationCanceledException inside the fact's 8000 ms
            // limit.
            var lost = LocalNetwork.GetNetworkTimeAsync(endPoint, CancellationToken.None);
            using var cts = new CancellationTokenSource(50);
            // A token that fires after 50 ms must end this second query with cancellation.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => LocalNetwork.GetNetworkTimeAsync(endPoint, cts.Token));
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => lost);
        }
    }

    [Fact(Timeout = 5000)]
    public async Task ConnectAsync_GivesConnectedSocket()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            using var socket = await LocalNetwork.ConnectAsync((IPEndPoint)listener.LocalEndpoint, CancellationToken.None);
            using var accepted = await listener.AcceptSocketAsync();
            ISocket proxy = new SocketProxy(socket);

            Assert.True(proxy.Connected);
            // The accepted socket's remote end equals the client's local end, which shows both
            // belong to the same connection.
            Assert.Equal(accepted.RemoteEndPoint, proxy.Socket.LocalEndPoint);
        }
        finally { listener.Stop(); }
    }

    [Fact(Timeout = 5000)]
    public async Task ConnectAsync_RefusedFaults_CancelledEndsCancelled()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var endPoint = (IPEndPoint)listener.LocalEndpoint;
        try
        {
            // An already cancelled token must end the connect with cancellation while the listener
            // is still up, so a refusal cannot be the cause.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => LocalNetwork.ConnectAsync(endPoint, new CancellationToken(true)));
        }
        finally { listener.Stop(); }

        // After Stop the port is closed, and the refusal surfaces as a plain SocketException with
        // ConnectionRefused, not wrapped in another exception.
        var refused = await Assert.ThrowsAsync<SocketException>(() => LocalNetwork.ConnectAsync(endPoint, CancellationToken.None));
        Assert.Equal(SocketError.ConnectionRefused, refused.SocketErrorCode);
    }
}
