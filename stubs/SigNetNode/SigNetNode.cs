// Stand-in for a Sig-Net node, the device that SigNetClient and DmxTransport talk to: no node exists on
// these machines. It runs on its own network namespace host (stubs/node-host.sh) and keeps real state:
// two RDM devices whose start address and identify a SET changes and a GET reads back, and a universe
// whose 512-channel output the level packets set. With --source SECONDS it stands in instead for another
// Sig-Net sender (a console) on that universe, for DmxTests.Receive.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace RalmeRen.Stubs;

static class SigNetNode
{
    const string Tuid = "0A1B2C3D4E01";

    sealed class Device(string uid, int footprint, string? label)
    {
        public readonly byte[] Uid = Hex(uid); public readonly int Footprint = footprint; public readonly string? Label = label;
        public int Address = 1; public bool Identify;
    }

    static byte[] Hex(string text) => [.. Enumerable.Range(0, text.Length / 2).Select(i => Convert.ToByte(text.Substring(i * 2, 2), 16))];

    static void Main(string[] args)
    {
        string Arg(string name, string fallback) { var i = Array.IndexOf(args, name); return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback; }
        var root = Wire.Root(File.ReadAllText(Arg("--key-file", "stubs/k0.txt")));
        var scope = Arg("--scope", "local"); var universe = int.Parse(Arg("--universe", "1"));
        var address = IPAddress.Parse(Arg("--address", "198.18.0.2"));
        // One session per start, higher than the last start's; the sequence rises within it.
        var session = (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds(); uint sequence = 0;
        using var udp = new UdpClient(AddressFamily.InterNetwork);
        udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, address.GetAddressBytes());
        udp.MulticastLoopback = false;
        var level = $"/sig-net/v1/{scope}/level/{universe}";
        if (args.Contains("--source")) { Source(udp, root, level, universe, session, int.Parse(Arg("--source", "10"))); return; }

        udp.Client.Bind(new IPEndPoint(IPAddress.Any, 5683));
        udp.JoinMulticastGroup(IPAddress.Parse("239.254.255.252"), address);
        udp.JoinMulticastGroup(DmxCodec.Group(universe), address);
        var poll = $"/sig-net/v1/{scope}/poll"; var manager = $"/sig-net/v1/{scope}/manager/{Tuid}/1";
        var keys = new Dictionary<string, byte[]> { [poll] = Wire.Key(root, "Sig-Net-Manager-v1"), [manager] = Wire.Key(root, "Sig-Net-Manager-v1-" + Tuid), [level] = Wire.Key(root, "Sig-Net-Sender-v1") };
        var citizen = Wire.Key(root, "Sig-Net-Citizen-v1");
        var replies = new IPEndPoint(IPAddress.Parse("239.254.255.254"), 5683);
        Device[] devices = [new("0A1B00000001", 4, "Ersatz-Dimmer"), new("0A1B00000002", 24, null)];
        var output = new byte[512];
        Console.WriteLine($"bereit: Node {Tuid} auf {address}, Scope {scope}, Universe {universe}");
        while (true)
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            var p = udp.Receive(ref from);
            var uri = keys.Keys.FirstOrDefault(u => Wire.HasUriPrefix(p, u));
            if (uri is null) continue;
            Packet request;
            // What fails the check with its URI's key is ignored.
            try { request = Wire.Decode(p, keys[uri]); } catch (Exception) { continue; }
            if (request.Uri != uri) continue;
            if (uri == level) { try { output = DmxCodec.Levels(request, scope, universe).Full; } catch (FormatException) { } continue; }
            foreach (var reply in uri == poll ? Poll(request) : Manage(request))
            {
                var packet = Wire.Encode(uri, Wire.TlvBytes(reply), citizen, Hex(Tuid), session, ++sequence, 1);
                udp.Send(packet, packet.Length, replies);
            }
        }

        static IEnumerable<Tlv[]> Poll(Packet request)
        {
            if (request.Tlvs.Any(t => t.Type == 1))
                yield return [new(2, Hex(Tuid)), new(0x0605, [0, .. Encoding.UTF8.GetBytes("Ersatz-Node")]),
                    new(0x060B, [0, .. Encoding.UTF8.GetBytes("SigNetNode-Stand-in")]), new(0x0604, [0, 1, .. Encoding.UTF8.GetBytes("0.1")])];
        }

