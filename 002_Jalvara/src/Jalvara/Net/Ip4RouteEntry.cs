using Jalvara.Infrastructure;

using System;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using static Jalvara.Infrastructure.NativeMethods;

namespace Jalvara.Net
{
    using static LocalNetwork;

    /// <summary>
    /// One IPv4 routing table row. The debugger shows it as "default via gw ifname (metric)" or
    /// "cidr via gw dev ifname (metric)".
    /// </summary>
    [DebuggerDisplay("{getDebuggerDisplay(),nq}")]
    public sealed class Ip4RouteEntry
    {
        /// <summary>
        /// Both values are evaluated once, on first access. Later changes to DestinationIP or
        /// SubnetMask do not update IsDefaultRoute or Cidr.
        /// </summary>
        private readonly Lazy<bool> isDefault;
        private CidrAddress? cidr;

        private string getDebuggerDisplay()
        {
            var adapter = GetInterfaceByIndex(InterfaceIndex);
            // If no IPv4 interface has this index, the row is shown as On-Link.
            var ifname = adapter?.Name ?? "On-Link";

            if (IsDefaultRoute)
            {
                return $"default via {GatewayIP} {ifname} ({Metric})";
            }

            return $"{Cidr}{(GatewayIP == null ? null : $" via {GatewayIP}")} dev {ifname} ({Metric})";
        }

        public IPAddress DestinationIP { get; set; }
        public IPAddress SubnetMask { get; set; }
        public IPAddress GatewayIP { get; set; }
        public Int32 InterfaceIndex { get; set; }
        public IPRouteType ForwardType { get; set; }
        public Int32 ForwardProtocol { get; set; }
        public DateTimeOffset Created { get; set; }
        public Int32 Metric { get; set; }

        public CidrAddress Cidr => cidr ??= new CidrAddress(DestinationIP, SubnetMask.GetAddressBytes());
        public Boolean IsDefaultRoute => isDefault.Value;

        private Ip4RouteEntry()
        {
            isDefault = new Lazy<Boolean>(
                    () => DestinationIP.IsZero() && SubnetMask.IsZero()
                );
        }

        internal Ip4RouteEntry(MIB_IPFORWARDROW entry) : this()
        {
            DestinationIP = new IPAddress(entry.Dest);
            SubnetMask = new IPAddress(entry.Mask);
            GatewayIP = new IPAddress(entry.NextHop);
            InterfaceIndex = Convert.ToInt32(entry.IfIndex);
            ForwardType = (IPRouteType)entry.Type;
            ForwardProtocol = Convert.ToInt32(entry.Proto);
            // Age is in seconds, so Created is back-dated from the local current time.
            Created = DateTime.Now.AddSeconds(-Convert.ToInt32(entry.Age));
            Metric = Convert.ToInt32(entry.Metric1);
        }

        public Ip4RouteEntry(IPAddress destinationIP, IPAddress subnetMask, IPAddress gatewayIP, Int32 interfaceIndex, IPRouteType forwardType, Int32 forwardProtocol, Int32 metric, DateTimeOffset? created = null)
            : this()
        {
            // All three addresses are required. Only created may be omitted, and it then defaults
            // to now.
            DestinationIP = destinationIP ?? throw new ArgumentNullException(nameof(destinationIP));
            SubnetMask = subnetMask ?? throw new ArgumentNullException(nameof(subnetMask));
            GatewayIP = gatewayIP ?? throw new ArgumentNullException(nameof(gatewayIP));
            InterfaceIndex = interfaceIndex;
            ForwardType = forwardType;
            ForwardProtocol = forwardProtocol;
            Created = created ?? DateTimeOffset.Now;
            Metric = metric;
        }

        public Boolean Contains(IPAddress address)
        {
            // A default route matches every address without checking a mask.
            if (IsDefaultRoute) return true;
            return address.IsInSubnet(Cidr);
        }

        public NetworkInterface GetInterface()
        {
            var ni = GetInterfaceByIndex(InterfaceIndex);
            // Throws when no IPv4 interface has this index.
            return ni ?? throw new InvalidOperationException();
        }
    }
}
