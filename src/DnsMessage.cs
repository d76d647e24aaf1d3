using System.Buffers.Binary;
using System.Text;

namespace ObbeTra.Service;

public static class DnsMessage
{
    public const ushort TypeA = 1;
    public const ushort TypeAaaa = 28;

    private const int HeaderLen = 12;

    public static bool TryReadQuestion(ReadOnlySpan<byte> msg, out string qname, out ushort qtype)
    {
        qname = string.Empty;
        qtype = 0;
        // Smallest possible question: 12-byte header, one zero byte for the root name, then 2
        // bytes QTYPE and 2 bytes QCLASS, 17 bytes in all.
        if (msg.Length < HeaderLen + 5) return false;
        // QDCOUNT sits at offset 4. Zero questions is rejected, and only the first question is
        // ever parsed.
        if (BinaryPrimitives.ReadUInt16BigEndian(msg.Slice(4, 2)) < 1) return false;

        var labels = new List<string>();
        var pos = HeaderLen;
        while (true)
        {
            if (pos >= msg.Length) return false;
            var len = msg[pos++];
            if (len == 0) break;
            // Either of the top two bits set marks a pointer or reserved label type, so the
            // message is rejected rather than followed.
            if ((len & 0xC0) != 0) return false; // compression not legit in a question
            if (pos + len > msg.Length) return false;
            labels.Add(Encoding.ASCII.GetString(msg.Slice(pos, len)).ToLowerInvariant());
            pos += len;
        }

        // QTYPE and QCLASS must both fit after the terminating zero. Only QTYPE is read.
        if (pos + 4 > msg.Length) return false;
        qtype = BinaryPrimitives.ReadUInt16BigEndian(msg.Slice(pos, 2));
        qname = string.Join('.', labels);
        return true;
    }

    /// <summary>Offset just past the question section (name + QTYPE + QCLASS).</summary>
    private static int QuestionEnd(ReadOnlySpan<byte> msg)
    {
        var pos = HeaderLen;
        while (pos < msg.Length && msg[pos] != 0)
            pos += msg[pos] + 1;
        // For "a.b" (1 'a' 1 'b' 0) the loop stops on the zero at offset 16, giving 16 + 1 + 4 =
        // 21. A name that runs off the end yields a value past msg.Length, which the caller
        // clamps.
        return pos + 1 + 4;
    }

    /// <summary>
    /// Build the “blocked” answer: A/AAAA queries get 0.0.0.0 / :: (instant
    /// failure, no browser fallback); any other qtype gets a bare NXDOMAIN.
    /// </summary>
    public static byte[] BuildBlockResponse(ReadOnlySpan<byte> query, ushort qtype)
    {
        var questionEnd = QuestionEnd(query);
        if (questionEnd > query.Length) questionEnd = query.Length; // malformed: echo what we have

        var native = qtype is TypeA or TypeAaaa;
        var rdLen = qtype == TypeAaaa ? 16 : 4;

        var buf = new List<byte>(questionEnd + 16);
        // Reads bytes 0 and 1, so the query must be at least two bytes long.
        buf.Add(query[0]); buf.Add(query[1]);           // ID
        buf.Add(0x81);                                  // QR=1, RD=1
        buf.Add(native ? (byte)0x80 : (byte)0x83);      // RA=1; NXDOMAIN for non-native qtypes
        AddU16(buf, 1);                                 // QDCOUNT
        AddU16(buf, (ushort)(native ? 1 : 0));          // ANCOUNT
        AddU16(buf, 0);                                 // NSCOUNT
        AddU16(buf, 0);                                 // ARCOUNT

        // Echo the question verbatim; the answer name is a compression pointer to offset 12.
        for (var i = HeaderLen; i < questionEnd; i++) buf.Add(query[i]);

        if (native)
        {
            // 0xC0 0x0C points at offset 12, where the echoed question name starts, because the
            // response header is also 12 bytes.
            buf.Add(0xC0); buf.Add((byte)HeaderLen);    // NAME -> question
            AddU16(buf, qtype);
            AddU16(buf, 1);                             // CLASS IN
            // Resolvers may cache the blocked answer for at most 5 seconds.
            buf.Add(0); buf.Add(0); buf.Add(0); buf.Add(5); // TTL 5
            AddU16(buf, (ushort)rdLen);
            for (var i = 0; i < rdLen; i++) buf.Add(0);      // 0.0.0.0 / ::
        }
        return buf.ToArray();
    }

    /// <summary>Build a standard recursive query (used for upstream checks).</summary>
    public static byte[] WriteQuery(ushort id, string host, ushort qtype)
    {
        var buf = new List<byte>(32);
        AddU16(buf, id);
        buf.Add(0x01); buf.Add(0x00);                   // RD
        AddU16(buf, 1);                                 // QDCOUNT
        AddU16(buf, 0); AddU16(buf, 0); AddU16(buf, 0);
        // Empty labels are dropped, so "example.com." and "example..com" encode the same as
        // "example.com".
        foreach (var label in host.Split('.', StringSplitOptions.RemoveEmptyEntries))
        {
            var bytes = Encoding.ASCII.GetBytes(label);
            buf.Add((byte)bytes.Length);
            buf.AddRange(bytes);
        }
        buf.Add(0);
        AddU16(buf, qtype);
        AddU16(buf, 1);                                 // IN
        return buf.ToArray();
    }

    /// <summary>
    /// Most significant byte first (network order): 0x1234 becomes 0x12, 0x34.
    /// </summary>
    private static void AddU16(List<byte> buf, ushort v)
    {
        buf.Add((byte)(v >> 8));
        buf.Add((byte)(v & 0xFF));
    }
}
