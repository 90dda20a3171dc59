/*
 * Keeps RoboticInbox clients and the server on the same mod version and hands clients the server's
 * inbox settings. On each new connection both sides register two RPCs and send their version. The
 * server records each client's version and checks it when ZNet's peer-info RPC arrives: it either
 * lets the handshake go on and sends a config package, or sends a version error and queues a
 * delayed disconnect that Tick carries out. A client with a mismatched version stores a reject
 * message for the connect-error screen and a warning for the HUD.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace RenlaBex.RoboticInbox;

public static class ConfigSync
{
    private const string RpcName = "RoboticInbox_Config";
    private const string VersionRpcName = "RoboticInbox_Version";
    private const float KickDelay = 3f;

    /// <summary>
    /// Client versions reported through RPC_Version, keyed by connection; each entry is read and
    /// removed once in the peer-info prefix.
    /// </summary>
    private static readonly Dictionary<ZRpc, string> PeerVersions = new();
    /// <summary>
    /// Connections waiting to be dropped, mapped to the Time.time at or after which Tick
    /// disconnects them.
    /// </summary>
    private static readonly Dictionary<ZRpc, float> PendingKicks = new();
    /// <summary>
    /// Open delegate over ZNet's non-public GetPeer(ZRpc); the ZNet instance is passed as the first
    /// argument on each call.
    /// </summary>
    private static readonly System.Func<ZNet, ZRpc, ZNetPeer> GetPeer = AccessTools.MethodDelegate<System.Func<ZNet, ZRpc, ZNetPeer>>(
        AccessTools.Method(typeof(ZNet), "GetPeer", new[] { typeof(ZRpc) }),
        null, true);

    /// <summary>
    /// Version the server reported, set only on a client; null means none has arrived for the
    /// current connection.
    /// </summary>
    private static string _serverVersion;
    private static string _rejectMessage;
    private static string _pendingHudWarning;

    private static string Mine => RoboticInboxPlugin.PluginVersion;

    /// <summary>
    /// Endpoint text is used only in log messages; a missing socket or any exception while reading
    /// it yields "?".
    /// </summary>
    private static string Endpoint(ZRpc rpc)
    {
        try
        {
            return rpc.GetSocket()?.GetEndPointString() ?? "?";
        }
        catch
        {
            return "?";
        }
    }

    /// <summary>
    /// Handles the version message from the other side; the same handler runs on server and client,
    /// and IsServer picks the branch.
    /// </summary>
    private static void RPC_Version(ZRpc rpc, string version)
    {
        var self = ZNet.instance;
        if (self == null || rpc == null) return;
        version ??= "";

        if (self.IsServer())
        {
            // Stored even when it matches, so the peer-info check can tell a client with the mod
            // from one that sent nothing.
            PeerVersions[rpc] = version;
            if (version != Mine)
                Debug.LogWarning($"RoboticInbox: client {Endpoint(rpc)} has RoboticInbox v{version}, server has v{Mine}.");
        }
        else
        {
            _serverVersion = version;
            if (version == Mine)
            {
                Debug.Log($"RoboticInbox: server runs RoboticInbox v{version} (same as ours).");
            }
            else
            {
                Debug.LogWarning($"RoboticInbox: VERSION MISMATCH - server has RoboticInbox v{version}, you have v{Mine}.");
                // Kept until the connect-error screen shows it, which happens only if the server
                // then rejects us with ErrorVersion.
                _rejectMessage = $"This server requires Robotic Inbox v{version}.\nYou have v{Mine}.\n\n"
                    + $"Import the server's r2modman profile code (or install Robotic Inbox v{version}) and try again.";
                _pendingHudWarning = $"Robotic Inbox version mismatch!\nServer v{version}, you v{Mine}. Please update.";
            }
        }
    }

    /// <summary>
    /// Drives the delayed parts of the version check: queued kicks and the deferred HUD warning.
    /// </summary>
    internal static void Tick()
    {
        if (PendingKicks.Count > 0)
        {
            var self = ZNet.instance;
            // Keys are copied first because entries are removed inside the loop, which would break
            // enumeration of the live dictionary.
            foreach (var rpc in new List<ZRpc>(PendingKicks.Keys))
            {
                // Waits until the deadline; if ZNet is gone, the entry is dropped at once without
                // a disconnect.
                if (self && Time.time < PendingKicks[rpc])
                    continue;
                PendingKicks.Remove(rpc);
                if (!self) continue;
                // The peer may already be gone, for example if the client left during the delay,
                // and then only the entry is removed.
                var peer = GetPeer(self, rpc);
                if (peer != null)
                {
                    Debug.Log($"RoboticInbox: disconnecting rejected client {Endpoint(rpc)}.");
                    self.Disconnect(peer);
                }
            }
        }

        // Waits for a local player and a MessageHud so the warning is not lost while loading, then
        // shows it once.
        if (_pendingHudWarning != null && Player.m_localPlayer != null && MessageHud.instance != null)
        {
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, _pendingHudWarning);
            _pendingHudWarning = null;
        }
    }

    /// <summary>
    /// Client only: applies the server's settings and clamps each value, so a radius of 100 becomes
    /// 64 and a width of 0 becomes 1.
    /// </summary>
    private static void RPC_Config(ZRpc rpc, ZPackage pkg)
    {
        if (ZNet.instance == null || ZNet.instance.IsServer()) return;
        RoboticInboxPlugin.SyncedRadius = Mathf.Clamp(pkg.ReadSingle(), 1f, 64f);
        RoboticInboxPlugin.SyncedWidth = Mathf.Clamp(pkg.ReadInt(), 1, 8);
        RoboticInboxPlugin.SyncedHeight = Mathf.Clamp(pkg.ReadInt(), 1, 8);
        RoboticInboxPlugin.SyncedPickupEnabled = pkg.ReadBool();
        RoboticInboxPlugin.SyncedPickupRadius = Mathf.Clamp(pkg.ReadSingle(), 1f, 64f);
        RoboticInboxPlugin.SyncedPickupAllow = pkg.ReadString();
        RoboticInboxPlugin.SyncedPickupDeny = pkg.ReadString();
        // Runs after width and height are stored, so the inbox size reflects the server's values.
        RoboticInboxPlugin.ApplyInboxSize();
        Debug.Log($"RoboticInbox: using server config radius={RoboticInboxPlugin.SyncedRadius} size={RoboticInboxPlugin.SyncedWidth}x{RoboticInboxPlugin.SyncedHeight}");
    }

    [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
    private static class OnNewConnection_Patch
    {
        private static void Postfix(ZNet __instance, ZNetPeer peer)
        {
            // Registered on every new peer on both sides before the version is sent, so each side
            // can receive the other's message.
            peer.m_rpc.Register<ZPackage>(RpcName, RPC_Config);
            peer.m_rpc.Register<string>(VersionRpcName, RPC_Version);
            if (!__instance.IsServer())
            {
                // Clears what a previous server left, so a stale mismatch does not carry into this
                // connection.
                _serverVersion = null;
                _rejectMessage = null;
                _pendingHudWarning = null;
            }
            peer.m_rpc.Invoke(VersionRpcName, Mine);
        }
    }

    [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
    private static class RPC_PeerInfo_Patch
    {
        /// <summary>
        /// __state tells the Postfix whether the handshake was allowed; Harmony still runs
        /// postfixes when a prefix returns false.
        /// </summary>
        private static bool Prefix(ZNet __instance, ZRpc rpc, ref bool __state)
        {
            __state = true;
            try
            {
                if (!__instance.IsServer() || rpc == null) return true;
                // A client whose version message has not been recorded by this point counts as not
                // having the mod.
                PeerVersions.TryGetValue(rpc, out var theirs);
                PeerVersions.Remove(rpc);
                if (theirs == Mine) return true;

                var who = Endpoint(rpc);
                var reason = theirs == null
                    ? $"client {who} does not have RoboticInbox (server has v{Mine})"
                    : $"client {who} has RoboticInbox v{theirs}, server has v{Mine}";

                if (!RoboticInboxPlugin.RequireMod.Value)
                {
                    Debug.LogWarning($"RoboticInbox: {reason}; allowed because Server.RequireMod = false.");
                    return true;
                }

                Debug.LogWarning($"RoboticInbox: {reason}; disconnecting (Server.RequireMod = true).");
                // Sends the game's version error so the client shows its connection-failed screen,
                // whose text ShowConnectError_Patch can replace.
                rpc.Invoke("Error", (int)ZNet.ConnectionStatus.ErrorVersion);
                // The disconnect is deferred by KickDelay seconds, which gives the Error message
                // time to reach the client.
                PendingKicks[rpc] = Time.time + KickDelay;
                __state = false;
                // Skips the game's own peer-info handling for this client.
                return false;
            }
            catch (System.Exception e)
            {
                // Any failure in the check admits the client rather than blocking the join.
                Debug.LogWarning($"RoboticInbox: version check failed, letting client in: {e}");
                return true;
            }
        }

        private static void Postfix(ZNet __instance, ZRpc rpc, bool __state)
        {
            // Does nothing for a rejected client.
            if (!__state || rpc == null) return;
            if (!__instance.IsServer())
            {
                // Only a server running the mod sends its version, so null here means none was
                // received before peer info.
                if (_serverVersion == null)
                    Debug.Log("RoboticInbox: this server does not run RoboticInbox. Sorting still works for you with your local settings; players without the mod won't see inboxes.");
                return;
            }
            // The write order radius, width, height, pickup enabled, pickup radius, allow list, deny
            // list must match the reads in RPC_Config.
            var pkg = new ZPackage();
            pkg.Write(RoboticInboxPlugin.ScanRadius.Value);
            pkg.Write(RoboticInboxPlugin.InboxWidth.Value);
            pkg.Write(RoboticInboxPlugin.InboxHeight.Value);
            pkg.Write(RoboticInboxPlugin.PickupEnabled.Value);
            pkg.Write(RoboticInboxPlugin.PickupRadius.Value);
            pkg.Write(RoboticInboxPlugin.PickupAllowList.Value);
            pkg.Write(RoboticInboxPlugin.PickupDenyList.Value);
            rpc.Invoke(RpcName, pkg);
        }
    }

    /// <summary>
    /// Drops per-connection entries so a closed connection's version and kick deadline do not
    /// linger and Tick does not act on it.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect), new[] { typeof(ZNetPeer) })]
    private static class Disconnect_Patch
    {
        private static void Prefix(ZNetPeer peer)
        {
            if (peer?.m_rpc == null) return;
            PeerVersions.Remove(peer.m_rpc);
            PendingKicks.Remove(peer.m_rpc);
        }
    }

    [HarmonyPatch(typeof(FejdStartup), "ShowConnectError")]
    private static class ShowConnectError_Patch
    {
        private static void Postfix(FejdStartup __instance)
        {
            // Replaces the text only when our own mismatch message is pending and the failure was
            // a version error.
            if (_rejectMessage == null || ZNet.GetConnectionStatus() != ZNet.ConnectionStatus.ErrorVersion)
                return;
            if (__instance.m_connectionFailedError != null)
                __instance.m_connectionFailedError.text = _rejectMessage;
            // Cleared after one use, so a later, unrelated error keeps the game's text.
            _rejectMessage = null;
        }
    }

    [HarmonyPatch(typeof(ZNet), "OnDestroy")]
    private static class OnDestroy_Patch
    {
        private static void Postfix()
        {
            // Leaving the session discards every server-supplied value and reapplies the inbox
            // size; _rejectMessage is not reset here, since ShowConnectError_Patch or the next
            // OnNewConnection clears it.
            RoboticInboxPlugin.SyncedRadius = null;
            RoboticInboxPlugin.SyncedWidth = RoboticInboxPlugin.SyncedHeight = null;
            RoboticInboxPlugin.SyncedPickupEnabled = null;
            RoboticInboxPlugin.SyncedPickupRadius = null;
            RoboticInboxPlugin.SyncedPickupAllow = RoboticInboxPlugin.SyncedPickupDeny = null;
            RoboticInboxPlugin.ApplyInboxSize();
            PeerVersions.Clear();
            PendingKicks.Clear();
            _serverVersion = null;
            _pendingHudWarning = null;
        }
    }
}
