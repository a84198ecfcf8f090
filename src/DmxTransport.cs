/*
 * Sends and receives signed DMX level frames over UDP multicast on port 5683, one universe at a
 * time. The constructor derives a sender key from the root, reserves a sender identity, binds the
 * shared port, joins the group for universe 1 and starts a background receive loop. SendAsync
 * encodes 512 levels plus a priority TLV under a scope path and sends them to the current
 * universe's group, one send at a time. The receive loop decodes datagrams with the sender key,
 * filters them by universe and endpoint, and uses a per-sender session/sequence table under a lock
 * to drop old or repeated frames and count gaps. SetUniverse swaps group membership and clears
 * that table, and DisposeAsync stops the loop before wiping the key.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace RalmeRen;

public sealed class DmxTransport : IAsyncDisposable {
    private readonly UdpClient socket;
    private readonly IPAddress nic;
    private readonly byte[] senderKey;
    private readonly byte[] sender;
    private readonly uint session;
    private readonly string scope;
    private readonly CancellationTokenSource stop = new();
    private readonly SemaphoreSlim sending = new(1, 1);
    private readonly Task receiver;
    private int universe = 1;
    private uint sequence;
    /// <summary>
    /// Last accepted (session, sequence) per sender, keyed by the sender bytes in hex; read and
    /// written only under gate.
    /// </summary>
    private readonly Dictionary<string, (uint Session, uint Sequence)> freshness = new();
    private readonly object gate = new();

    public event Action<DmxFrame>? Received;
    public event Action<Telegram>? Logged;
    public long Sent { get; private set; }
    public long Accepted { get; private set; }
    public long Rejected { get; private set; }
    public long Gaps { get; private set; }
    public int Universe => Volatile.Read(ref universe);

    public DmxTransport(IPAddress nic, byte[] root, string scope) {
        this.nic = nic;
        this.scope = scope;
        senderKey = Wire.Key(root, "Sig-Net-Sender-v1");
        (sender, session) = SigNetClient.ReserveIdentity();
        socket = new UdpClient(AddressFamily.InterNetwork);
        try {
            // Address reuse must be set before Bind so other sockets on this host can share port
            // 5683.
            socket.ExclusiveAddressUse = false;
            socket.Client.SetSocketOption(SocketOptionLevel.Socket,
                SocketOptionName.ReuseAddress, true);
            socket.Client.ReceiveBufferSize = 1 << 20;
            socket.Client.Bind(new IPEndPoint(IPAddress.Any, 5683));
            socket.Client.SetSocketOption(SocketOptionLevel.IP,
                SocketOptionName.MulticastInterface, nic.GetAddressBytes());
            socket.MulticastLoopback = true;
            socket.JoinMulticastGroup(DmxCodec.Group(1), nic);
            receiver = Task.Run(ReceiveLoop);
        } catch {
            socket.Dispose();
            CryptographicOperations.ZeroMemory(senderKey);
            throw;
        }
    }

    public void SetUniverse(int value) {
        IPAddress target = DmxCodec.Group(value);
        lock (gate) {
            // Asking for the current universe returns early and keeps the freshness table.
            if (value == universe) return;
            IPAddress old = DmxCodec.Group(universe);
            // If two universe numbers map to the same group, membership is left as it is;
            // otherwise the new group is joined before the old one is dropped.
            if (!old.Equals(target)) {
                socket.JoinMulticastGroup(target, nic);
                socket.Client.SetSocketOption(SocketOptionLevel.IP,
                    SocketOptionName.DropMembership, new MulticastOption(old, nic));
            }
            Volatile.Write(ref universe, value);
            // Sequences seen on the old universe say nothing about the new one, so every sender
            // starts fresh.
            freshness.Clear();
        }
    }

    public async Task SendAsync(byte[] levels, byte priority = 100) {
        if (levels.Length != 512 || priority > 200)
            throw new ArgumentException("512 Kanäle und Priorität 0–200 erforderlich.");
        await sending.WaitAsync();
        try {
            int value = Universe;
            // Runs only inside the semaphore, so the first frame is 1; checked makes the increment
            // throw instead of wrapping to 0 after uint.MaxValue.
            uint current = checked(++sequence);
            byte[] raw = Wire.Encode($"/sig-net/v1/{scope}/level/{value}",
                Wire.TlvBytes(
                    new Tlv(258, new[] { priority }),
                    new Tlv(257, levels)),
                senderKey, sender, session, current, 1);
            await socket.SendAsync(raw, new IPEndPoint(DmxCodec.Group(value), 5683));
            // Logs the first frame and every 30th after it, e.g. at Sent 1, 30 and 60.
            Sent++; if (Sent == 1 || Sent % 30 == 0)
                Logged?.Invoke(new(DateTimeOffset.Now, "DMX TX", DmxCodec.Group(value).ToString(),
                    $"U{value} · 512 Kanäle · Priorität {priority} · S{session}/{current} · gesendet {Sent}",
                    Convert.ToHexString(raw)));
        } finally { sending.Release(); }
    }

    private async Task ReceiveLoop() {
        while (!stop.IsCancellationRequested) {
            try {
                // Cancellation and disposal end the loop only once stop is set; socket errors
                // otherwise, and any other exception, skip this datagram and keep listening.
                var result = await socket.ReceiveAsync(stop.Token);
                if (!Wire.TryDecode(result.Buffer, senderKey, scope, out var message,
                    out string reason, out bool integrity)) {
                    // Only failures that TryDecode flags as integrity failures are counted and
                    // logged; others are dropped silently.
                    if (integrity) {
                        Rejected++;
                        Logged?.Invoke(new(DateTimeOffset.Now, "DMX ERR",
                            result.RemoteEndPoint.Address.ToString(), $"Prüfung fehlgeschlagen · {reason}",
                            Convert.ToHexString(result.Buffer)));
                    }
                    continue;
                }
                // Frames for another universe or endpoint, or with a bad TLV order, are ignored
                // without being counted. A short page arrives zero-filled with its slot count.
                int value = Universe;
                byte[] levels; int slots;
                try { (levels, slots) = DmxCodec.Levels(message, scope, value); }
                catch (FormatException) { continue; }
                byte[]? priority = message.Tlvs.FirstOrDefault(t => t.Type == 258)?.Data;
                lock (gate) {
                    // Universe is checked again under the lock because SetUniverse may have run
                    // since it was read above.
                    if (value != universe || message.Endpoint != 1) continue;
                    string key = Convert.ToHexString(message.Sender);
                    if (freshness.TryGetValue(key, out var last)) {
                        // Same session, last 5, new 9: Gaps grows by 3, and the frame is then
                        // accepted.
                        if (message.Session == last.Session && message.Sequence > last.Sequence &&
                            message.Sequence - last.Sequence > 1)
                            Gaps += message.Sequence - last.Sequence - 1;
                        // A lower session, or the same session with an equal or lower sequence, is
                        // dropped as a repeat or an old frame.
                        if (message.Session < last.Session ||
                            message.Session == last.Session && message.Sequence <= last.Sequence) continue;
                    }
                    freshness[key] = (message.Session, message.Sequence);
                    Accepted++;
                    Received?.Invoke(new DmxFrame(DateTimeOffset.Now, key, (ushort)value,
                        message.Session, message.Sequence, slots, levels));
                }
                // Runs outside the lock, so the counters may have moved since this frame was
                // accepted.
                if (Accepted == 1 || Accepted % 30 == 0)
                    Logged?.Invoke(new(DateTimeOffset.Now, "DMX RX", result.RemoteEndPoint.Address.ToString(),
                        $"U{value} · {slots} Kanäle{(priority is null ? "" : $" · Priorität {priority[0]}")} · angenommen {Accepted} · Gaps {Gaps}",
                        Convert.ToHexString(result.Buffer)));
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { break; }
            catch (ObjectDisposedException) when (stop.IsCancellationRequested) { break; }
            catch (SocketException) { if (stop.IsCancellationRequested) break; }
            catch { }
        }
    }

    public async ValueTask DisposeAsync() {
        // Cancel comes first so the errors caused by disposing the socket are seen as shutdown;
        // the loop is awaited before the key is wiped.
        stop.Cancel();
        socket.Dispose();
        await receiver;
        CryptographicOperations.ZeroMemory(senderKey);
        stop.Dispose();
    }
}
