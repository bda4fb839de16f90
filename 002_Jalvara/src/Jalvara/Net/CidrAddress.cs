using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Net;

namespace Jalvara.Net
{
    public sealed class CidrAddress
    {

        /// <summary>
        /// Turns a prefix length into a 4-byte mask, filling 8 bits per byte. For example, 20 gives
        /// 255.255.240.0. Zero or negative gives all zeros, and anything past 32 stops after 4
        /// bytes.
        /// </summary>
        internal static byte[] ToMask(long prefixLength)
        {
            const int MaxSize = 4;
            var result = new byte[MaxSize];
            for (var i = 0; i < MaxSize && prefixLength > 0; prefixLength -= 8, i++)
            {
                var left = (byte)(8 - Math.Min(8, prefixLength));
                // The shift leaves a value above 255, so the unchecked cast keeps only its low 8
                // bits. With left = 4 this gives 240.
                result[i] = unchecked((byte)(255 << left));
                // A partial byte ends the prefix, so every later byte stays zero.
                if (left != 0) { break; }
            }
            return result;
        }

        /// <summary>
        /// Big-endian: the first byte is the most significant. For example, 0x0A000001 gives
        /// 10.0.0.1.
        /// </summary>
        internal static byte[] ToIp(long value)
        {
            const int MaxSize = 4;
            var result = new byte[MaxSize];
            result[0] = (byte)((value >> 24) & 0xFF);
            result[1] = (byte)((value >> 16) & 0xFF);
            result[2] = (byte)((value >> 8) & 0xFF);
            result[3] = (byte)(value & 0xFF);
            return result;
        }

        public IPAddress Address { get; }
        public byte[] SubnetMask { get; }

        private byte[]? subnet = null;
        /// <summary>
        /// Computed on first access and cached. It assumes both the address and the mask have 4
        /// bytes.
        /// </summary>
        public byte[] Subnet
        {
            get
            {
                if (subnet is null)
                {
                    var bytes = Address.GetAddressBytes();
                    var network = new byte[4];

                    for (int i = 0; i < 4; i++)
                    {
                        network[i] = (byte)(bytes[i] & SubnetMask[i]);
                    }

                    subnet = network;
                }

                return subnet;
            }
        }

        public CidrAddress(IPAddress address, byte[] subnetMask)
        {
            Address = address;
            SubnetMask = subnetMask;
        }

        public static CidrAddress Parse(string text)
        {
            if (!TryParse(text, out var address))
            {
                throw new FormatException();
            }

            return address;
        }

        public static bool TryParse(string text, [NotNullWhen(true)] out CidrAddress? address)
        {
            Guard.NotNullOrEmpty(text, nameof(text));
            // Whitespace-only text returns false instead of throwing.
            if (text.IsWhitespace())
            {
                address = null;
                return false;
            }

            var pieces = text.Split('/');
            if (pieces.Length == 2)
            {
                if (IPAddress.TryParse(pieces[0], out var ip))
                {
                    byte[] mask;
                    // A prefix that is not an integer returns false.
                    if (int.TryParse(pieces[1], out var cidr))
                    {
                        mask = ToMask(cidr);
                    }
                    else
                    {
                        address = null;
                        return false;
                    }

                    address = new CidrAddress(ip, mask);
                    return true;
                }
            }

            address = null;
            return false;
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public override string ToString()
        {
            // Lets use cidr notation when possible:
            var cidr = -1;
            var i = 0;
            // Counts the leading bytes that are all ones.
            for (; i < 4 && SubnetMask[i] == 255; i++) ;

            // slash 32
            if (i == 4)
            {
                cidr = 32;
            }
            else
            {
                var bits = new BitArray(SubnetMask);
                var b = i * 8;

                // BitArray numbers each byte's bits from the least significant, so mask bit b
                // (most significant first) is bits[b + 7 - 2 * (b % 8)]: ones, then only zeros.
                for (; b < bits.Length && bits.Get(b + 7 - 2 * (b % 8)); b++) ;
                var ones = b;
                for (; b < bits.Length && !bits.Get(b + 7 - 2 * (b % 8)); b++) ;

                if (b == 32) cidr = ones;
            }

            // uh oh, we can't use cidr notation
            if (cidr < 0)
            {
                return string.Format("{0} {1}", Address, new IPAddress(SubnetMask));
            }

            return string.Format("{0}/{1}", Address, cidr);
        }
    }
}
