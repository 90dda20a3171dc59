/*
 * Tests what the plugin sets up at load and on each scene start. This covers its config file and
 * Harmony patch, and the inbox prefab's registration in the scene and the Hammer's table. It also
 * covers the build recipe, theme settings and the inbox hover text. Each test starts a fresh
 * session with Host.NewSession, whose callback can set config values as part of starting it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;
using P = RenlaBex.RoboticInbox.RoboticInboxPlugin;

namespace RenlaBex.RoboticInbox.Tests;

public class PluginTests
{
    [Fact]
    public void Load_writes_and_reads_the_config_and_applies_the_patches()
    {
        Host.NewSession();
        var text = File.ReadAllText(Host.ConfigPath);
        // The config file is written on load with all five sections and the default hotkey, and
        // debug logging is on by default.
        foreach (var section in new[] { "General", "Inbox", "Visual", "Server", "GroundPickup" })
            Assert.Contains($"[{section}]", text);
        Assert.Contains("CycleColorKey = F7", text);
        Assert.True(P.DebugLog.Value);
        Assert.Contains("Debug = True", text);
        Assert.Contains("RoboticInbox v1.4.0 loaded.", Host.LoadLog);
        // The Harmony patch on Container.Awake is registered under the plugin's GUID.
        Assert.Contains(P.PluginGuid, Harmony.GetPatchInfo(AccessTools.Method(typeof(Container), "Awake")).Owners);
    }

    [Fact]
    public void Scene_start_registers_the_inbox_piece_once_at_the_configured_size()
    {
        var player = Host.NewSession();
        var prefab = ZNetScene.instance.GetPrefab("RoboticInbox");
        Assert.Same(P.RoboticInboxPrefab, prefab);
        var piece = prefab.GetComponent<Piece>();
        Assert.Equal(("Robotic Inbox", Piece.PieceCategory.Misc), (piece.m_name, piece.m_category));
        // The recipe costs 10 Wood and 10 Stone, and the container's name matches the piece's.
        Assert.Equal(new[] { "Wood x10", "Stone x10" }, piece.m_resources.Select(r => $"{r.m_resItem.name} x{r.m_amount}"));
        Assert.Equal("Robotic Inbox", prefab.GetComponent<Container>().m_name);
        var inventory = player.Inbox(0f).GetInventory();
        Assert.Equal((8, 4), (inventory.GetWidth(), inventory.GetHeight()));

        // The next scene start registers it in that scene, resized, and once in the Hammer's table.
        player = Host.NewSession(() => { P.InboxWidth.Value = 3; P.InboxHeight.Value = 2; });
        var table = ZNetScene.instance.GetPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
        Assert.Single(table.m_pieces, p => p == prefab);
        Assert.Single(ZNetScene.instance.m_prefabs, p => p == prefab);
        inventory = player.Inbox(0f).GetInventory();
        Assert.Equal((3, 2), (inventory.GetWidth(), inventory.GetHeight()));
    }

    [Fact]
    public void The_player_can_build_the_inbox_from_tables_holding_the_wood_chest()
    {
        var player = Host.NewSession();
        var piece = P.RoboticInboxPrefab.GetComponent<Piece>();
        Assert.Contains(piece, player.GetBuildPieces());
        Assert.Contains("Robotic Inbox", (HashSet<string>)AccessTools.Field(typeof(Player), "m_knownRecipes").GetValue(player));
        var inbox = player.PlacePiece(piece, Vector3.zero).GetComponent<Container>();
        // Placing the piece registers the new container in P.Containers.
        Assert.Contains(inbox, P.Containers);

        // A tool whose table has no wood chest does not get it.
        var tool = ZNetScene.instance.GetPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.Clone();
        var table = new GameObject("_CultivatorPieceTable").AddComponent<PieceTable>();
        tool.m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_cultivator", m_buildPieces = table };
        player.GetInventory().AddItem(tool);
        // The table is checked after UpdateKnownRecipesList, the step that would add the inbox to
        // a table holding the wood chest.
        player.UpdateKnownRecipesList();
        Assert.Empty(table.m_pieces);
    }

    [Fact]
    public void SetTheme_clamps_applies_and_saves_the_glow()
    {
        Host.NewSession();
        // The colour is trimmed, speed 9 is clamped to 3 and intensity 12 to 10, and the result is
        // saved to the config file.
        P.SetTheme(" Purple ", "Pulse", 9f, 12f);
        Assert.Equal(("Purple", "Pulse", 3f, 10f), (P.GlowColor.Value, P.GlowEffect.Value, P.GlowSpeed.Value, P.GlowIntensity.Value));
        Assert.Contains("GlowEffect = Pulse", File.ReadAllText(Host.ConfigPath));

        // A blank colour or effect is kept; speed and intensity are always written.
        P.SetTheme(" ", null, 0f, -1f);
        // At the lower bounds, speed 0 becomes 0.2 and intensity -1 becomes 0, which leaves an
        // all-zero emission colour.
        Assert.Equal(("Purple", "Pulse", 0.2f, 0f), (P.GlowColor.Value, P.GlowEffect.Value, P.GlowSpeed.Value, P.GlowIntensity.Value));
        Assert.Equal(default, Host.CrateMaterial.GetColor("_EmissionColor"));
    }

    [Fact]
    public void The_inbox_hover_text_counts_the_chests_in_sorting_range()
    {
        var player = Host.NewSession();
        var inbox = player.Inbox(0f);
        var chest = player.Chest(10f);
        player.Chest(30f);
        // With the default 20 m radius, the chest at 10 m counts and the one at 30 m does not.
        Assert.Equal("Robotic Inbox\nChests in sorting range: 1 (20 m)", inbox.GetHoverText());
        // The count follows live positions: at 25 m the chest drops out, and at -5 m it is back
        // in, since only distance matters.
        chest.transform.position = new Vector3(25f, 0f, 0f);
        Assert.EndsWith(": 0 (20 m)", inbox.GetHoverText());
        chest.transform.position = new Vector3(-5f, 0f, 0f);
        Assert.EndsWith(": 1 (20 m)", inbox.GetHoverText());
        // Ordinary chests keep their plain hover text. Turning ShowRangeInHover off leaves just
        // the inbox name.
        Assert.Equal("Wood chest", chest.GetHoverText());
        P.ShowRangeInHover.Value = false;
        Assert.Equal("Robotic Inbox", inbox.GetHoverText());
    }
}
