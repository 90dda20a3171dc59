// The host's part: loads the plug-in as the loader does, then plays as the game does.
//   dotnet run --project example                      a single-player session
//   dotnet run --project example -- server 2456       a dedicated server on the loopback, until stopped
//   dotnet run --project example -- client localhost:2456   joins that server, plays, leaves
// Add --vanilla to start without the plug-in. Settings come from BepInEx/config/ under the working folder.
using System;
using System.Linq;
using System.Threading;
using RenlaBex.RoboticInbox;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

// The --vanilla flag may sit anywhere among the arguments; removing it keeps the rest at fixed
// indexes, so "--vanilla server 2456" still gives args[0] "server" and args[1] "2456".
var vanilla = args.Contains("--vanilla");
args = args.Where(a => a != "--vanilla").ToArray();

if (!vanilla)
{
    // The plug-in lives on its own object that is kept across scene loads, so it outlives the
    // start scene a leaving client loads. Instance is read right after AddComponent, so it must be
    // set by the time the component is added.
    var manager = new GameObject("BepInEx_Manager");
    Object.DontDestroyOnLoad(manager);
    manager.AddComponent<RoboticInboxPlugin>();
    System.Console.WriteLine("Config file: " + RoboticInboxPlugin.Instance.Config.ConfigFilePath);
}

switch (args.FirstOrDefault())
{
    // A dedicated server spawns no player, and its loop never ends, so this case needs no return.
    case "server":
        ZNet.SetServer(int.Parse(args[1]));
        new GameObject("_ZNet").AddComponent<ZNet>();
        new GameObject("_ZNetScene").AddComponent<ZNetScene>();
        while (true) Run(1);
    case "client":
        var address = args[1].Split(':');
        ZNet.SetServerHost(address[0], int.Parse(address[1]));
        new GameObject("_ZNet").AddComponent<ZNet>();
        // Waits at most 300 frames of about 50 ms each, roughly 15 s. It stops early once
        // connected or once ZNet.instance becomes null. If the frames run out while ZNet still
        // exists, play goes ahead anyway.
        for (var i = 0; i < 300 && ZNet.instance != null && ZNet.GetConnectionStatus() != ZNet.ConnectionStatus.Connected; i++) Run(1);
        // A null ZNet.instance is taken as a failed connection and reported with the text
        // FejdStartup holds.
        if (ZNet.instance == null)
        {
            System.Console.WriteLine("== Connect error ==\n" + FejdStartup.instance.m_connectionFailedError.text);
            return;
        }
        Play();
        System.Console.WriteLine("== Leaving the server ==");
        SceneManager.LoadScene("start");
        return;
    default:
        new GameObject("_ZNet").AddComponent<ZNet>();
        Play();
        return;
}

// Frames of 50 ms, at the pace of real time so that the network keeps up.
static void Run(int frames)
{
    // Each frame advances the engine by 0.05 s and then sleeps 50 ms, so Run(100) lasts about 5 s
    // of wall time.
    for (var i = 0; i < frames; i++)
    {
        Engine.Frame(0.05f);
        Thread.Sleep(50);
    }
}

void Play()
{
    // The scene must exist before SpawnPlayer, which takes the Hammer prefab from
    // ZNetScene.instance.
    var scene = new GameObject("_ZNetScene").AddComponent<ZNetScene>();
    var player = Game.SpawnPlayer(Vector3.zero);
    System.Console.WriteLine("Build menu: " + string.Join(", ", player.GetBuildPieces().Select(p => Localization.instance.Localize(p.m_name))));

    // Looks a piece up by its m_name (a $ token for the chest, plain text for the inbox), places
    // it and returns its Container. It returns null when the build menu lacks the piece.
    Container Build(string name, Vector3 at)
    {
        var piece = player.GetBuildPieces().Find(p => p.m_name == name);
        var built = piece != null ? player.PlacePiece(piece, at).GetComponent<Container>() : null;
        System.Console.WriteLine(built != null
            ? $"Built {Localization.instance.Localize(name)} ({built.GetInventory().GetWidth()}x{built.GetInventory().GetHeight()} slots) at {at}"
            : $"{name} is not in the build menu");
        return built;
    }

    var wood = scene.GetPrefab("Wood");
    // The inbox sits at (0, 0, 3), with chests 10 m and 30 m from it. Each chest holds 5 Wood and
    // the inbox 30, so the final printout shows where the Wood went.
    var inbox = Build("Robotic Inbox", new Vector3(0f, 0f, 3f));
    var near = Build("$piece_chest_wood", new Vector3(10f, 0f, 3f));
    var far = Build("$piece_chest_wood", new Vector3(30f, 0f, 3f));
    near.GetInventory().AddItem(wood, 5);
    far.GetInventory().AddItem(wood, 5);
    inbox?.GetInventory().AddItem(wood, 30);
    // Skip(1) drops the inbox's own transform, which GetComponentsInChildren lists first.
    if (inbox != null) System.Console.WriteLine("Inbox model: " + string.Join(", ", inbox.GetComponentsInChildren<Transform>(true).Skip(1).Select(t => t.name)));

    ItemDrop Drop(string prefab, int stack, Vector3 at)
    {
        var drop = Object.Instantiate(scene.GetPrefab(prefab)).GetComponent<ItemDrop>();
        drop.transform.position = at;
        drop.SetStack(stack);
        return drop;
    }
    // The three loose items lie 2, 2 and 3 m from the inbox. The fourth, 2 m away, is marked as
    // dropped by the player, so the ground report can tell them apart.
    var loose = new[] { Drop("RawMeat", 3, new Vector3(2f, 0f, 3f)), Drop("LeatherScraps", 4, new Vector3(-2f, 0f, 3f)), Drop("WolfPelt", 2, new Vector3(0f, 0f, 6f)) };
    var dropped = Drop("WolfPelt", 1, new Vector3(0f, 0f, 1f));
    dropped.OnPlayerDrop();

    Run(100);
    // After about 5 s one more frame passes the colour key. Under --vanilla the plug-in is not
    // loaded, so KeyCode.None is used instead of its setting.
    var key = vanilla ? KeyCode.None : RoboticInboxPlugin.CycleColorKey.Value.MainKey;
    Engine.Frame(0.05f, key);

    System.Console.WriteLine("== Containers ==");
    foreach (var (label, c) in new[] { ("Robotic Inbox", inbox), ("chest at 10 m", near), ("chest at 30 m", far) })
        if (c != null) System.Console.WriteLine($"{label}: {string.Join(", ", c.GetInventory().GetAllItems().Select(i => $"{Localization.instance.Localize(i.m_shared.m_name)} x{i.m_stack}"))}");
    System.Console.WriteLine("== Ground ==");
    // A destroyed item tests false through Unity's object check, so "picked up" means its object
    // is gone.
    foreach (var drop in loose.Append(dropped))
        System.Console.WriteLine($"{Localization.instance.Localize(drop.m_itemData.m_shared.m_name)}{(drop == dropped ? " (dropped by the player)" : "")}: {(drop ? "on the ground" : "picked up")}");
    if (inbox != null) System.Console.WriteLine("== Inbox hover text ==\n" + inbox.GetHoverText());
    System.Console.WriteLine("== HUD ==\n" + MessageHud.instance.m_lastMessage);
}
