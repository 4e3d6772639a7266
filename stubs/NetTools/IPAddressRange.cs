/*
 * Stand-in for the IPAddressRange class of the NetTools package, which no registry here serves.
 * Only what the log parser calls: Parse of "a.b.c.d-e.f.g.h" or "a.b.c.d/nn", and an inclusive
 * Contains.
 */
using System;
using System.Linq;
using System.Net;

namespace NetTools
{
    public class IPAddressRange
    {
        private readonly byte[] begin;
        private readonly byte[] end;

        private IPAddressRange(byte[] begin, byte[] end)
        {
            this.begin = begin;
            this.end = end;
        }

        public static IPAddressRange Parse(string text)
        {
            var parts = text.Split('-');
            if (parts.Length == 2)
                return new IPAddressRange(IPAddress.Parse(parts[0].Trim()).GetAddressBytes(), IPAddress.Parse(parts[1].Trim()).GetAddressBytes());

            parts = text.Split('/');
            // A lone address throws here, unlike NetTools, which parses it as a one-address range.
            if (parts.Length != 2)
                throw new FormatException($"Not an address range: {text}");
            var first = IPAddress.Parse(parts[0].Trim()).GetAddressBytes();
            var bits = int.Parse(parts[1].Trim());
            if (bits < 0 || bits > first.Length * 8)
                throw new FormatException($"Bad prefix length: {text}");
            var last = (byte[])first.Clone();
            for (var i = 0; i < first.Length; i++)
            {
                var keep = Math.Max(0, Math.Min(8, bits - i * 8));
                var mask = (byte)(0xFF << (8 - keep));
                first[i] &= mask;
                last[i] |= (byte)~mask;
            }
            return new IPAddressRange(first, last);
        }

        public bool Contains(IPAddress address)
        {
            var bytes = address.GetAddressBytes();
            return bytes.Length == begin.Length && Compare(begin, bytes) <= 0 && Compare(bytes, end) <= 0;
        }

        private static int Compare(byte[] a, byte[] b)
        {
            return a.Zip(b, (x, y) => x.CompareTo(y)).FirstOrDefault(c => c != 0);
        }
    }
}
