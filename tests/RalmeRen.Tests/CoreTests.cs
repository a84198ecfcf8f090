/*
 * Covers the packet codec, the DMX receive path, the client's identity, retry and shutdown
 * behaviour, and the command line of the built program. The DMX tests send real UDP packets over
 * loopback and poll the transport's counters until the expected frames are in. The start tests run
 * the executable under mono and read its exit code and standard error. Because the identity file
 * and port 5683 are shared, all tests in the assembly run one after another.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using RalmeRen;
using Xunit;

// The node and loopback tests share port 5683 and the identity file, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalmeRen.Tests;

public class WireTests
{
    static readonly byte[] Key = new byte[32], Sender = [1, 2, 3, 4, 5, 6];
    /// <summary>
    /// Builds one packet with session 5, sequence 9 and endpoint 1; the decode test reads those
    /// three numbers back in that order.
    /// </summary>
    static byte[] Sample() => Wire.Encode("/sig-net/v1/local/manager/0102/1", Wire.TlvBytes(new Tlv(0x0301, [7, 8]), new Tlv(0x0306)), Key, Sender, 5, 9, 1);

    [Fact]
    public void DecodeKeepsWhatEncodeWrote()
    {
        var p = Wire.Decode(Sample(), Key);
        Assert.Equal(("/sig-net/v1/local/manager/0102/1", 1, 5u, 9u), (p.Uri, (int)p.Endpoint, p.Session, p.Sequence));
        Assert.Equal(Sender, p.Sender);
        // Each TLV is rendered as its type in four hex digits and its data as dashed bytes, so an
        // empty TLV shows as "0306:".
        Assert.Equal(["0301:07-08", "0306:"], p.Tlvs.Select(t => $"{t.Type:X4}:{BitConverter.ToString(t.Data)}"));
    }

    [Fact]
    public void DecodeRejectsOtherKeyCutOffAndPlainCoap()
    {
        // A different 32-byte key fails authentication, while the truncated packet and the short
        // hand-built message fail parsing with FormatException.
        Assert.Throws<CryptographicException>(() => Wire.Decode(Sample(), Enumerable.Repeat((byte)1, 32).ToArray()));
        Assert.Throws<FormatException>(() => Wire.Decode(Sample().Take(40).ToArray(), Key));
        Assert.Throws<FormatException>(() => Wire.Decode([0x50, 0x02, 0, 1, 0xB1, (byte)'x', 0xFF, 1], Key));
    }

    [Fact]
    public void HasUriPrefixIsFalseOnMalformedInput()
    {
        Assert.True(Wire.HasUriPrefix(Sample(), "/sig-net/v1/local/manager/"));
        // Both inputs are short hand-built messages; HasUriPrefix must answer false for them
        // instead of throwing.
        Assert.False(Wire.HasUriPrefix([0x50, 0x02, 0, 1, 0xBF, 0], "/"));
        Assert.False(Wire.HasUriPrefix([0x50, 0x02, 0, 1, 0xB5, (byte)'a'], "/"));
    }

    [Fact]
    public void ValidateRdmChecksTheChecksum()
    {
        var frame = Wire.Rdm(Sender, [9, 9, 9, 9, 9, 9], 3, 0x00F0, 0x30, [0, 7]);
        Wire.ValidateRdm(frame);
        // Flipping the lowest bit of the final byte changes the frame's checksum so it no longer
        // matches.
        frame[^1] ^= 1;
        Assert.Throws<FormatException>(() => Wire.ValidateRdm(frame));
    }

    [Fact]
    public void RootTakesExactly64HexCharacters()
    {
        Assert.Throws<FormatException>(() => Wire.Root(new string('a', 63)));
        // The byte order mark and the trailing CRLF are ignored, and the 64 hex characters give 32
        // key bytes, while 63 characters are refused.
        Assert.Equal(32, Wire.Root("\uFEFF" + new string('a', 64) + "\r\n").Length);
    }

    [Fact]
    public void UnitSelfTestPasses() => DmxTests.Unit();
}

public class DmxTransportTests
{
    /// <summary>
    /// A fixed root holding the bytes 0 through 31.
    /// </summary>
    static readonly byte[] Root = [.. Enumerable.Range(0, 32).Select(i => (byte)i)];

    /// <summary>
    /// The key is derived from the root with the label "Sig-Net-Sender-v1", so a packet built from
    /// another root arrives with the wrong key.
    /// </summary>
    static byte[] Level(byte[] root, uint sequence, byte[] levels) => Wire.Encode("/sig-net/v1/local/level/1",
        Wire.TlvBytes(new Tlv(258, [100]), new Tlv(257, levels)), Wire.Key(root, "Sig-Net-Sender-v1"), [2, 4, 6, 8, 10, 12], 1, sequence, 1);

    static async Task<List<DmxFrame>> Deliver(Func<DmxTransport, bool> done, params byte[][] packets)
    {
        var frames = new List<DmxFrame>();
        await using var transport = new DmxTransport(IPAddress.Loopback, Root, "local");
        transport.Received += f => { lock (frames) frames.Add(f); };
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, IPAddress.Loopback.GetAddressBytes());
        // The sending socket is bound to loopback and its multicast interface is set to loopback,
        // so packets to the universe-1 group on port 5683 reach the transport bound to loopback.
        foreach (var p in packets) await udp.SendAsync(p, p.Length, new IPEndPoint(DmxCodec.Group(1), 5683));
        // Accepted is counted before Received is raised, so the wait also holds until every accepted
        // frame has reached the handler.
        bool Done() { lock (frames) return done(transport) && frames.Count == transport.Accepted; }
        // Polls at most 100 times with 20 ms pauses, about two seconds, before the final assertion
        // reports a timeout.
        for (var i = 0; i < 100 && !Done(); i++) await Task.Delay(20);
        Assert.True(Done());
        // Returns a copy taken under the lock, because the Received handler may still run on
        // another thread.
        lock (frames) return [.. frames];
    }

    [Fact]
    public async Task OtherKeyIsRejected()
    {
        var frames = await Deliver(t => t.Rejected == 1, Level(new byte[32], 1, new byte[512]));
        Assert.Empty(frames);
    }

    [Fact]
    public async Task ShortPageArrivesZeroFilled()
    {
        var frame = Assert.Single(await Deliver(t => t.Accepted == 1, Level(Root, 1, [5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16])));
        Assert.Equal(12, frame.Slots);
        // Twelve levels are sent; Slots reports 12 while Levels is padded with 500 zeros to the
        // full 512.
        Assert.Equal([5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, .. new byte[500]], frame.Levels);
    }

    [Fact]
    public async Task RepeatIsDroppedAndJumpCountsGaps()
    {
        var levels = new byte[512];
        // Sequences 5, 5, 8: the repeated 5 is dropped, and the jump from 5 to 8 skips 6 and 7,
        // giving two gaps.
        var frames = await Deliver(t => t.Accepted == 2 && t.Gaps == 2, Level(Root, 5, levels), Level(Root, 5, levels), Level(Root, 8, levels));
        Assert.Equal([5u, 8u], frames.Select(f => f.Sequence));
    }
}

public class ClientTests
{
    [Fact]
    public void ReserveIdentityKeepsIdentityAndRaisesSession()
    {
        // Each call keeps the stored identity and raises the session by exactly one, which is why
        // the identity file must not be shared with parallel tests.
        var (first, session) = SigNetClient.ReserveIdentity();
        var (second, next) = SigNetClient.ReserveIdentity();
        Assert.Equal(first, second);
        Assert.Equal(session + 1, next);
    }

    [Fact]
    public async Task RdmRetryWarnsFiveTimesThenThrowsTheLast()
    {
        var warnings = new List<string>(); var n = 0;
        // Every attempt throws an IOException numbered by its attempt; five warnings and the
        // message "Versuch 5" show that five attempts ran and the last failure is rethrown.
        var e = await Assert.ThrowsAsync<IOException>(() => RdmRetry.RunAsync(0x60, 0x20, () => Task.FromException<byte[]>(new IOException("Versuch " + ++n)), warnings.Add));
        Assert.Equal(5, warnings.Count);
        Assert.Equal("Versuch 5", e.Message);
    }

    [Fact]
    public async Task DisposeWhilePacketsArriveThrowsNothing()
    {
        var root = new byte[32];
        await using var transport = new DmxTransport(IPAddress.Loopback, root, "local");
        using var stop = new CancellationTokenSource();
        // Keeps 512-slot frames flowing until the finally block cancels; awaiting this task there
        // makes any exception from sending fail the test.
        var sending = Task.Run(async () => { while (!stop.IsCancellationRequested) await transport.SendAsync(new byte[512]); });
        try
        {
            // Each disposal waits, off the receive loop's thread, until the client has taken a packet,
            // so that it meets the loop between two receives.
            for (var i = 0; i < 1000; i++)
            {
                var client = new SigNetClient(IPAddress.Loopback, root, "local");
                // Continuations run asynchronously, so the awaiting loop, and with it
                // DisposeAsync, does not continue on the thread that raised Logged.
                var received = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                client.Logged += _ => received.TrySetResult(true);
                Assert.Same(received.Task, await Task.WhenAny(received.Task, Task.Delay(5000)));
                await client.DisposeAsync();
            }
        }
        finally { stop.Cancel(); await sending; }
    }
}

public class StartTests
{
    /// <summary>
    /// Every argument is wrapped in double quotes and joined into one command line for mono.
    /// </summary>
    public static Process Start(params string[] args) => Process.Start(new ProcessStartInfo("mono",
        string.Join(" ", new[] { Path.Combine(AppContext.BaseDirectory, "RalmeRen.exe") }.Concat(args).Select(a => $"\"{a}\"")))
        { UseShellExecute = false, RedirectStandardError = true })!;

    public static (int Code, string Error) Run(params string[] args)
    {
        using var p = Start(args);
        // Standard error is read to the end before waiting for exit, so a full pipe cannot block
        // the child while the test waits.
        var error = p.StandardError.ReadToEnd(); p.WaitForExit();
        return (p.ExitCode, error);
    }

    [Theory]
    [InlineData("--scope", "Value missing for --scope")]
    [InlineData("--bogus", "Unknown argument --bogus")]
    public void BadOptionEndsNonZero(string option, string message)
    {
        var (code, error) = Run(option);
        Assert.NotEqual(0, code);
        Assert.Contains(message, error);
    }
}
