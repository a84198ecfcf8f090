/*
 * Runs a Sig-Net manager over UDP port 5683 on one IPv4 interface. It sends signed requests built
 * by Wire with keys derived from K0, and one background loop decodes every incoming packet. That
 * loop drops replays and fans accepted packets out to short-lived subscriber channels. Each public
 * operation holds the operation semaphore, subscribes, sends its request, then reads its channel
 * until a matching reply arrives or a timeout fires. This makes request/response exchanges
 * strictly sequential, and the sequence and transaction counters change only inside them.
 * DisposeAsync stops the loop before the key material is zeroed.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace RalmeRen;

public sealed class SigNetClient : IAsyncDisposable
{
    readonly UdpClient udp;
    readonly CancellationTokenSource stop = new();
    readonly Task receiver;
    readonly SemaphoreSlim operation = new(1, 1);
    readonly object sync = new();
    readonly List<Channel<Received>> subscribers = [];
    readonly byte[] root;
    readonly byte[] citizen;
    readonly byte[] sender;
    readonly uint session;
    uint sequence;
    /// <summary>
    /// Highest (session, sequence) accepted so far per sender hex ID, guarded by sync; later
    /// packets must compare strictly greater.
    /// </summary>
    readonly Dictionary<string, (uint Session, uint Sequence)> fresh = [];
    byte tn;

    public event Action<Telegram>? Logged;
    public string Identity => Convert.ToHexString(sender);

    readonly string scope;
    readonly IPAddress networkInterface;

    public SigNetClient(IPAddress networkInterface, byte[] k0, string scope)
    {
        if (networkInterface.AddressFamily != AddressFamily.InterNetwork) throw new ArgumentException("IPv4-Netzwerkkarte erforderlich.");
        if (scope.Length is < 1 or > 32 || scope.Any(c => !char.IsAsciiLetterOrDigit(c) && !"._~-".Contains(c))) throw new ArgumentException("Scope: 1–32 Zeichen, Buchstaben/Ziffern/._~-");
        if (k0.Length != 32) throw new ArgumentException("K0-Länge.");
        this.scope = scope;
        this.networkInterface = networkInterface;
        // Copied, so zeroing on dispose or on constructor failure clears only this instance's
        // copy.
        root = k0.ToArray();
        citizen = Wire.Key(root, "Sig-Net-Citizen-v1");
        (sender, session) = ReserveIdentity();
        udp = new UdpClient(AddressFamily.InterNetwork);
        try
        {
            udp.ExclusiveAddressUse = false;
            // Address reuse lets other sockets on the same machine bind port 5683 alongside this
            // one.
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, 5683));
            udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, networkInterface.GetAddressBytes());
            udp.JoinMulticastGroup(IPAddress.Parse("239.254.255.253"), networkInterface);
            udp.JoinMulticastGroup(IPAddress.Parse("239.254.255.254"), networkInterface);
            udp.MulticastLoopback = false;
            // Started last, so the loop only runs on a fully bound and joined socket; if anything
            // above throws, the socket is disposed and both keys zeroed before rethrowing.
            receiver = ReceiveLoop();
        }
        catch
        {
            udp.Dispose();
            CryptographicOperations.ZeroMemory(root);
            CryptographicOperations.ZeroMemory(citizen);
            throw;
        }
    }


    /// <summary>
    /// Persists a 6-byte sender ID and a session number across runs and bumps the session on every
    /// call. A named local mutex keeps concurrent processes from racing on the file; an abandoned
    /// mutex is treated as acquired.
    /// </summary>
    internal static (byte[] Identity, uint Session) ReserveIdentity()
    {
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalmeRen");
        Directory.CreateDirectory(directory);
        using var mutex = new Mutex(false, @"Local\RalmeRenIdentity");
        try { if (!mutex.WaitOne(5000)) throw new IOException("Senderidentität wird gerade verwendet."); }
        catch (AbandonedMutexException) { }
        try
        {
            var file = Path.Combine(directory, "identity.json");
            var previous = File.Exists(file) ? JsonSerializer.Deserialize<IdentityState>(File.ReadAllText(file)) : null;
            var identity = previous is null ? RandomNumberGenerator.GetBytes(6) : Convert.FromHexString(previous.Id);
            if (identity.Length != 6) throw new IOException("Ungültige gespeicherte Senderidentität.");
            // Only a freshly generated ID is adjusted: bit 1 is set and bit 0 cleared, e.g. 0x35
            // becomes 0x36.
            if (previous is null) { identity[0] = (byte)((identity[0] | 2) & 0xFE); }
            // A stored session 41 yields 42; with no file the current Unix seconds plus one is
            // used. Overflow at uint.MaxValue throws.
            var session = checked((previous?.Session ?? (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds()) + 1);
            var temporary = file + ".tmp";
            // Written to a temporary file and moved over the original, so a crash never leaves a
            // half-written identity.json.
            File.WriteAllText(temporary, JsonSerializer.Serialize(new IdentityState(Convert.ToHexString(identity), session)));
            File.Move(temporary, file, overwrite: true);
            return (identity, session);
        }
        finally { mutex.ReleaseMutex(); }
    }

    void Log(string dir, string peer, string text, byte[]? data = null)
               => Logged?.Invoke(new(DateTimeOffset.Now, dir, peer, text,
                   data is null ? "" : Convert.ToHexString(data)));

    /// <summary>
    /// Runs until stop is cancelled. While not stopping, socket errors skip a packet, and decode
    /// failures are logged and skipped, so one bad datagram never ends the loop.
    /// </summary>
    async Task ReceiveLoop()
    {
        while (!stop.IsCancellationRequested)
        {
            UdpReceiveResult packet;
            try { packet = await udp.ReceiveAsync(stop.Token); }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { return; }
            // Disposal can end the receive with ObjectDisposedException, or under Mono with a
            // NullReferenceException from BeginReceive; once stopping, any of them ends the loop.
            catch (Exception) when (stop.IsCancellationRequested) { return; }
            catch (SocketException) { if (!stop.IsCancellationRequested) continue; return; }
            Packet parsed;
            try { parsed = Wire.Decode(packet.Buffer, citizen); }
            catch (Exception ex) { Log("RX-FEHLER", packet.RemoteEndPoint.ToString(), ex.Message, packet.Buffer); continue; }
            var sender = Convert.ToHexString(parsed.Sender);
            bool accepted;
            lock (sync)
            {
                // Packets from endpoint 0 count only when they come from this client's own
                // interface address. Replay order compares session first, then sequence: after
                // (42,7), (42,7) is rejected, while (42,8) and (43,1) pass.
                if (parsed.Endpoint == 0 && !Equals(packet.RemoteEndPoint.Address, networkInterface)) accepted = false;
                else if (fresh.TryGetValue(sender, out var last) && (parsed.Session, parsed.Sequence).CompareTo(last) <= 0) accepted = false;
                else { fresh[sender] = (parsed.Session, parsed.Sequence); accepted = true; }
            }
            if (!accepted) { Log("RX-DUP", packet.RemoteEndPoint.ToString(), "Replay/alte Sitzung", packet.Buffer); continue; }
            Log("RX", packet.RemoteEndPoint.ToString(), parsed.Uri + " · " + Describe(parsed.Tlvs), packet.Buffer);
            // The lock keeps the subscriber list stable while iterating. TryWrite never blocks,
            // because full channels drop their oldest item.
            lock (sync)
                foreach (var subscriber in subscribers) subscriber.Writer.TryWrite(new Received(parsed, packet.RemoteEndPoint));
        }
    }

    /// <summary>
    /// Renders TLVs for the log. Type 770 (0x0302) with at least 26 bytes is shown field by field,
    /// with the parameter data between offset 24 and the last two bytes; any other TLV shows only
    /// its type and length.
    /// </summary>
    static string Describe(IEnumerable<Tlv> list)
        => string.Join("; ", list.Select(t => t.Type == 770 && t.Data.Length >= 26
            ? $"RDM PID {Wire.U16(t.Data.AsSpan(21)):X4} CC {t.Data[20]:X2} TN {t.Data[15]} Typ {t.Data[16]} PD {Convert.ToHexString(t.Data[24..^2])}"
            : $"TID {t.Type:X4} ({t.Data.Length} B)"));

    Channel<Received> Subscribe()
    {
        // Bounded at 512 with DropOldest, so a slow reader loses old packets instead of stalling
        // the receive loop.
        var channel = Channel.CreateBounded<Received>(new BoundedChannelOptions(512) { FullMode = BoundedChannelFullMode.DropOldest });
        lock (sync) subscribers.Add(channel);
        return channel;
    }

    void Unsubscribe(Channel<Received> channel)
    {
        lock (sync) subscribers.Remove(channel);
        // Completing the writer ends any ReadAllAsync still enumerating this channel.
        channel.Writer.TryComplete();
    }

    async Task Send(IPAddress target, string uri, params Tlv[] tlvs)
    {
        // Manager URIs look like /sig-net/v1/{scope}/manager/{tuid}/1, so Split('/')[5] is the
        // TUID segment and each node gets its own derived key. Poll URIs use the base label.
        var key = uri.EndsWith("/poll")
            ? Wire.Key(root, "Sig-Net-Manager-v1")
            : Wire.Key(root, "Sig-Net-Manager-v1-" + uri.Split('/')[5]);
        byte[] packet;
        // The derived key is zeroed even if encoding throws. The sequence increments before use,
        // and overflow throws rather than wrapping back to a value the peer would reject.
        try { packet = Wire.Encode(uri, Wire.TlvBytes(tlvs), key, sender, session, checked(++sequence), 0); }
        finally { CryptographicOperations.ZeroMemory(key); }
        await udp.SendAsync(packet, new IPEndPoint(target, 5683));
        Log("TX", target + ":5683", uri + " · S" + session + "/" + sequence + " · " + Describe(tlvs), packet);
    }

    string Manager(NodeInfo node) => $"/sig-net/v1/{scope}/manager/{node.Tuid}/1";

    public DmxTransport CreateDmxTransport() => new(networkInterface, root, scope);

    public Task<byte[]> ReadOutputAsync(NodeInfo node)
        => ReadPropertyAsync(node, 0xFF03, 512);

    public async Task<int> ReadUniverseAsync(NodeInfo node)
    {
        return Wire.U16(await ReadPropertyAsync(node, 0x0901, 2));
    }

    /// <summary>
    /// Returns the first TLV of the requested type from a matching reply, which must be exactly
    /// length bytes. Otherwise it throws FormatException, or TimeoutException after 1.5 s.
    /// IOException means the channel completed without a reply.
    /// </summary>
    async Task<byte[]> ReadPropertyAsync(NodeInfo node, ushort tid, int length)
    {
        await operation.WaitAsync();
        // Subscribing before sending ensures a fast reply cannot arrive before anyone is
        // listening.
        var channel = Subscribe();
        try
        {
            await Send(IPAddress.Parse(node.Ip), Manager(node), new Tlv(tid));
            using var timeout = new CancellationTokenSource(1500);
            try
            {
                await foreach (var r in channel.Reader.ReadAllAsync(timeout.Token))
                {
                    if (!Matches(r, node)) continue;
                    foreach (var tlv in r.Packet.Tlvs.Where(t => t.Type == tid))
                    {
                        if (tlv.Data.Length != length) throw new FormatException("Node-Rückmeldung: falsche Länge.");
                        return tlv.Data;
                    }
                }
            }
            catch (OperationCanceledException) when (timeout.IsCancellationRequested) { throw new TimeoutException("Keine DMX-Rückmeldung vom Node."); }
            throw new IOException("Empfang beendet.");
        }
        finally { Unsubscribe(channel); operation.Release(); }
    }

    /// <summary>
    /// The reply must come from the node's IP string, carry its TUID as sender, and use endpoint 1.
    /// </summary>
    bool Matches(Received r, NodeInfo n)
        => r.Source.Address.ToString() == n.Ip
        && Convert.ToHexString(r.Packet.Sender) == n.Tuid && r.Packet.Endpoint == 1;

    public async Task<List<NodeInfo>> SearchAsync(string? target = null)
    {
        await operation.WaitAsync();
        var channel = Subscribe();
        try
        {
            // Search criteria are this client's sender ID followed by fixed zero and 0xFF fields.
            var criteria = Wire.Join(sender, new byte[] { 0, 0, 0, 0 }, new byte[] { 0, 0, 0, 0, 0, 0 }, Enumerable.Repeat((byte)0xFF, 6).ToArray(), new byte[] { 0xFF, 0xFF, 3 });
            // A null or blank target uses the multicast address; otherwise the string must parse
            // as an IP address for a unicast poll.
            await Send(string.IsNullOrWhiteSpace(target) ? IPAddress.Parse("239.254.255.252") : IPAddress.Parse(target), "/sig-net/v1/" + scope + "/poll", new Tlv(1, criteria));
            var found = new Dictionary<string, NodeInfo>();
            using var timeout = new CancellationTokenSource(2500);
            try
            {
                // Collects replies for the full 2.5 s instead of stopping at the first, so the
                // timeout here is the normal end rather than an error.
                await foreach (var r in channel.Reader.ReadAllAsync(timeout.Token))
                {
                    if (!r.Packet.Tlvs.Any(t => t.Type == 2)) continue;
                    var tuid = Convert.ToHexString(r.Packet.Sender);
                    var node = found.GetValueOrDefault(tuid) ?? new NodeInfo(tuid, r.Source.Address.ToString(), "Sig-Net Node", "", "");
                    // Skips a fixed prefix of 1 or 2 bytes before the UTF-8 text. If the TLV is
                    // missing or too short, the earlier value is kept, so repeated replies from
                    // one node merge.
                    string InfoText(ushort tid, int skip, string previous) { var x = r.Packet.Tlvs.FirstOrDefault(t => t.Type == tid); return x is not null && x.Data.Length >= skip ? Encoding.UTF8.GetString(x.Data[skip..]).TrimEnd('\0') : previous; }
                    found[tuid] = node with { Label = InfoText(0x0605, 1, node.Label), Model = InfoText(0x060B, 1, node.Model), Firmware = InfoText(0x0604, 2, node.Firmware) };
                }
            }
            catch (OperationCanceledException) when (timeout.IsCancellationRequested) { }
            return found.Values.OrderBy(n => n.Ip).ToList();
        }
        finally { Unsubscribe(channel); operation.Release(); }
    }

    public async Task<List<string>> DiscoverAsync(NodeInfo node)
    {
        await operation.WaitAsync();
        var channel = Subscribe();
        try
        {
            await Send(IPAddress.Parse(node.Ip), Manager(node), new Tlv(0x0303, new byte[] { 1 }));
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(25));
            var parts = new Dictionary<int, byte[]>();
            var total = 0;
            try
            {
                await foreach (var r in channel.Reader.ReadAllAsync(timeout.Token))
                {
                    if (!Matches(r, node)) continue;
                    foreach (var tlv in r.Packet.Tlvs.Where(t => t.Type == 0x0304))
                    {
                        // Each 0x0304 TLV carries part number, part count, then 6-byte UIDs. Part
                        // numbers run from 1 to the count, and the payload length after those two
                        // bytes must be a multiple of 6.
                        if (tlv.Data.Length < 2 || (tlv.Data.Length - 2) % 6 != 0 || tlv.Data[0] == 0 || tlv.Data[0] > tlv.Data[1]) throw new FormatException("TOD-Paket ungültig.");
                        // A different part count means a new table started, so parts gathered for
                        // the old count are discarded.
                        if (total != 0 && total != tlv.Data[1]) parts.Clear();
                        total = tlv.Data[1];
                        parts[tlv.Data[0]] = tlv.Data[2..];
                        // With count 3, parts 1–3 are joined in key order, split into 6-byte UIDs,
                        // and duplicates removed.
                        if (parts.Count == total)
                            return parts.OrderBy(p => p.Key).SelectMany(p => p.Value.Chunk(6)).Select(Convert.ToHexString).Distinct().ToList();
                    }
                }
            }
            catch (OperationCanceledException) when (timeout.IsCancellationRequested) { throw new TimeoutException("Discovery ohne Antwort: RDM-Schalter, Ausgangsmodus, K0 und Scope prüfen."); }
            throw new IOException("Empfang beendet.");
        }
        finally { Unsubscribe(channel); operation.Release(); }
    }

    public Task<byte[]> QueryAsync(NodeInfo node, string uid, ushort pid, byte cc = 0x20, byte[]? data = null)
        => RdmRetry.RunAsync(pid, cc, () => QueryOnceAsync(node, uid, pid, cc, data), message => Log("WARN", node.Ip, message));

    async Task<byte[]> QueryOnceAsync(NodeInfo node, string uid, ushort pid, byte cc, byte[]? data)
    {
        await operation.WaitAsync();
        var channel = Subscribe();
        try
        {
            // The uid hex must decode to the 6 bytes the destination comparison below expects, or
            // no reply will match.
            var dest = Convert.FromHexString(uid);
            // The byte transaction counter wraps from 255 to 0, and it only changes while
            // operation is held.
            var transaction = ++tn;
            var rdm = Wire.Rdm(dest, sender, transaction, pid, cc, data ?? Array.Empty<byte>());
            await Send(IPAddress.Parse(node.Ip), Manager(node), new Tlv(0x0301, rdm), new Tlv(0x0306));
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(4));
            using var accumulated = new MemoryStream();
            var following = false;
            try
            {
                await foreach (var r in channel.Reader.ReadAllAsync(timeout.Token))
                {
                    if (!Matches(r, node)) continue;
                    foreach (var tlv in r.Packet.Tlvs.Where(t => t.Type == 0x0302))
                    {
                        var d = tlv.Data;
                        Wire.ValidateRdm(d);
                        // The reply must be addressed to this sender and come from the queried
                        // UID. Bytes 18 and 19 must be zero, and the command class must be the
                        // request's plus one.
                        if (!d.AsSpan(3, 6).SequenceEqual(sender) || !d.AsSpan(9, 6).SequenceEqual(dest)) continue;
                        if (d[18] != 0 || d[19] != 0) continue;
                        if (Wire.U16(d.AsSpan(21)) != pid || d[20] != cc + 1) continue;
                        // The transaction number is checked only on the first reply; after
                        // ACK_TIMER or a 0x03 part, follow-ups are accepted without it.
                        if (!following && d[15] != transaction) continue;
                        if (d[16] == 0x01)
                        {
                            if (d[23] != 2) throw new FormatException("ACK_TIMER-Länge.");
                            following = true;
                            // The two-byte delay counts 100 ms units plus 4 s margin: a value of
                            // 30 waits 7 s.
                            timeout.CancelAfter(TimeSpan.FromMilliseconds(Wire.U16(d.AsSpan(24)) * 100d + 4000));
                            continue;
                        }
                        if (d[16] == 0x02) throw new IOException($"RDM NACK für PID {pid:X4}: {Convert.ToHexString(d[24..^2])}");
                        if (d[16] != 0x00 && d[16] != 0x03) throw new FormatException("Unbekannter RDM-Antworttyp.");
                        // The parameter data runs from offset 24 and excludes the last two bytes.
                        // Type 0x03 marks more parts to come, each resetting the 4 s wait.
                        accumulated.Write(d, 24, d.Length - 26);
                        if (accumulated.Length > 1048576) throw new IOException("RDM-Antwort größer als 1 MiB.");
                        if (d[16] == 0x03) { following = true; timeout.CancelAfter(TimeSpan.FromSeconds(4)); continue; }
                        return accumulated.ToArray();
                    }
                }
            }
            catch (OperationCanceledException) when (timeout.IsCancellationRequested) { throw new TimeoutException($"Keine bestätigte RDM-Antwort für PID {pid:X4}. SET wird nicht automatisch wiederholt; Zustand zurücklesen."); }
            throw new IOException("Empfang beendet.");
        }
        finally { Unsubscribe(channel); operation.Release(); }
    }

    public async Task<DeviceState> ReadStateAsync(NodeInfo node, string uid)
    {
        // A DEVICE_INFO reply must be 19 bytes long; its footprint is read from offset 10.
        var info = await QueryAsync(node, uid, 0x0060);
        if (info.Length != 19) throw new FormatException("DEVICE_INFO-Länge.");
        var addr = await QueryAsync(node, uid, 0x00F0);
        var identify = await QueryAsync(node, uid, 0x1000);
        if (addr.Length != 2 || identify.Length != 1 || identify[0] > 1) throw new FormatException("Ungültiger Gerätewert.");
        string label;
        // A label query that throws IOException, such as a NACK, falls back to a default label
        // instead of failing the read.
        try { label = Encoding.ASCII.GetString(await QueryAsync(node, uid, 0x0080)).TrimEnd('\0'); }
        catch (IOException) { label = "RDM-Gerät"; }
        var footprint = Wire.U16(info.AsSpan(10));
        return new(uid, label, footprint, Wire.U16(addr), identify[0] == 1);
    }

    public async Task SetAddressAsync(NodeInfo node, DeviceState state, int address)
    {
        // The address range depends on the footprint: footprint 10 allows 1–503, and footprint 0
        // is treated as 1, allowing up to 512.
        if (address < 1 || address > 512 - Math.Max(1, state.Footprint) + 1) throw new ArgumentOutOfRangeException(nameof(address), "Adresse passt nicht zum DMX-Footprint.");
        await QueryAsync(node, state.Uid, 0x00F0, 0x30, Wire.B16(address));
        // The SET reply alone is not trusted; the value is read back and must equal the two bytes
        // sent.
        if (!(await QueryAsync(node, state.Uid, 0x00F0)).SequenceEqual(Wire.B16(address))) throw new IOException("Startadresse wurde beim Rücklesen nicht bestätigt.");
    }

    public async Task SetIdentifyAsync(NodeInfo node, string uid, bool enabled)
    {
        var value = new[] { (byte)(enabled ? 1 : 0) };
        await QueryAsync(node, uid, 0x1000, 0x30, value);
        if (!(await QueryAsync(node, uid, 0x1000)).SequenceEqual(value)) throw new IOException("Identify wurde beim Rücklesen nicht bestätigt.");
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling before disposing the socket makes the loop treat the resulting exceptions as
        // shutdown. Keys are zeroed only after the loop has finished, because it decodes with
        // citizen.
        stop.Cancel();
        udp.Dispose();
        await receiver;
        CryptographicOperations.ZeroMemory(root);
        CryptographicOperations.ZeroMemory(citizen);
        stop.Dispose();
    }

    private record IdentityState(string Id, uint Session);
}
