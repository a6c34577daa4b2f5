/*
 * Checks the module report a CyriBex server sends to each connecting client. It then replays that
 * report into the same process, now acting as a client, to confirm that weather and cold follow
 * the server's presence. Peer builds a linked socket pair, so whatever the peer sends can be read
 * from the far end. Cold ticks a frame before it reads the player's status. ZNet.instance is
 * shared and its server flag is flipped mid-test, so the steps must run in the order written.
 */
using CyriBex.Core;
using CyriBex.World;
using UnityEngine;
using Xunit;

public class ServerReportTests
{
    /// <summary>A peer over a stand-in socket pair; far is the other machine's end.</summary>
    static ZNetPeer Peer(bool server, out ZSteamSocket far)
    {
        var near = new ZSteamSocket();
        // Each socket points at the other, so Send on far reaches the peer's socket and Recv on
        // far reads what the peer was sent.
        far = new ZSteamSocket { Other = near };
        near.Other = far;
        return new ZNetPeer(near, server);
    }

    static bool Cold(Host host) { Frames.Tick(); return host.Player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectCold); }

    [Fact]
    public void AServerTellsAConnectingClientItsModulesAndProtocols()
    {
        using var host = new Host();
        ZNet.instance.OnNewConnection(Peer(false, out ZSteamSocket client));
        ZPackage report = client.Recv();
        // The report opens with the stable hash of "CyriBex_Modules", then the module list, then a
        // comma-separated list of protocol entries.
        Assert.Equal("CyriBex_Modules".GetStableHashCode(), report.ReadInt());
        Assert.Equal("core,world", report.ReadString());
        Assert.Contains("world/presets=2", report.ReadString().Split(','));
    }

    [Fact]
    public void AClientFollowsWhatItsServerReportsAndColdStandsDownWithoutOne()
    {
        using var host = new Host();
        ZNet.instance.OnNewConnection(Peer(false, out ZSteamSocket client));
        ZPackage report = client.Recv();
        host.Advance(1200 * 32 + 600);
        Assert.True(Cold(host));

        // From here the same host plays a client. Connecting a server peer before its report
        // arrives is expected to turn Weather off.
        ZNet.instance.IsServerInstance = false;
        ZNetPeer server = Peer(true, out ZSteamSocket far);
        ZNet.instance.OnNewConnection(server);
        Assert.False(Weather.Enabled);
        far.Send(report);
        new ZRpc(far).Invoke("PeerInfo", 99L, "server");
        Frames.Tick();
        Assert.Equal((ModuleSetParity.ServerPresence.WithCyriBex, true), (ModuleSetParity.Presence, Weather.Enabled));
        Assert.True(Cold(host));
        ZNet.instance.Disconnect(server);
        Assert.Equal(ModuleSetParity.ServerPresence.Offline, ModuleSetParity.Presence);

        // A second server sends PeerInfo but no report. It is taken as lacking CyriBex, so weather
        // stays off and the cold effect is dropped.
        ZNetPeer plain = Peer(true, out far);
        ZNet.instance.OnNewConnection(plain);
        new ZRpc(far).Invoke("PeerInfo", 98L, "plain");
        Frames.Tick();
        Assert.True(ModuleSetParity.ServerLacksCyriBex);
        Assert.False(Weather.Enabled);
        Assert.False(Cold(host));
        ZNet.instance.Disconnect(plain);
    }
}
