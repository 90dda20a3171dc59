using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenlaBex.RoboticInbox.Tests;

/// <summary>
/// The host's part, as example/ plays it: the plug-in is loaded once for the process, as the loader
/// does, and each test plays a fresh single-player session.
/// </summary>
internal static class Host
{
    private static readonly StringWriter Output = new();

    public static string ConfigPath { get; } = Path.Combine(BepInEx.Paths.ConfigPath, RoboticInboxPlugin.PluginGuid + ".cfg");
    /// <summary>What the plug-in logged while it loaded.</summary>
    public static string LoadLog { get; }
    /// <summary>What was logged since the session started.</summary>
    public static string Log => Output.ToString();
    public static Material CrateMaterial =>
        RoboticInboxPlugin.RoboticInboxPrefab.transform.Find("Cybercrate").GetComponent<MeshRenderer>().sharedMaterial;

    static Host()
    {
        System.Console.SetOut(Output);
        // A value already in the file is read at load.
        Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
        File.WriteAllText(ConfigPath, "[General]\nDebug = true\n");
        var manager = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(manager);
        manager.AddComponent<RoboticInboxPlugin>();
        LoadLog = Log;
    }

    /// <summary>Ends the last session, sets every setting but Debug to its default, lets the test
    /// change them (or ZNet's role), then starts ZNet and the scene and spawns the local player.</summary>
    public static Player NewSession(Action configure = null, bool player = true)
    {
        SceneManager.LoadScene("start");
        foreach (var field in typeof(RoboticInboxPlugin).GetFields().Where(f => f.FieldType.Name.StartsWith("ConfigEntry")))
        {
            var entry = field.GetValue(null);
            if (entry != RoboticInboxPlugin.DebugLog)
                entry.GetType().GetProperty("Value").SetValue(entry, entry.GetType().GetProperty("DefaultValue").GetValue(entry));
        }
        ZNet.SetServer(0);
        configure?.Invoke();
        Output.GetStringBuilder().Clear();
        MessageHud.instance.m_lastMessage = null;
        new GameObject("_ZNet").AddComponent<ZNet>();
        new GameObject("_ZNetScene").AddComponent<ZNetScene>();
        return player ? Game.SpawnPlayer(Vector3.zero) : null;
    }

    public static Container Build(this Player player, string piece, float x, params (string item, int amount)[] items)
    {
        var built = player.PlacePiece(player.GetBuildPieces().Find(p => p.m_name == piece), new Vector3(x, 0f, 0f)).GetComponent<Container>();
        foreach (var (item, amount) in items) built.GetInventory().AddItem(ZNetScene.instance.GetPrefab(item), amount);
        return built;
    }

    public static Container Inbox(this Player player, float x, params (string, int)[] items) => player.Build("Robotic Inbox", x, items);
    public static Container Chest(this Player player, float x, params (string, int)[] items) => player.Build("$piece_chest_wood", x, items);

    public static int Count(this Container container, string item) =>
        container.GetInventory().CountItems(ZNetScene.instance.GetPrefab(item).GetComponent<ItemDrop>().m_itemData.m_shared.m_name);

    public static ItemDrop Drop(string item, int stack, float x)
    {
        var drop = Object.Instantiate(ZNetScene.instance.GetPrefab(item)).GetComponent<ItemDrop>();
        drop.transform.position = new Vector3(x, 0f, 0f);
        drop.SetStack(stack);
        return drop;
    }

    public static ZDO Zdo(this Component component) => component.GetComponent<ZNetView>().GetZDO();
}
