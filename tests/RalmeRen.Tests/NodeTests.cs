using System.Diagnostics;
using System.Net;
using System.Text.Json;
using RalmeRen;
using Xunit;

namespace RalmeRen.Tests;

/// <summary>Starts the node stand-in on its namespace host through stubs/node-host.sh, and stops it.</summary>
public sealed class NodeHost : IDisposable
{
    public static readonly string Repo = FindRepo(AppContext.BaseDirectory);
    /// <summary>
    /// Relies on Repo being initialized first, which holds because static fields initialize in
    /// textual order.
    /// </summary>
    public static readonly string KeyFile = Path.Combine(Repo, "stubs", "k0.txt");
    /// <summary>
    /// Field initializers run before the constructor body, so the process already exists when the
    /// constructor reads its output.
    /// </summary>
    readonly Process node = Start("--key-file", KeyFile, "--scope", "local", "--universe", "7");

    public NodeHost()
    {
        while (node.StandardOutput.ReadLine() is { } line) if (line.StartsWith("bereit")) return;
        throw new InvalidOperationException("Node-Stand-in nicht gestartet: " + node.StandardError.ReadToEnd());
    }

    /// <summary>
    /// Walks up from the test output directory until a directory holding RalmeRen.slnx is found.
    /// </summary>
    static string FindRepo(string dir) => File.Exists(Path.Combine(dir, "RalmeRen.slnx")) ? dir : FindRepo(Path.GetDirectoryName(dir.TrimEnd('/'))!);

    public static Process Start(params string[] args) => Process.Start(new ProcessStartInfo("bash",
        string.Join(" ", new[] { Path.Combine(Repo, "stubs", "node-host.sh") }.Concat(args).Select(a => $"\"{a}\"")))
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;

    public void Dispose() { node.Kill(); node.WaitForExit(); }
}

/// <summary>
/// xUnit creates one NodeHost for all classes marked with this collection and disposes it after
/// their last test.
/// </summary>
[CollectionDefinition("Node")]
public class NodeCollection : ICollectionFixture<NodeHost> { }

[Collection("Node")]
public class NodeJobTests
{
    const string First = "0A1B00000001", Second = "0A1B00000002";
    static SigNetClient Client() => new(IPAddress.Parse("198.18.0.1"), Wire.Root(File.ReadAllText(NodeHost.KeyFile)), "local");
    static async Task<NodeInfo> Node(SigNetClient client) => Assert.Single(await client.SearchAsync());

    [Fact]
    public async Task SearchFindsTheNodeByMulticastAndByTarget()
    {
        await using var client = Client();
        // A null target searches by multicast, and an address searches that host directly; both
        // must find the same single node.
        foreach (var target in new[] { null, "198.18.0.2" })
        {
            var node = Assert.Single(await client.SearchAsync(target));
            Assert.Equal(new NodeInfo("0A1B2C3D4E01", "198.18.0.2", "Ersatz-Node", "SigNetNode-Stand-in", "0.1"), node);
        }
    }

    [Fact]
    public async Task DiscoverJoinsBothParts()
    {
        await using var client = Client();
        Assert.Equal([First, Second], await client.DiscoverAsync(await Node(client)));
    }

    [Fact]
    public async Task ReadStateFallsBackToDefaultLabel()
    {
        await using var client = Client(); var node = await Node(client);
        Assert.Equal(new DeviceState(First, "Ersatz-Dimmer", 4, 1, false), await client.ReadStateAsync(node, First));
        var second = await client.ReadStateAsync(node, Second);
        // Second has no stored label, so ReadStateAsync reports the default model "RDM-Gerät" with
        // a footprint of 24.
        Assert.Equal(("RDM-Gerät", 24), (second.Model, second.Footprint));
    }

    [Fact]
    public async Task SetAddressIsReadBackAndOutOfRangeSendsNothing()
    {
        await using var client = Client(); var node = await Node(client);
        var state = await client.ReadStateAsync(node, Second);
        await client.SetAddressAsync(node, state, 489);
        // With a footprint of 24, address 489 ends on slot 512, and 490 would end on 513 and is
        // refused.
        Assert.Equal(489, (await client.ReadStateAsync(node, Second)).Address);
        var sent = 0; client.Logged += t => { if (t.Direction == "TX") sent++; };
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => client.SetAddressAsync(node, state, 490));
        // The range check happens before any transmission, so not a single TX entry is logged.
        Assert.Equal(0, sent);
        // Writes back the original address, since later tests see the same node.
        await client.SetAddressAsync(node, state, state.Address);
    }

