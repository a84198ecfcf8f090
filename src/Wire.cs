/*
 * Builds and parses Sig-Net messages framed as CoAP packets, and separately builds and checks RDM
 * frames. Encode writes URI path segments as option 11, then five fixed options, then an
 * HMAC-SHA256 option over the URI, those options and the payload. Decode reverses this, verifies
 * the MAC, then splits the payload into type-length-value records. TryDecode runs the lenient
 * HasUriPrefix first, so packets outside the scope are dropped without throwing. Key and Root
 * derive the MAC key from a 64-hex-digit root.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace RalmeRen;

/// <summary>CoAP-Sig-Net-Framing; RDM-Checksumme mit 16 Bit.</summary>
public static class Wire
{
    /// <summary>
    /// Reads only the token length and the options, never the version, type or MAC, and reports any
    /// malformed layout as false.
    /// </summary>
    public static bool HasUriPrefix(byte[] p, string prefix)
    {
        try
        {
            if (p.Length < 5 || p.Length > 1472 || (p[0] & 0x0F) > 8) return false;
            var pos = 4 + (p[0] & 0x0F);
            int Ext(int v)
            {
                if (v < 13) return v;
                if (v == 15) throw new System.FormatException();
                var n = v - 12;
                if (pos + n > p.Length) throw new System.FormatException();
                // Nibble 13 means one extra byte plus 13, and nibble 14 means two big-endian bytes
                // plus 269, so delta 2065 arrives as nibble 14 followed by 1796.
                var x = n == 1 ? p[pos] + 13 : U16(p.AsSpan(pos)) + 269;
                pos += n;
                return x;
            }
            var num = 0;
            var part = new System.Collections.Generic.List<string>();
            while (pos < p.Length && p[pos] != 0xFF)
            {
                var b = p[pos++];
                num += Ext(b >> 4);
                var m = Ext(b & 0x0F);
                if (pos + m > p.Length) return false;
                // Deltas accumulate, so a segment counts as path only when the running option
                // number is exactly 11.
                if (num == 11) part.Add(System.Text.Encoding.UTF8.GetString(p, pos, m));
                pos += m;
            }
            return ("/" + string.Join('/', part)).StartsWith(prefix, System.StringComparison.Ordinal);
        }
        catch (System.Exception ex) when (ex is System.FormatException or System.ArgumentException or System.OverflowException) { return false; }
    }
    /// <summary>
    /// Level packets of this scope only: other traffic gives false with integrity false. One that
    /// fails Decode gives false with integrity true and the reason.
    /// </summary>
    public static bool TryDecode(byte[] p, byte[] key, string scope, out Packet message, out string reason, out bool integrity)
    {
        message = null; reason = "";
        // The prefix ends in a slash, so the path needs at least one segment after level to match.
        if (!(integrity = HasUriPrefix(p, $"/sig-net/v1/{scope}/level/"))) return false;
        try { message = Decode(p, key); return true; }
        catch (System.Exception ex) when (ex is System.FormatException or CryptographicException) { reason = ex.Message; return false; }
    }
    public static ushort U16(ReadOnlySpan<byte> b) => BinaryPrimitives.ReadUInt16BigEndian(b);
    public static uint U32(ReadOnlySpan<byte> b) => BinaryPrimitives.ReadUInt32BigEndian(b);
    public static byte[] B16(int n) => [(byte)(n >> 8), (byte)n];
    public static byte[] B32(uint n) => [(byte)(n >> 24), (byte)(n >> 16), (byte)(n >> 8), (byte)n];
    public static byte[] Join(params byte[][] parts) => [.. parts.SelectMany(x => x)];

    /// <summary>
    /// Equals the first HKDF-Expand block with root as PRK and label as info, giving a 32-byte key
    /// per label.
    /// </summary>
    public static byte[] Key(byte[] root, string label) => HMACSHA256.HashData(root, Join(Encoding.ASCII.GetBytes(label), [1]));

    /// <summary>Whitespace und BOM am Datei-Ende sind unvermeidlich – strikter Hex nach dem Entfernen.</summary>
    public static byte[] Root(string text)
    {
        // The BOM is stripped only where it leads the trimmed text; 64 hex digits yield a 32-byte
        // root.
        text = text.Trim().TrimStart('\uFEFF');
        if (text.Length != 64 || !text.All(Uri.IsHexDigit))
            throw new System.FormatException("K0 muss aus genau 64 Hex-Zeichen bestehen.");
        return Convert.FromHexString(text);
    }

    public static byte[] TlvBytes(params Tlv[] tlvs) =>
        Join([.. tlvs.Select(t => Join(B16(t.Type), B16(t.Data.Length), t.Data))]);

    private static (int, byte[]) EncodeInt(int n)
    {
        // Returns the header nibble and extension bytes for a delta or length: 12 stays inline,
        // 200 gives 13 plus byte 187, and 300 gives 14 plus 0x001F.
        if (n < 13) return (n, []);
        if (n < 269) return (13, [(byte)(n - 13)]);
        return (14, B16(n - 269));
    }

    public static byte[] Encode(string uri, byte[] payload, byte[] key, byte[] sender,
        uint session, uint sequence, ushort endpoint = 0)
    {
        // Path segments come first as option 11, followed by the other options in rising number
        // order, which the delta encoding requires.
        var options = uri.TrimStart('/').Split('/').Select(s => (11, Encoding.UTF8.GetBytes(s))).ToList();
        options.AddRange(new[] { (2076, new byte[] { 0 }), (2108, Join(sender, B16(endpoint))),
            (2140, new byte[2]), (2172, B32(session)), (2204, B32(sequence)) });
        // The authenticated bytes are the URI text, the five option values in list order, and the
        // payload; Decode rebuilds them in the same order.
        var authData = Join(Encoding.UTF8.GetBytes(uri),
            Join([.. options.Where(o => o.Item1 != 11).Select(o => o.Item2)]), payload);
        options.Add((2236, HMACSHA256.HashData(key, authData)));
        using var ms = new MemoryStream();
        // 0x50 sets version 1, non-confirmable and no token, 0x02 is the code, and the message ID
        // is the low 16 bits of the sequence.
        ms.Write(Join([0x50, 0x02], B16((int)sequence & 0xFFFF)));
        var last = 0;
        foreach (var (n, v) in options)
        {
            // 2108 after 2076 gives delta 32, which is written as nibble 13 plus byte 19.
            var (d1, x1) = EncodeInt(n - last); var (d2, x2) = EncodeInt(v.Length);
            ms.WriteByte((byte)(d1 * 16 + d2)); ms.Write(x1); ms.Write(x2); ms.Write(v);
            last = n;
        }
        ms.WriteByte(0xFF); ms.Write(payload);
        return ms.ToArray();
    }

    public static Packet Decode(byte[] p, byte[] key)
    {
        // Accepts only version 1, non-confirmable, code 0.02 packets with at most eight token
        // bytes.
        if (p.Length < 5 || p.Length > 1472 || p[0] >> 6 != 1 || (p[0] >> 4 & 3) != 1 || p[1] != 2 || (p[0] & 0x0F) > 8)
            throw new System.FormatException("Ungültiger CoAP-Header.");
        var pos = 4 + (p[0] & 0x0F); var num = 0;
        var opts = new Dictionary<int, byte[]>(); var parts = new List<string>();
        int Ext(int n)
        {
            if (n < 13) return n;
            if (n == 15) throw new System.FormatException("CoAP-Option 15.");
            var count = n - 12;
            if (pos + count > p.Length) throw new System.FormatException("Verkürzte Option.");
            var x = count == 1 ? p[pos] + 13 : U16(p.AsSpan(pos)) + 269; pos += count; return x;
        }
        while (pos < p.Length && p[pos] != 0xFF)
        {
            var b = p[pos++]; num += Ext(b >> 4); var len = Ext(b & 0x0F);
            if (pos + len > p.Length) throw new System.FormatException("Optionslänge.");
            var v = p[pos..(pos + len)]; pos += len;
            // Path segments may repeat, but any other option number seen twice is rejected.
            if (num == 11) parts.Add(Encoding.UTF8.GetString(v));
            else if (!opts.TryAdd(num, v)) throw new System.FormatException("Doppelte Option.");
        }
        // Requires the 0xFF marker and at least one payload byte, and leaves pos at the payload
        // start.
        if (pos >= p.Length || ++pos >= p.Length) throw new System.FormatException("Payload fehlt.");
        foreach (var (o, n) in new[] { (2076, 1), (2108, 8), (2140, 2), (2172, 4), (2204, 4), (2236, 32) })
            if (!opts.TryGetValue(o, out var v) || v.Length != n)
                throw new System.FormatException("Sig-Net-Pflichtoption fehlt.");
        if (opts[2076][0] != 0 || U16(opts[2140]) != 0)
            throw new System.FormatException("Nicht unterstützter Sicherheitsmodus.");
        var uri = "/" + string.Join('/', parts);
        var payload = p[pos..];
        var authData = Join(Encoding.UTF8.GetBytes(uri),
            Join([.. new[] { 2076, 2108, 2140, 2172, 2204 }.Select(n => opts[n])]), payload);
        if (!CryptographicOperations.FixedTimeEquals(opts[2236], HMACSHA256.HashData(key, authData)))
            throw new CryptographicException("HMAC ungültig (K0/Scope prüfen).");
        var tlvs = new List<Tlv>();
        // TLVs are parsed only after the MAC check and must fill the payload exactly, so 1 to 3
        // trailing bytes throw.
        while (pos < p.Length)
        {
            if (p.Length - pos < 4) throw new System.FormatException("Verkürzter TLV.");
            var t = U16(p.AsSpan(pos)); var l = U16(p.AsSpan(pos + 2)); pos += 4;
            if (pos + l > p.Length) throw new System.FormatException("TLV-Länge.");
            tlvs.Add(new Tlv(t, p[pos..(pos + l)])); pos += l;
        }
        return new Packet(uri, opts[2108][..6], U16(opts[2108].AsSpan(6)), U32(opts[2172]), U32(opts[2204]), tlvs);
    }

    public static byte[] Rdm(byte[] uid, byte[] controller, byte tn, ushort pid, byte cc, byte[] data)
    {
        if (uid.Length != 6 || controller.Length != 6 || data.Length > 231) throw new System.ArgumentException("RDM-Länge.");
        // The length byte counts every byte except the checksum: 3 start bytes, two 6-byte UIDs,
        // six single bytes, the PID and the data-length byte make 24.
        var @base = Join([204, 1, (byte)(24 + data.Length)], uid, controller, [tn, 1, 0, 0, 0, cc], B16(pid), [(byte)data.Length], data);
        // The checksum is the byte sum modulo 65536, big-endian, so empty data gives a 26-byte
        // frame.
        return Join(@base, B16(@base.Sum(b => b) & 0xFFFF));
    }
    public static void ValidateRdm(byte[] frame)
    {
        // Checks the 26 to 257 byte bounds and that the length byte equals both the frame length
        // minus 2 and 24 plus byte 23, then recomputes the checksum as Rdm does.
        if (frame.Length < 26 || frame.Length > 257 || frame[0] != 204 || frame[1] != 1 || frame[2] + 2 != frame.Length
            || frame[2] != 24 + frame[23] || (frame.Take(frame.Length - 2).Sum(b => b) & 0xFFFF) != U16(frame.AsSpan(frame.Length - 2)))
            throw new System.FormatException("Ungültige RDM-Länge oder Prüfsumme.");
    }
}

public record Tlv(ushort Type, byte[] Data)
{
    public Tlv(ushort type) : this(type, []) { }
}

public record Packet(string Uri, byte[] Sender, ushort Endpoint, uint Session, uint Sequence, List<Tlv> Tlvs);
