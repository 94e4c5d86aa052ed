// Stand-in for the NuGet package Lextm.SharpSnmpLib (not served by NuGet): only the members the web's
// subnet scan and the service's SNMP code call. Messenger.Get does a real SNMP v1/v2c GET over UDP with
// BER encoding; it throws System.TimeoutException when no answer comes in time and an Exception on a
// non-zero error status (v1 noSuchName). v2c noSuchObject/noSuchInstance/endOfMibView come back as data.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Lextm.SharpSnmpLib
{
    public interface ISnmpData { }

    /// <summary>
    /// Only V1 and V2 exist in this stub, while the library's VersionCode also has V3; Get here
    /// builds only the community-based v1/v2c message.
    /// </summary>
    public enum VersionCode { V1 = 0, V2 = 1 }

    public sealed class Variable
    {
        public Variable(ObjectIdentifier id) : this(id, new Null()) { }
        public Variable(ObjectIdentifier id, ISnmpData data) { Id = id; Data = data; }
        public ObjectIdentifier Id { get; }
        public ISnmpData Data { get; }
    }

    public sealed class ObjectIdentifier : ISnmpData
    {
        internal readonly uint[] Arcs;
        public ObjectIdentifier(string text) => Arcs = text.Trim('.').Split('.').Select(uint.Parse).ToArray();
        internal ObjectIdentifier(uint[] arcs) => Arcs = arcs;
        public override string ToString() => string.Join(".", Arcs);
    }

    public sealed class OctetString : ISnmpData
    {
        internal readonly byte[] Raw;
        public OctetString(string text) => Raw = Encoding.UTF8.GetBytes(text);
        internal OctetString(byte[] raw) => Raw = raw;
        public override string ToString() => Encoding.UTF8.GetString(Raw);
    }

    public sealed class Integer32(int value) : ISnmpData { public int ToInt32() => value; }
    public sealed class Counter32(uint value) : ISnmpData { public uint ToUInt32() => value; }
    public sealed class Gauge32(uint value) : ISnmpData { public uint ToUInt32() => value; }
    public sealed class TimeTicks(uint value) : ISnmpData { public uint ToUInt32() => value; }
    public sealed class Counter64(ulong value) : ISnmpData { public ulong ToUInt64() => value; }
    public sealed class Null : ISnmpData { }
}

namespace Lextm.SharpSnmpLib.Messaging
{
    public static class Messenger
    {
        private static int _requestId = Environment.TickCount & 0x3FFFFFFF;

