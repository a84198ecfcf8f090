/*
 * Tests and helpers for sending and receiving 512-channel DMX level frames over Sig-Net. DmxCodec
 * maps universes to multicast groups, scales levels by a master value and unpacks a packet's level
 * TLVs into a zero-filled 512-byte frame. Unit checks the codec offline, Live sends patterns to a
 * real node and confirms them through the node's output readback, then restores the node's prior
 * output, and Receive listens for frames from another sender and checks each against the expected
 * pattern. Both live tests write JSON reports to the output path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;

namespace RalmeRen;
public static class DmxTests
{
    /// <summary>
    /// Fixed 512-byte test pattern, for example 19 at index 0 and 56 at index 1, so any reordered
    /// or dropped channel shows up as a mismatch.
    /// </summary>
    public static byte[] Pattern() => Enumerable.Range(0, 512).Select(i => (byte)((i * 37 + 19) & 255)).ToArray();
    public static void Unit()
    {
        static void Check(bool ok, string m) { if (!ok) throw new Exception(m); }
        // Universe 110 wraps to group .1 because (110 - 1) % 109 + 1 = 1.
        Check(DmxCodec.Group(1).ToString() == "239.254.0.1" && DmxCodec.Group(109).ToString() == "239.254.0.109" && DmxCodec.Group(110).ToString() == "239.254.0.1", "DMX multicast mapping");
        var levels = Pattern();
        Check(DmxCodec.Scale(levels, 255, false).SequenceEqual(levels), "Master 255");
        Check(DmxCodec.Scale(levels, 0, false).All(x => x == 0), "Master 0");
        Check(DmxCodec.Scale(levels, 255, true).All(x => x == 0), "Blackout");
        var key = new byte[32];
        var source = new byte[] { 2, 3, 4, 5, 6, 7 };
        var packet = Wire.Decode(Wire.Encode("/sig-net/v1/local/level/1", Wire.TlvBytes(new Tlv(258, new byte[] { 100 }), new Tlv(257, levels)), key, source, 10, 11, 1), key);
        Check(packet.Endpoint == 1 && DmxCodec.Levels(packet, "local", 1).Full.SequenceEqual(levels), "512-channel packet");
        // Keeps the valid URI and endpoint but swaps in a two-slot level TLV, to test that the
        // missing slots come back as zeros.
        var shortPacket = packet with { Tlvs = new List<Tlv>(1) { new(257, new byte[] { 5, 7 }) } };
        var res = DmxCodec.Levels(shortPacket, "local", 1);
        Check(res.ReceivedSlots == 2 && res.Full[0] == 5 && res.Full[1] == 7 && res.Full.Skip(2).All(x => x == 0), "Short frame zero fill");
        // Each entry breaks one rule of Levels: endpoint 0, a universe other than 1 in the URI,
        // two level TLVs, and a type 258 TLV with a byte above 200.
        Packet[] bad = { packet with { Endpoint = 0 }, packet with { Uri = "/sig-net/v1/local/level/110" }, packet with { Tlvs = new List<Tlv>(2) { new(257, levels), new(257, levels) } }, packet with { Tlvs = new List<Tlv> { new(258, new byte[] { 201 }), new(257, levels) } } };
        foreach (var p in bad) { var rejected = false; try { DmxCodec.Levels(p, "local", 1); } catch (FormatException) { rejected = true; } Check(rejected, "Reject malformed/wrong universe DMX"); }
    }
    public static async Task Live(Func<string, string> arg, string output)
    {
        var key = Wire.Root(File.ReadAllText(arg("--key-file") ?? throw new ArgumentException("--key-file fehlt")));
        var nic = System.Net.IPAddress.Parse(arg("--interface") ?? throw new ArgumentException("--interface fehlt"));
        await using var client = new SigNetClient(nic, key, arg("--scope") ?? "local");
        await using var dmx = client.CreateDmxTransport();
        // The key is wiped only after the client and transport are built from it.
        CryptographicOperations.ZeroMemory(key);
        var node = (await client.SearchAsync()).Single(n => n.Ip == arg("--target"));
        var universe = await client.ReadUniverseAsync(node);
        dmx.SetUniverse(universe);
        // Captured before any test frame is sent, so the finally block can put the node back as it
        // was.
        var original = await client.ReadOutputAsync(node);
        File.WriteAllText(output + ".original.json", JsonSerializer.Serialize(new { node, universe, channels = original }, DeviceTest.Json));
        var results = new List<object>();
        bool restored = false; string? failure = null;
        try
        {
            foreach (var (name, values) in new[] { ("512-channel pattern", Pattern()), ("master 128", DmxCodec.Scale(Pattern(), 128, false)), ("blackout", DmxCodec.Scale(Pattern(), 255, true)) })
            {
                await Send(dmx, client, node, values);
                results.Add(new { test = name, channelsMatched = 512, sha256 = Convert.ToHexString(SHA256.HashData(values)) });
            }
        }
        catch (Exception e) { failure = e.Message; }
        finally
        {
            // The inner finally writes the report even if restoring throws; in that case the
            // exception leaves here and the check below is not reached.
            try { await Send(dmx, client, node, original); restored = true; }
            finally { File.WriteAllText(output, JsonSerializer.Serialize(new { node, universe, results, restored, failure, sent = dmx.Sent, evidence = "C# Sig-Net TX → real node → authenticated 512-channel node feedback. No physical DMX-input source attached." }, DeviceTest.Json)); }
        }
        if (failure != null || !restored) throw new IOException(failure ?? "Wiederherstellung fehlgeschlagen.");
    }
    static async Task Send(DmxTransport t, SigNetClient c, NodeInfo n, byte[] wanted)
    {
        // About one second of repeated sends (30 × 33 ms) before any readback, then up to five
        // readbacks, resending between them; throws if none matches all 512 channels.
        for (var i = 0; i < 30; i++) { await t.SendAsync(wanted, 100); await Task.Delay(33); }
        for (var i = 0; i < 5; i++)
        {
            if ((await c.ReadOutputAsync(n)).SequenceEqual(wanted)) return;
            await t.SendAsync(wanted, 100); await Task.Delay(100);
        }
        throw new IOException("Node-Rückmeldung stimmt nicht mit allen 512 gesendeten Kanälen überein.");
    }
    public static async Task Receive(Func<string, string> arg, string output)
    {
        var frames = new List<DmxFrame>(); var gate = new object();
        var key = Wire.Root(File.ReadAllText(arg("--key-file") ?? throw new ArgumentException("--key-file fehlt")));
        var nic = System.Net.IPAddress.Parse(arg("--interface") ?? throw new ArgumentException("--interface fehlt"));
        var receiver = new DmxTransport(nic, key, arg("--scope") ?? "local");
        Exception? failure = null; try
        {
            CryptographicOperations.ZeroMemory(key);
            receiver.SetUniverse(int.Parse(arg("--universe") ?? "1"));
            // The handler may run on another thread, so the list is locked and capped at 1000
            // frames.
            receiver.Received += frame => { lock (gate) if (frames.Count < 1000) frames.Add(frame); };
            // The marker file tells an outside sender that the receiver is listening.
            File.WriteAllText(output + ".ready", "ready");
            await Task.Delay(TimeSpan.FromSeconds(int.Parse(arg("--seconds") ?? "12")));
            lock (gate)
            {
                var got = frames.Any(f => f.Slots == 512 && f.Levels.SequenceEqual(Pattern()));
                var shortFrame = frames.Any(f => f.Slots == 12 && f.Levels.Take(12).SequenceEqual(Pattern().Take(12)) && f.Levels.Skip(12).All(x => x == 0));
                // Every frame must be either the full pattern or a 12-slot frame whose remaining
                // 500 levels are zero.
                var strict = frames.All(f => f.Slots == 512 ? f.Levels.SequenceEqual(Pattern()) : f.Slots == 12 && f.Levels.Take(12).SequenceEqual(Pattern().Take(12)) && f.Levels.Skip(12).All(x => x == 0));
                File.WriteAllText(output, JsonSerializer.Serialize(new { receiver.Accepted, receiver.Rejected, receiver.Gaps, full = got, shortFrame, onlyExpected = strict, sources = frames.Select(f => f.Source).Distinct(), evidence = "Independent network source; not a physical DMX-input test" }, DeviceTest.Json));
                // Also requires at least two rejected packets, so the sender's malformed frames
                // must have been seen and refused.
                if (!got || !shortFrame || !strict || receiver.Rejected < 2) throw new IOException("DMX RX-Test nicht vollständig bestanden.");
            }
        }
        catch (Exception e) { failure = e; }
        finally { await receiver.DisposeAsync(); }
        // Rethrows after the receiver is disposed, keeping the exception's original stack trace.
        if (failure != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
    }

}
public record DmxFrame(DateTimeOffset Time, string Source, ushort Universe, uint Session, uint Sequence, int Slots, byte[] Levels);
public static class DmxCodec
{
    public static System.Net.IPAddress Group(int universe)
    {
        // Range is checked before mapping, so 0 or 64000 throw instead of wrapping.
        if (universe is < 1 or > 63999) throw new ArgumentOutOfRangeException(nameof(universe));
        return System.Net.IPAddress.Parse($"239.254.0.{((universe - 1) % 109) + 1}");
    }
    public static byte[] Scale(byte[] levels, int master, bool blackout)
    {
        if (levels.Length != 512 || master is < 0 or > 255) throw new ArgumentException("DMX-Pegelbereich.");
        // Rounds to nearest: master 255 returns each value unchanged, and v = 200 with master 128
        // gives (25600 + 127) / 255 = 100.
        return levels.Select(v => blackout ? (byte)0 : (byte)((v * master + 127) / 255)).ToArray();
    }
    public static (byte[] Full, int ReceivedSlots) Levels(Packet packet, string scope, int universe)
    {
        // The URI must match scope and universe exactly, and endpoints 0 and 65535 are refused.
        if (packet.Uri != $"/sig-net/v1/{scope}/level/{universe}" || packet.Endpoint is 0 or ushort.MaxValue) throw new FormatException("Falsches Universe/Scope/Endpunkt.");
        byte[]? page = null; var highRes = false;
        foreach (var tlv in packet.Tlvs)
        {
            if (tlv.Data.Length is < 1 or > 512) throw new FormatException("DMX-TLV-Länge.");
            // At most one type 258 TLV is skipped, and only before the level TLV and only if no
            // byte exceeds 200; any other place or content falls through to the throw below.
            if (tlv.Type == 258 && !highRes && page == null && tlv.Data.All(b => b <= 200)) { highRes = true; continue; }
            if (tlv.Type != 257 || page != null) throw new FormatException("Ungültige DMX-TLV-Folge.");
            page = tlv.Data;
        }
        if (page == null) throw new FormatException("DMX-Level fehlen.");
        // Slots past the received length stay zero, and the second value reports how many were
        // actually sent.
        var full = new byte[512]; page.CopyTo(full, 0); return (full, page.Length);
    }
}
