using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using MelveVo;
using Xunit;

namespace TordaRex.Tests
{
    public class TransportTests
    {
        // Needs the portal stand-in on IXDALIX_PORTAL_ADDRESS (check.sh starts it).
        [Fact]
        public void PostReachesThePortalOnTheLanAddressThatAnswers()
        {
            // The portal address must be set, or the Post below has nothing to reach.
            Assert.False(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("IXDALIX_PORTAL_ADDRESS")));
            Transport.ConfigureInternetAllowed(true);
            // The portal echoes the body with the path added.
            Assert.Equal("{\"operation\":\"abc\",\"path\":\"/installer/receipt\"}", Transport.Post("/installer/receipt", "{\"operation\":\"abc\"}"));
            // Any path other than /installer/receipt is refused.
            Assert.Throws<ArgumentException>(() => Transport.Post("/installer/other", "{}"));
        }

        private static byte[] Response(string head, string body = "{}")
        {
            return Encoding.ASCII.GetBytes(head + "\r\n\r\n" + body);
        }

        [Fact]
        public void DecodeAcceptsOneExactJsonReplyAndRefusesTheRest()
        {
            const string ok = "HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: 2";
            Assert.Equal("{}", Transport.Decode(Response(ok)));
            // 429 is reported as busy, separately from other failures.
            Assert.Throws<TransportBusyException>(() => Transport.Decode(Response("HTTP/1.1 429 Too Many Requests")));
            // Refused: non-200 status, chunked, compressed, repeated Content-Length, repeated
            // Content-Type, a body longer than declared, and a head with no blank line after it.
            foreach (byte[] refused in new[] {
                Response("HTTP/1.1 500 Error\r\nContent-Type: application/json\r\nContent-Length: 2"),
                Response(ok + "\r\nTransfer-Encoding: chunked"),
                Response(ok + "\r\nContent-Encoding: gzip"),
                Response(ok + "\r\nContent-Length: 2"),
                Response(ok + "\r\nContent-Type: application/json"),
                Response(ok, "{}}"),
                Encoding.ASCII.GetBytes(ok + "\r\n{}") })
                Assert.IsAssignableFrom<IOException>(Record.Exception(() => Transport.Decode(refused)));
        }

        [Fact]
        public void PublicDnsTakesTheFirstPublicIpv4Record()
        {
            // Private, loopback, shared, link-local, multicast, benchmarking and documentation
            // ranges must all count as non-public.
            foreach (string address in new[] { "10.1.2.3", "127.0.0.1", "172.16.0.1", "192.168.0.167", "100.64.0.1", "169.254.1.1", "224.0.0.1", "198.18.0.1", "203.0.113.5" })
                Assert.False(ZenmeNex.PublicDns.IsPublicIpv4(IPAddress.Parse(address)), address);
            Assert.False(ZenmeNex.PublicDns.IsPublicIpv4(IPAddress.IPv6Loopback));
            // DNS_RECORD layout: Next, Name, Type, DataLength, Flags, Ttl, Reserved, IPv4 address.
            string[] chain = { "192.168.1.10", "8.8.8.8", "1.1.1.1" };
            IntPtr next = IntPtr.Zero;
            var records = new IntPtr[chain.Length + 1];
            for (int i = chain.Length; i >= 0; i--)
            {
                // 40 bytes reaches the address at offset 32; these offsets assume 8-byte pointers.
                records[i] = Marshal.AllocHGlobal(40);
                Marshal.WriteIntPtr(records[i], 0, next);
                Marshal.WriteIntPtr(records[i], 8, IntPtr.Zero);
                Marshal.WriteInt16(records[i], 16, (short)(i == 0 ? 28 : 1));
                Marshal.WriteInt16(records[i], 18, 4);
                // GetAddressBytes is in network order, and ToInt32 keeps that byte order in memory
                // on a little-endian machine.
                Marshal.WriteInt32(records[i], 32, BitConverter.ToInt32(IPAddress.Parse(i == 0 ? "9.9.9.9" : chain[i - 1]).GetAddressBytes(), 0));
                next = records[i];
            }
            try
            {
                Assert.Equal("8.8.8.8", ZenmeNex.PublicDns.SelectRecord(records[0]));
                for (int i = 2; i < records.Length; i++) Marshal.WriteInt32(records[i], 32, BitConverter.ToInt32(new byte[] { 10, 0, 0, 1 }, 0));
                Assert.Throws<IOException>(() => ZenmeNex.PublicDns.SelectRecord(records[0]));
            }
            finally { foreach (IntPtr record in records) Marshal.FreeHGlobal(record); }
        }
    }
}