        public static IList<Variable> Get(VersionCode version, IPEndPoint endpoint, OctetString community,
            IList<Variable> variables, int timeout)
        {
            var id = Interlocked.Increment(ref _requestId) & 0x7FFFFFFF;
            var bindings = variables.SelectMany(v => Tlv(0x30, Tlv(0x06, EncodeOid(v.Id.Arcs)).Concat(Tlv(0x05, []))));
            var pdu = Tlv(0xA0, Int(id).Concat(Int(0)).Concat(Int(0)).Concat(Tlv(0x30, bindings)));
            var message = Tlv(0x30, Int((int)version).Concat(Tlv(0x04, community.Raw)).Concat(pdu)).ToArray();

            using var socket = new Socket(endpoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            socket.Bind(new IPEndPoint(endpoint.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0));
            socket.SendTo(message, endpoint);
            var deadline = Environment.TickCount64 + timeout;
            var buffer = new byte[65535];
            while (true)
            {
                var left = deadline - Environment.TickCount64;
                if (left <= 0 || !socket.Poll((int)Math.Min(left * 1000, int.MaxValue), SelectMode.SelectRead))
                    throw new TimeoutException($"SNMP request to {endpoint} timed out after {timeout} ms");
                EndPoint from = new IPEndPoint(endpoint.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
                int n;
                try { n = socket.ReceiveFrom(buffer, ref from); }
                catch (SocketException) { continue; }
                if (!from.Equals(endpoint)) continue;
                var result = Parse(buffer.AsSpan(0, n).ToArray(), id, out var matched);
                if (matched) return result!;
            }
        }

        // Response: SEQUENCE { version, community, GetResponse(0xA2) { id, status, index, SEQUENCE OF { oid, value } } }
        private static List<Variable>? Parse(byte[] b, int id, out bool matched)
        {
            matched = false;
            var pos = 0;
            try
            {
                Enter(b, ref pos, 0x30);
                Skip(b, ref pos); Skip(b, ref pos);
                Enter(b, ref pos, 0xA2);
                if ((int)ReadInteger(Read(b, ref pos, out _)) != id) return null;
                var status = ReadInteger(Read(b, ref pos, out _));
                var index = ReadInteger(Read(b, ref pos, out _));
                matched = true;
                // A non-zero status raises a plain Exception in this stub, unlike the library,
                // which throws its ErrorException carrying the response.
                if (status != 0) throw new Exception($"SNMP error status {status} at index {index}");
                var end = Enter(b, ref pos, 0x30);
                var list = new List<Variable>();
                while (pos < end)
                {
                    Enter(b, ref pos, 0x30);
                    var oid = (ObjectIdentifier)Decode(0x06, Read(b, ref pos, out _));
                    var value = Read(b, ref pos, out var tag);
                    list.Add(new Variable(oid, Decode(tag, value)));
                }
                return list;
            }
            catch (Exception) when (!matched) { return null; } // not an answer to this request
        }

        private static ISnmpData Decode(byte tag, byte[] v) => tag switch
        {
            0x02 => new Integer32((int)ReadInteger(v)),
            0x04 => new OctetString(v),
            0x05 or 0x80 or 0x81 or 0x82 => new Null(), // v2c noSuchObject / noSuchInstance / endOfMibView carry no value
            0x06 => new ObjectIdentifier(DecodeOid(v)),
            0x41 => new Counter32((uint)ReadUnsigned(v)),
            0x42 => new Gauge32((uint)ReadUnsigned(v)),
            0x43 => new TimeTicks((uint)ReadUnsigned(v)),
            0x46 => new Counter64(ReadUnsigned(v)),
            _ => throw new NotSupportedException($"SNMP type 0x{tag:X2} is not supported")
        };

        private static int Length(byte[] b, ref int pos)
        {
            int len = b[pos++];
            if (len < 0x80) return len;
            var count = len & 0x7F;
            len = 0;
            for (var i = 0; i < count; i++) len = (len << 8) | b[pos++];
            return len;
        }

        private static int Enter(byte[] b, ref int pos, byte tag)
        {
            if (b[pos++] != tag) throw new FormatException($"SNMP: expected tag 0x{tag:X2}");
            var len = Length(b, ref pos);
            return pos + len;
        }

        private static byte[] Read(byte[] b, ref int pos, out byte tag)
        {
            tag = b[pos++];
            var len = Length(b, ref pos);
            var value = b.AsSpan(pos, len).ToArray();
            pos += len;
            return value;
        }

        private static void Skip(byte[] b, ref int pos) => Read(b, ref pos, out _);

        private static long ReadInteger(byte[] v)
        {
            long x = v.Length > 0 && (v[0] & 0x80) != 0 ? -1 : 0;
            foreach (var c in v) x = (x << 8) | c;
            return x;
        }

        private static ulong ReadUnsigned(byte[] v)
        {
            ulong x = 0;
            foreach (var c in v) x = (x << 8) | c;
            return x;
        }

        private static uint[] DecodeOid(byte[] v)
        {
            var arcs = new List<uint>();
            uint x = 0;
            foreach (var c in v)
            {
                x = (x << 7) | (uint)(c & 0x7F);
                if ((c & 0x80) != 0) continue;
                if (arcs.Count == 0) { var first = Math.Min(x / 40, 2); arcs.Add(first); arcs.Add(x - first * 40); }
                else arcs.Add(x);
                x = 0;
            }
            return arcs.ToArray();
        }

        private static IEnumerable<byte> EncodeOid(uint[] arcs)
        {
            var bytes = new List<byte>();
            var values = new[] { arcs[0] * 40 + (arcs.Length > 1 ? arcs[1] : 0) }.Concat(arcs.Skip(2));
            foreach (var a in values)
            {
                var chunk = new List<byte> { (byte)(a & 0x7F) };
                for (var x = a >> 7; x > 0; x >>= 7) chunk.Insert(0, (byte)(0x80 | (x & 0x7F)));
                bytes.AddRange(chunk);
            }
            return bytes;
        }

        private static IEnumerable<byte> Int(int value)
        {
            var bytes = BitConverter.GetBytes(value).Reverse().ToList();
            while (bytes.Count > 1 && ((bytes[0] == 0 && bytes[1] < 0x80) || (bytes[0] == 0xFF && bytes[1] >= 0x80)))
                bytes.RemoveAt(0);
            return Tlv(0x02, bytes);
        }

        private static IEnumerable<byte> Tlv(byte tag, IEnumerable<byte> value)
        {
            var v = value.ToArray();
            byte[] len = v.Length < 0x80 ? [(byte)v.Length]
                : v.Length < 0x100 ? [0x81, (byte)v.Length] : [0x82, (byte)(v.Length >> 8), (byte)v.Length];
            return new[] { tag }.Concat(len).Concat(v);
        }
    }
}
