using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Config;
using UnityEngine.Networking;
using Xunit;

// A host (the start in its own process) sends its settings to this process's client.
public class SyncTests
{
    /// <summary>
    /// Each settings file is named after the plug-in GUID, with the module name inserted before
    /// .cfg.
    /// </summary>
    static readonly string Guid = RaldaLio.VanillaTweaksPlugin.PluginGUID;

    // Hosts a game on a new config folder holding the given files, joins it and runs frames until the
    // host's settings are in; then leaves and stops the host.
    static void JoinHost(Action<string> prepare, Action<Func<string, bool>> check)
    {
        Game.Start();
        var folder = Game.NewFolder();
        Directory.CreateDirectory(folder);
        prepare(folder);
        // Binding to port 0 lets the system pick a free port; it is read and then released for the
        // child host.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var host = Game.Launch(folder, "--host", port.ToString(), "--frames", "3000");
        try
        {
            // Joining waits for this line, so the client does not connect before the host listens.
            Game.WaitFor(host, "[Game] Hosting on");
            // Only log lines after this point count, so settings received in earlier tests do not
            // pass the check.
            var from = GameHost.Log.Count;
            bool Logged(string text) => GameHost.Log.Skip(from).Any(line => line.Contains(text));
            GameHost.Join(port);
            var watch = Stopwatch.StartNew();
            while (!Logged("Received host settings: ") && watch.Elapsed.TotalSeconds < 30) GameHost.NextFrame();
            check(Logged);
        }
        finally
        {
            NetworkManager.singleton?.StopClient();
            GameHost.NextFrame();
            host.Kill();
        }
    }

    [Fact]
    public void ClientUsesTheHostsSettingsButKeepsItsClientSideOptions() => JoinHost(folder =>
    {
        // The host's folder sets Delicate Watch damage to 33, a non-default value that gets
        // synced.
        File.WriteAllText(Path.Combine(folder, Guid + ".Items.cfg"), "[Items - 01 Common - Delicate Watch]\n\nDamage (%) = 33\n");
        File.WriteAllText(Path.Combine(folder, Guid + ".RemoteOperation.cfg"),
            "[Remote Operation - Barrier Drone - Recharge Field]\n\n(Client) Pulse On Deployment = false\n");
    }, logged =>
    {
        Assert.True(logged(" non-default value(s); other settings use their defaults."));
        ConfigManager.SettingsFile("Items").TryGetEntry<float>("Items - 01 Common - Delicate Watch", "Damage (%)", out var damage);
        // The synced value 33 applies, while this process's own entry keeps its default of 15.
        Assert.Equal(33f, ConfigManager.Get(damage));
        Assert.Equal(15f, damage.Value);
        ConfigManager.SettingsFile("Remote Operation").TryGetEntry<bool>(
            "Remote Operation - Barrier Drone - Recharge Field", "(Client) Pulse On Deployment", out var pulse);
        // A (Client) option is not taken from the host: the host's false does not reach this
        // client.
        Assert.True(ConfigManager.Get(pulse));
    });

    // A host without the Enemies module has other synced settings: the key hashes differ, so the
    // client asks for the complete list, which comes in several chunks.
    [Fact]
    public void DifferentModulesAskForTheCompleteListAndWarn() => JoinHost(folder =>
        File.WriteAllText(Path.Combine(folder, Guid + ".cfg"), "[01 Modules]\n\nEnemies = false\n"), logged =>
    {
        Assert.True(logged("Host settings list differs from this game's; requesting the complete list."));
        Assert.True(logged(" value(s) (complete list)."));
        Assert.True(logged("Startup switches differ from the host: Enemies"));
    });

    // The test plays the host on the stand-in network: frames are a length, the message type and
    // the payload, as the stand-in sends them.
    static void Send(Socket host, int snapshotId, int index, int count, string value)
    {
        // The fields are a fixed number, the snapshot id, the chunk index, the chunk count, and
        // the key hash taken from the private SyncedKeyHash so that it matches the client's.
        var payload = new NetworkWriter();
        foreach (var number in new[] { 0x33510002, snapshotId, index, count,
            (int)typeof(ConfigManager).GetMethod("SyncedKeyHash", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null) })
            payload.Write(number);
        payload.Write(false);
        // The number of entries in this chunk, 0 or 1.
        payload.Write(value == null ? 0 : 1);
        if (value != null)
        {
            // The key is written as the section and the key name joined by a newline.
            payload.Write("Items - 01 Common - Delicate Watch\nDamage (%)");
            payload.Write(value);
        }
        var bytes = payload.ToArray();
        // The 4-byte length counts the 2-byte message type 181 plus the payload; BitConverter
        // writes in the machine's byte order.
        host.Send(BitConverter.GetBytes(bytes.Length + 2).Concat(BitConverter.GetBytes((short)181)).Concat(bytes).ToArray());
        // Five frames give the client time to read and apply the frame.
        for (var frame = 0; frame < 5; frame++) GameHost.NextFrame();
    }

    [Fact]
    public void ChunksArePutBackTogetherAndAStaleSnapshotIsIgnored()
    {
        Game.Start();
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            GameHost.Join(((IPEndPoint)listener.LocalEndpoint).Port);
            while (!listener.Pending()) GameHost.NextFrame();
            using var host = listener.AcceptSocket();
            ConfigManager.SettingsFile("Items").TryGetEntry<float>("Items - 01 Common - Delicate Watch", "Damage (%)", out var damage);
            Send(host, 10, 0, 2, "40");
            // Chunk 0 of 2 alone changes nothing: the value stays 15 until every chunk has
            // arrived.
            Assert.Equal(15f, ConfigManager.Get(damage));
            Send(host, 10, 1, 2, null);
            // The second chunk completes snapshot 10, so its 40 now applies.
            Assert.Equal(40f, ConfigManager.Get(damage));
            Send(host, 9, 0, 1, "50");
            // Snapshot 9 is older than 10, so it is ignored even though it is complete as 1 of 1.
            Assert.Equal(40f, ConfigManager.Get(damage));
        }
        finally
        {
            NetworkManager.singleton?.StopClient();
            GameHost.NextFrame();
            listener.Stop();
        }
    }
}
