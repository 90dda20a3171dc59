/*
 * Tests the plug-in's version handshake and settings sync against a peer that speaks only the base
 * RPC layer. In server tests the test finds a free port and lets a session host on it. In client
 * tests the test listens itself and lets a session connect to it. RawPeer records every RPC that
 * arrives, in order, so a test can assert exactly what crossed the wire and when. Pump moves the
 * engine and the peer's RPC queue forward together until a condition holds.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using Xunit;
using P = RenlaBex.RoboticInbox.RoboticInboxPlugin;

namespace RenlaBex.RoboticInbox.Tests;

/// <summary>The plug-in plays one side of a connection over the loopback; the test plays the other,
/// as a peer without the plug-in's code would, and notes what arrives.</summary>
public class ConfigSyncTests
{
    /// <summary>
    /// Every handler only appends a label to Got. The config package is also kept, so a test can
    /// read its fields back in the order they were written.
    /// </summary>
    private sealed class RawPeer : IDisposable
    {
        public readonly ZSocket Socket;
        public readonly ZRpc Rpc;
        public readonly List<string> Got = new();
        public ZPackage Config;

        public RawPeer(TcpClient client)
        {
            Socket = new ZSocket(client);
            Rpc = new ZRpc(Socket);
            Rpc.Register<string>("RoboticInbox_Version", (_, v) => Got.Add("Version " + v));
            Rpc.Register<ZPackage>("PeerInfo", (_, _) => Got.Add("PeerInfo"));
            // The error code arrives as an int and is cast back so it is logged by name, for
            // example "Error ErrorVersion".
            Rpc.Register<int>("Error", (_, e) => Got.Add("Error " + (ZNet.ConnectionStatus)e));
            Rpc.Register<ZPackage>("RoboticInbox_Config", (_, pkg) => { Config = pkg; Got.Add("Config"); });
        }

        /// <summary>
        /// Sends a PeerInfo that holds only a single long. The tests check whether and when the
        /// other side answers, not what it reads from this package.
        /// </summary>
        public void SendPeerInfo()
        {
            var info = new ZPackage();
            info.Write(99L);
            Rpc.Invoke("PeerInfo", info);
        }

        public void Dispose() => Socket.Close();
    }

    /// <summary>
    /// Each round advances the engine by 0.05 s, sleeps 2 ms so socket data can arrive, then runs
    /// the peer's RPC queue. After at most 500 rounds (25 s of game time) the condition is
    /// asserted, so a stalled handshake fails the test instead of hanging it.
    /// </summary>
    private static void Pump(RawPeer peer, Func<bool> until)
    {
        for (var i = 0; i < 500 && !until(); i++)
        {
            Engine.Frame(0.05f);
            Thread.Sleep(2);
            peer.Rpc.Update();
        }
        Assert.True(until());
    }

    private static RawPeer JoinServer(Action configure, string version)
    {
        // Binding to port 0 lets the OS pick a free port. The listener is stopped at once so the
        // session's server can bind that same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // configure runs inside the session setup, so the config values it sets are already in
        // place when the server starts.
        Host.NewSession(() => { ZNet.SetServer(port); configure?.Invoke(); }, player: false);
        var client = new RawPeer(new TcpClient("127.0.0.1", port));
        // A null version sends nothing, which is how a peer without the plug-in looks. When a
        // version is given, it goes ahead of PeerInfo.
        if (version != null) client.Rpc.Invoke("RoboticInbox_Version", version);
        client.SendPeerInfo();
        return client;
    }

    private static (RawPeer, Player) JoinAsClient()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var player = Host.NewSession(() => ZNet.SetServerHost("127.0.0.1", port));
        // AcceptTcpClient blocks until the new session dials in, so here the test plays the server
        // and the plug-in runs as the client.
        var server = new RawPeer(listener.AcceptTcpClient());
        listener.Stop();
        return (server, player);
    }

    [Fact]
    public void The_server_admits_a_client_of_its_version_and_sends_its_settings()
    {
        // With a matching version, the server answers the version string first, then PeerInfo,
        // then sends its settings.
        using var client = JoinServer(() => { P.ScanRadius.Value = 33f; P.InboxWidth.Value = 6; P.PickupDenyList.Value = "RawMeat"; }, "1.4.0");
        Pump(client, () => client.Config != null);
        Assert.Equal(new[] { "Version 1.4.0", "PeerInfo", "Config" }, client.Got);
        var c = client.Config;
        // Fields are read in written order: radius, width, height, a flag, pickup range and two
        // strings, the second holding the deny list. The values not set above are the config
        // defaults.
        Assert.Equal((33f, 6, 4, true, 20f, "", "RawMeat"), (c.ReadSingle(), c.ReadInt(), c.ReadInt(), c.ReadBool(), c.ReadSingle(), c.ReadString(), c.ReadString()));
    }

    [Fact]
    public void A_client_without_the_plugin_is_refused_and_dropped_after_the_delay()
    {
        using var client = JoinServer(null, null);
        // No version string was sent, so the server replies with ErrorVersion and never sends
        // PeerInfo.
        Pump(client, () => client.Got.Contains("Error ErrorVersion"));
        Assert.DoesNotContain("PeerInfo", client.Got);
        Assert.Contains("does not have RoboticInbox (server has v1.4.0); disconnecting", Host.Log);
        var refusedAt = Time.time;
        // The refusal does not cut the link at once. 2.5 s of game time later the socket is still
        // open, and only further pumping sees it closed.
        Pump(client, () => Time.time > refusedAt + 2.5f);
        Assert.True(client.Socket.IsConnected());
        Pump(client, () => !client.Socket.IsConnected());
    }

    [Fact]
    public void A_client_without_the_plugin_is_let_in_with_a_warning_when_the_mod_is_not_required()
    {
        // With RequireMod off, the same versionless peer still receives the config, and the log
        // records why it was let in.
        using var client = JoinServer(() => P.RequireMod.Value = false, null);
        Pump(client, () => client.Config != null);
        Assert.Contains("allowed because Server.RequireMod = false", Host.Log);
    }

    [Fact]
    public void A_client_uses_the_servers_settings_until_the_session_ends()
    {
        var (server, player) = JoinAsClient();
        server.Rpc.Invoke("RoboticInbox_Version", "1.4.0");
        Pump(server, () => server.Got.Contains("PeerInfo"));
        Assert.Equal("Version 1.4.0", server.Got[0]);
        server.SendPeerInfo();
        // Sent: radius 100, width 6, height 0, flag true, range 3, empty string, deny "WolfPelt".
        // The client logs radius 64 and size 6x1, so 100 is capped at 64 and height 0 is raised to
        // 1.
        var config = new ZPackage();
        config.Write(100f);
        config.Write(6);
        config.Write(0);
        config.Write(true);
        config.Write(3f);
        config.Write("");
        config.Write("WolfPelt");
        server.Rpc.Invoke("RoboticInbox_Config", config);
        Pump(server, () => P.Radius == 64f);
        Assert.Contains("using server config radius=64 size=6x1", Host.Log);
        var inbox = player.Inbox(0f);
        Assert.Equal((6, 1), (inbox.GetInventory().GetWidth(), inbox.GetInventory().GetHeight()));
        // With range 3, the scraps at 2 m are taken and destroyed, and a destroyed Unity object
        // converts to false. The pelt at 2 m stays because it is denied, and the meat at 5 m is
        // out of reach.
        var (near, denied, far) = (Host.Drop("LeatherScraps", 1, 2f), Host.Drop("WolfPelt", 1, 2f), Host.Drop("RawMeat", 1, 5f));
        Engine.Frame(2f);
        Assert.Equal((false, true, true), ((bool)near, (bool)denied, (bool)far));

        // Closing the socket ends the session. Once ZNet is gone, every synced value is back to
        // the local config: radius 20, 8x4, range 20 and an empty deny list.
        server.Dispose();
        Pump(server, () => ZNet.instance == null);
        Assert.Equal((20f, 8, 4, 20f, ""), (P.Radius, P.Width, P.Height, P.PickupRange, P.PickupDeny));
    }

    [Fact]
    public void A_client_told_of_another_version_warns_on_the_HUD_and_the_connect_error_screen()
    {
        var (server, _) = JoinAsClient();
        // The test sends the ErrorVersion error itself, as a refusing server would, right after
        // announcing a different version.
        server.Rpc.Invoke("RoboticInbox_Version", "9.9.9");
        server.Rpc.Invoke("Error", (int)ZNet.ConnectionStatus.ErrorVersion);
        Pump(server, () => MessageHud.instance.m_lastMessage != null);
        Assert.Equal("Robotic Inbox version mismatch!\nServer v9.9.9, you v1.4.0. Please update.", MessageHud.instance.m_lastMessage);
        server.Dispose();
        Pump(server, () => ZNet.instance == null);
        // Once disconnected, the connect error screen names both versions.
        Assert.StartsWith("This server requires Robotic Inbox v9.9.9.\nYou have v1.4.0.", FejdStartup.instance.m_connectionFailedError.text);
    }

    [Fact]
    public void A_client_of_a_server_without_the_plugin_keeps_its_own_settings()
    {
        var (server, _) = JoinAsClient();
        // No version string is ever sent, yet the client still finishes connecting. It logs the
        // server as lacking the plug-in and leaves SyncedRadius null.
        Pump(server, () => server.Got.Contains("PeerInfo"));
        server.SendPeerInfo();
        Pump(server, () => ZNet.GetConnectionStatus() == ZNet.ConnectionStatus.Connected);
        Assert.Contains("this server does not run RoboticInbox", Host.Log);
        Assert.Null(P.SyncedRadius);
        server.Dispose();
    }
}