    [Fact]
    public async Task IdentifyGoesOnThenOff()
    {
        await using var client = Client(); var node = await Node(client);
        // Ends with identify off, leaving the shared node as it was.
        foreach (var on in new[] { true, false })
        {
            await client.SetIdentifyAsync(node, Second, on);
            Assert.Equal(on, (await client.ReadStateAsync(node, Second)).Identify);
        }
    }

    [Fact]
    public async Task DeviceTestRestoresAddressAndIdentify()
    {
        await using var client = Client(); var node = await Node(client);
        var before = await client.ReadStateAsync(node, First);
        var report = Path.Combine(Path.GetTempPath(), $"device-test-{Guid.NewGuid():N}.json");
        await DeviceTest.RunAsync(client, node, First, report, _ => { });
        Assert.True(JsonDocument.Parse(File.ReadAllText(report)).RootElement.GetProperty("restored").GetBoolean());
        // The whole device state must equal what it was before the device test ran.
        Assert.Equal(before, await client.ReadStateAsync(node, First));
    }

    [Fact]
    public async Task SentLevelsComeBackAsNodeOutput()
    {
        await using var client = Client(); var node = await Node(client);
        var universe = await client.ReadUniverseAsync(node);
        Assert.Equal(7, universe);
        await using var dmx = client.CreateDmxTransport();
        dmx.SetUniverse(universe);
        var levels = DmxCodec.Scale(DmxTests.Pattern(), 128, false);
        for (var i = 0; i < 3; i++) await dmx.SendAsync(levels);
        Assert.Equal(levels, await client.ReadOutputAsync(node));
    }
}

[Collection("Node")]
public class SelfTestStartTests
{
    static string Report() => Path.Combine(Path.GetTempPath(), $"dmx-{Guid.NewGuid():N}.json");
    static JsonElement Read(string path) => JsonDocument.Parse(File.ReadAllText(path)).RootElement;

    [Fact]
    public void UnitPasses() => Assert.Equal(0, StartTests.Run("--dmx-unit").Code);

    [Fact]
    public void LivePassesAndRestores()
    {
        var report = Report();
        // Success means exit code 0 and nothing written to standard error.
        Assert.Equal((0, ""), StartTests.Run("--dmx-live", report, "--interface", "198.18.0.1", "--target", "198.18.0.2", "--key-file", NodeHost.KeyFile));
        Assert.True(Read(report).GetProperty("restored").GetBoolean());
        Assert.Equal(3, Read(report).GetProperty("results").GetArrayLength());
    }

    [Fact]
    public void LiveWithBadKeyEndsWithItsMessage()
    {
        var key = Path.GetTempFileName(); File.WriteAllText(key, "abc");
        var (code, error) = StartTests.Run("--dmx-live", Report(), "--interface", "198.18.0.1", "--target", "198.18.0.2", "--key-file", key);
        Assert.Equal(1, code);
        // A key of three characters ends the run with exit code 1 and the key-length message.
        Assert.Contains("K0 muss aus genau 64 Hex-Zeichen bestehen.", error);
    }

    [Fact]
    public void ReceiveSeesTheSourceFrames()
    {
        var report = Report();
        var receiver = StartTests.Start("--dmx-receive", report, "--interface", "198.18.0.1", "--key-file", NodeHost.KeyFile, "--universe", "3", "--seconds", "4");
        // Waits up to about five seconds for the receiver to create the ".ready" file beside the
        // report before the source starts sending.
        for (var i = 0; i < 100 && !File.Exists(report + ".ready"); i++) Thread.Sleep(50);
        using (var source = NodeHost.Start("--key-file", NodeHost.KeyFile, "--universe", "3", "--source", "2")) source.WaitForExit();
        receiver.WaitForExit();
        Assert.Equal(0, receiver.ExitCode);
        var result = Read(report);
        Assert.All(new[] { "full", "shortFrame", "onlyExpected" }, name => Assert.True(result.GetProperty(name).GetBoolean()));
        // At least two of the received packets must be counted as rejected.
        Assert.True(result.GetProperty("Rejected").GetInt64() >= 2);
    }
}