        IEnumerable<Tlv[]> Manage(Packet request)
        {
            foreach (var tlv in request.Tlvs)
            {
                if (tlv.Type == 0x0901) yield return [new(0x0901, Wire.B16(universe))];
                else if (tlv.Type == 0xFF03) yield return [new(0xFF03, output)];
                // The table of devices goes out in parts, one device a part.
                else if (tlv.Type == 0x0303)
                    for (var i = 0; i < devices.Length; i++) yield return [new(0x0304, [(byte)(i + 1), (byte)devices.Length, .. devices[i].Uid])];
                else if (tlv.Type == 0x0301 && Rdm(tlv.Data) is { } response) yield return [new(0x0302, response)];
            }
        }

        byte[]? Rdm(byte[] f)
        {
            try { Wire.ValidateRdm(f); } catch (FormatException) { return null; }
            var device = devices.FirstOrDefault(d => d.Uid.SequenceEqual(f.Skip(3).Take(6)));
            if (device is null || f[20] is not (0x20 or 0x30)) return null;
            var pid = Wire.U16(f.AsSpan(21)); var set = f[20] == 0x30; var data = f.Skip(24).Take(f[23]).ToArray();
            byte[]? answer = null;
            if (pid == 0x0060 && !set) answer = [1, 0, 0x00, 0x01, 0x01, 0x01, .. Wire.B32(1), .. Wire.B16(device.Footprint), 1, 1, .. Wire.B16(device.Address), 0, 0, 0];
            else if (pid == 0x00F0 && !set) answer = Wire.B16(device.Address);
            else if (pid == 0x00F0 && data.Length == 2 && Wire.U16(data) is >= 1 and <= 512) { device.Address = Wire.U16(data); answer = []; }
            else if (pid == 0x1000 && !set) answer = [(byte)(device.Identify ? 1 : 0)];
            else if (pid == 0x1000 && data.Length == 1 && data[0] <= 1) { device.Identify = data[0] == 1; answer = []; }
            else if (pid == 0x0080 && !set && device.Label is not null) answer = Encoding.ASCII.GetBytes(device.Label);
            // ACK with the data, or NACK with reason 0 where the device has no such PID or value.
            var frame = Wire.Rdm(f.Skip(9).Take(6).ToArray(), device.Uid, f[15], pid, (byte)(f[20] + 1), answer ?? [0, 0]);
            frame[16] = (byte)(answer is null ? 2 : 0);
            var body = frame.Take(frame.Length - 2).ToArray();
            return [.. body, .. Wire.B16(body.Sum(b => b) & 0xFFFF)];
        }
    }

    /// <summary>
    /// Sends DmxTests.Pattern() as full 512-slot frames and its first 12 values as 12-slot frames for the
    /// given time, with its own identity, and every tenth frame one more signed with another key.
    /// </summary>
    static void Source(UdpClient udp, byte[] root, string uri, int universe, uint session, int seconds)
    {
        var key = Wire.Key(root, "Sig-Net-Sender-v1"); var other = Wire.Key(Hex(new string('5', 64)), "Sig-Net-Sender-v1");
        var group = new IPEndPoint(DmxCodec.Group(universe), 5683); var pattern = DmxTests.Pattern();
        void Send(byte[] levels, byte[] signature, uint sequence)
        {
            var packet = Wire.Encode(uri, Wire.TlvBytes(new(258, [100]), new(257, levels)), signature, Hex("0A1B2C3D4E02"), session, sequence, 1);
            udp.Send(packet, packet.Length, group);
        }
        uint sent = 0;
        for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until; Thread.Sleep(50))
        {
            Send(sent % 2 == 0 ? pattern : [.. pattern.Take(12)], key, ++sent);
            if (sent % 10 == 1) Send(pattern, other, sent);
        }
        Console.WriteLine($"{sent} Levelpakete gesendet.");
    }
}
