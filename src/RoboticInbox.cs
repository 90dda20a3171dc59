/*
 * Moves items into and out of "Robotic Inbox" chests, a buildable piece made by cloning the wood
 * chest and registering the clone with the network scene and the hammer. A Harmony postfix on
 * Container.Awake puts every container that has an inventory into the shared Containers list, and
 * each pass prunes destroyed entries from that list. The plugin's Update runs config sync, the
 * colour hotkey and the glow animation every frame. Then, while Enabled, it runs two timed passes.
 * GroundPickup.Sweep pulls loose ground drops into the nearest writable inbox, and ProcessInboxes
 * runs once a second, pushing inbox items into nearby accessible chests that already hold the same
 * item, nearest chest first. Every range, size and filter is read through accessors that prefer
 * server-synced values over local config.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace RenlaBex.RoboticInbox
{
    /// <summary>
    /// Ground pickup. Scans the world for loose world ItemDrops near an inbox
    /// and pulls them in, so a wolf farm's leather, meat and pelts end up in the
    /// crate instead of on the ground. Harvestables are a different class and
    /// are never considered.
    /// </summary>
    internal static class GroundPickup
    {
        /// <summary>
        /// Field reference to ItemDrop's private static s_instances list; calling it returns the
        /// game's live list of registered drops, which Sweep copies before iterating.
        /// </summary>
        static readonly AccessTools.FieldRef<List<ItemDrop>> Instances =
            AccessTools.StaticFieldRefAccess<List<ItemDrop>>(
                AccessTools.Field(typeof(ItemDrop), "s_instances"));
        // ZDO flag marking an item a player threw down; such items are left alone.
        internal static readonly int PlayerDroppedHash =
            "RoboticInbox_playerDropped".GetStableHashCode();

        // Reused every sweep rather than rebuilt: a fresh list each tick would
        // be steady garbage with no upside.
        static readonly List<ItemDrop> Buffer = new List<ItemDrop>();
        /// <summary>
        /// Rebuilt at the start of each sweep with only the inboxes that pass both delegates passed
        /// to Sweep.
        /// </summary>
        static readonly List<Container> Inboxes = new List<Container>();

        /// <summary>
        /// Parsed allow set; the comparer makes "rawmeat" and "RawMeat" the same entry.
        /// </summary>
        static HashSet<string> _allow = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        static HashSet<string> _deny  = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Raw strings last parsed. They start null, so the first RefreshFilters always parses,
        /// even when the setting is an empty string.
        /// </summary>
        static string _allowRaw, _denyRaw;

        /// <summary>
        /// Splits a comma list into a case-insensitive set, for example " RawMeat, WolfPelt,, "
        /// gives {RawMeat, WolfPelt}. Blank tokens are dropped and duplicates collapse.
        /// </summary>
        static HashSet<string> Parse(string raw)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Null, empty or whitespace-only input yields an empty set, which PassesFilter treats
            // as "no restriction".
            if (string.IsNullOrWhiteSpace(raw)) return set;
            foreach (var token in raw.Split(','))
            {
                var t = token.Trim();
                if (t.Length > 0) set.Add(t);
            }
            return set;
        }

        // Reparse only when a value actually changed.
        static void RefreshFilters()
        {
            var allow = RoboticInboxPlugin.PickupAllow;
            var deny  = RoboticInboxPlugin.PickupDeny;
            // Each check replaces the whole set instead of editing it, so the cached raw string
            // and its parsed set always change together.
            if (allow != _allowRaw) { _allowRaw = allow; _allow = Parse(allow); }
            if (deny  != _denyRaw)  { _denyRaw  = deny;  _deny  = Parse(deny);  }
        }

        /// <summary>
        /// The deny list wins over the allow list, and an empty allow list admits everything. With
        /// allow "RawMeat" and deny "", a WolfPelt is rejected; an item listed in both lists is
        /// also rejected.
        /// </summary>
        static bool PassesFilter(ItemDrop drop)
        {
            // Fast path when both lists are empty: no name lookups or localization are needed.
            if (_allow.Count == 0 && _deny.Count == 0) return true;

            // Match on the prefab name, the localized display name, or the raw name token.
            var prefab = Utils.GetPrefabName(drop.gameObject);
            var token  = drop.m_itemData.m_shared.m_name;
            // Without a Localization instance the shown name falls back to the raw token, so a
            // lookup still has something to match.
            var shown  = Localization.instance != null ? Localization.instance.Localize(token) : token;

            // An item matches a set if any one of its three names is in it.
            bool Has(HashSet<string> set)
            {
                return set.Contains(prefab) || set.Contains(shown) || set.Contains(token);
            }

            if (Has(_deny)) return false;
            return _allow.Count == 0 || Has(_allow);
        }

        /// <summary>
        /// Cheap, data-free checks run before any ownership request or Load. Anything rejected here
        /// is never touched, claimed or counted.
        /// </summary>
        static bool Eligible(ItemDrop drop)
        {
            // Only drops flagged for auto-pickup qualify; a destroyed drop compares equal to null
            // here.
            if (drop == null || !drop.m_autoPickup) return false;
            // Pieces and drops stuck in tar are excluded.
            if (drop.IsPiece() || drop.InTar()) return false;

            var nview = drop.GetComponent<ZNetView>();
            // Without a valid network view there is no ZDO to read the player-dropped flag from.
            if (nview == null || !nview.IsValid()) return false;
            // An item the player threw away is left alone.
            if (nview.GetZDO().GetBool(PlayerDroppedHash)) return false;

            var sh = drop.m_itemData != null ? drop.m_itemData.m_shared : null;
            // Quest items are never collected.
            if (sh == null || sh.m_questItem) return false;
            // Items without icons are skipped.
            if (sh.m_icons == null || sh.m_icons.Length == 0) return false;

            // Fish are ItemDrops too; they are never collected.
            if (drop.GetComponent<Fish>() != null) return false;
            return true;
        }

        /// <summary>Returns the number of items moved this sweep.</summary>
        internal static int Sweep(Func<Container, bool> isInbox,
                                  Func<Container, bool> canWrite)
        {
            // No network scene means no world is loaded, so the sweep reports 0.
            if (ZNetScene.instance == null) return 0;

            Inboxes.Clear();
            foreach (var c in RoboticInboxPlugin.Containers)
            {
                // Null-checked because Containers can contain destroyed entries between prunes.
                if (c != null && isInbox(c) && canWrite(c)) Inboxes.Add(c);
            }
            // Without a writable inbox, the drop list is never copied.
            if (Inboxes.Count == 0) return 0;

            RefreshFilters();
            var range = RoboticInboxPlugin.PickupRange;
            // Squared range lets distances be compared with sqrMagnitude and no square root; a 20
            // m radius gives 400.
            var rangeSqr = range * range;

            int moved = 0;
            Buffer.Clear();
            // Iterates a snapshot, so the game's list can change while drops are destroyed without
            // disturbing this loop.
            Buffer.AddRange(Instances());

            foreach (var drop in Buffer)
            {
                if (!Eligible(drop)) continue;

                var pos = drop.transform.position;
                Container best = null;
                // Starting at the squared range means only inboxes within range can win. Because
                // the test is <=, an inbox exactly at the edge counts, and a later inbox at an
                // equal distance replaces an earlier one. Example: inboxes at 5 m and 25 m with
                // range 20 give 25 and 625; only 25 ≤ 400, so the 5 m inbox is chosen.
                var bestDist = rangeSqr;
                foreach (var inbox in Inboxes)
                {
                    var d = (inbox.transform.position - pos).sqrMagnitude;
                    if (d <= bestDist) { bestDist = d; best = inbox; }
                }
                // No inbox in range: the drop stays on the ground.
                if (best == null) continue;

                // Not ours yet: ask for ownership and try again on a later sweep.
                if (!drop.CanPickup(true)) { drop.RequestOwn(); continue; }

                // Refresh the item data from the network state before reading it.
                drop.Load();
                // Read after Load so the stack size and name reflect the networked state.
                var item = drop.m_itemData;
                if (item == null || item.m_stack <= 0) continue;
                // The name filter runs only after Load, because it reads the item's shared data.
                if (!PassesFilter(drop)) continue;

                var inv = best.GetInventory();
                var name = item.m_shared.m_name;
                // Skip when the inbox has no empty slot and no partial stack of this item with
                // room left; the drop waits for a later sweep.
                if (!inv.HaveEmptySlot() && inv.FindFreeStackSpace(name, item.m_worldLevel) <= 0) continue;

                var before = item.m_stack;
                // Inventory count of this name before the add, used to measure how many units
                // actually went in.
                var beforeCount = inv.CountItems(name);

                // Add a copy so the drop itself stays intact until the count is known.
                inv.AddItem(item.Clone());
                // Count by item name instead of trusting the return value, since
                // a stack merge may not report the added item.
                var added = inv.CountItems(name) - beforeCount;
                // Nothing fit: the drop is left unchanged.
                if (added <= 0) continue;

                // The whole stack went in, so the networked drop is destroyed; otherwise it keeps
                // the remainder. Example: a stack of 20 with room for 12 gives added 12, and
                // SetStack(8) leaves 8 on the ground.
                if (added >= before) ZNetScene.instance.Destroy(drop.gameObject);
                else drop.SetStack(before - added);
                // Counts units, not drops, so one stack of 20 adds 20.
                moved += added;

                if (RoboticInboxPlugin.DebugLog.Value)
                    Debug.Log($"RoboticInbox: picked up {added}x {name} from the ground ({Mathf.Sqrt(bestDist):0.0} m)");
            }

            // Cleared so the static buffer keeps no references to drops between sweeps.
            Buffer.Clear();
            // Total units moved into any inbox during this sweep.
            return moved;
        }
    }

    /// <summary>
    /// The GUID given here is also the Harmony id used in Awake.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class RoboticInboxPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.renlabex.roboticinbox";
        public const string PluginName = "RoboticInbox";
        public const string PluginVersion = "1.4.0";

        /// <summary>
        /// Config entries are static so other classes can read them; they stay null until Awake
        /// binds them.
        /// </summary>
        public static ConfigEntry<float> ScanRadius;
        public static ConfigEntry<int> InboxWidth;
        public static ConfigEntry<int> InboxHeight;
        public static ConfigEntry<bool> DebugLog;
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<float> GlowIntensity;
        public static ConfigEntry<string> GlowColor;
        public static ConfigEntry<string> GlowEffect;
        public static ConfigEntry<float> GlowSpeed;
        public static ConfigEntry<KeyboardShortcut> CycleColorKey;
        public static ConfigEntry<bool> ShowRangeInHover;
        public static ConfigEntry<bool> RequireMod;
        public static ConfigEntry<bool> PickupEnabled;
        public static ConfigEntry<float> PickupRadius;
        public static ConfigEntry<float> PickupInterval;
        public static ConfigEntry<string> PickupAllowList;
        public static ConfigEntry<string> PickupDenyList;

        /// <summary>
        /// Accessors into Container's private network view, last loaded revision and CheckAccess
        /// method, used by CanWrite and the range checks.
        /// </summary>
        static readonly AccessTools.FieldRef<Container, ZNetView> ContainerNView =
            AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
        static readonly AccessTools.FieldRef<Container, uint> ContainerLastRevision =
            AccessTools.FieldRefAccess<Container, uint>("m_lastRevision");
        static readonly Func<Container, long, bool> ContainerCheckAccess =
            AccessTools.MethodDelegate<Func<Container, long, bool>>(
                AccessTools.Method(typeof(Container), "CheckAccess"));

        /// <summary>
        /// Seconds accumulated since the last dispersion pass; reset at 1 s.
        /// </summary>
        float _timer;
        /// <summary>
        /// Seconds accumulated since the last ground sweep; advances only while pickup is on.
        /// </summary>
        float _pickupTimer;
        /// <summary>
        /// Once set, later dispersion errors are logged only with debug logging on.
        /// </summary>
        bool _errorLogged;
        bool _pickupErrorLogged;

        /// <summary>
        /// Used as the cloned prefab's GameObject name, the source of its network hash, and the
        /// prefix IsInbox matches.
        /// </summary>
        public const string PrefabName = "RoboticInbox";
        /// <summary>
        /// Built once by RegisterPrefab and reused on every later call.
        /// </summary>
        public static GameObject RoboticInboxPrefab;
        static GameObject _prefabHolder;

        /// <summary>All tracked containers in the loaded world.</summary>
        internal static readonly List<Container> Containers = new List<Container>();

        // Server-issued values; null while no server value is in effect.
        internal static float? SyncedRadius;
        internal static int? SyncedWidth;
        internal static int? SyncedHeight;
        internal static bool? SyncedPickupEnabled;
        internal static float? SyncedPickupRadius;
        internal static string SyncedPickupAllow;
        internal static string SyncedPickupDeny;

        // The effective values every consumer reads. Clients get the server's
        // copy while synced; offline they fall back to local config.
        internal static float Radius      => SyncedRadius ?? ScanRadius.Value;
        /// <summary>
        /// Width and Height reach the prefab only when ApplyInboxSize runs.
        /// </summary>
        internal static int Width         => SyncedWidth ?? InboxWidth.Value;
        internal static int Height        => SyncedHeight ?? InboxHeight.Value;
        internal static bool PickupOn     => SyncedPickupEnabled ?? PickupEnabled.Value;
        internal static float PickupRange => SyncedPickupRadius ?? PickupRadius.Value;
        internal static string PickupAllow => SyncedPickupAllow ?? PickupAllowList.Value;
        internal static string PickupDeny  => SyncedPickupDeny  ?? PickupDenyList.Value;

        /// <summary>
        /// Binds every config entry, hooks live glow refreshes, then applies the Harmony patches.
        /// </summary>
        void Awake()
        {
            // Set first, so SetTheme can save this instance's config.
            Instance = this;
            // BepInEx clamps values outside the AcceptableValueRange, so the scan radius stays
            // between 1 and 64 m.
            ScanRadius = Config.Bind("General", "ScanRadius", 20.0f,
                new ConfigDescription("How far (meters) the inbox looks for matching chests. One floor tile = 2 m. " +
                                      "Server value is enforced on clients.",
                    new AcceptableValueRange<float>(1f, 64f)));

            InboxWidth = Config.Bind("Inbox", "Columns", 8,
                new ConfigDescription("Inbox slot columns (wood chest = 5, max 8). Applies on world load; " +
                                      "server value is enforced on clients.",
                    new AcceptableValueRange<int>(1, 8)));
            InboxHeight = Config.Bind("Inbox", "Rows", 4,
                new ConfigDescription("Inbox slot rows (wood chest = 2). Applies on world load; server " +
                                      "value is enforced on clients.",
                    new AcceptableValueRange<int>(1, 8)));

            DebugLog = Config.Bind("General", "Debug", false, "Enable debug logging.");
            Enabled = Config.Bind("General", "Enabled", true, "Enable auto-dispersion.");

            GlowIntensity = Config.Bind("Visual", "GlowIntensity", 3.0f,
                new ConfigDescription("Brightness of the Cybercrate's runes (0 = off). Client-only, applies live.",
                    new AcceptableValueRange<float>(0f, 10f)));
            // Each visual setting re-applies the glow as soon as it changes, with no restart.
            GlowIntensity.SettingChanged += (_, __) => Cybercrate.UpdateGlow();
            GlowColor = Config.Bind("Visual", "GlowColor", "Cyan",
                "Color of the Cybercrate's glowing runes. Presets: Cyan, Gold, Green, Purple, Red, Blue, Orange, Pink, White, " +
                "or any #RRGGBB hex code. Client-only, applies live.");
            GlowColor.SettingChanged += (_, __) => Cybercrate.UpdateGlow();
            GlowEffect = Config.Bind("Visual", "GlowEffect", "Solid",
                "Animation mode for the Cybercrate's runes: Solid, Pulse (breathing), Rainbow (RGB cycle), " +
                "or Aurora (Northern Lights). Client-only, applies live.");
            GlowEffect.SettingChanged += (_, __) => Cybercrate.UpdateGlow();
            GlowSpeed = Config.Bind("Visual", "GlowSpeed", 1.0f,
                new ConfigDescription("Animation speed multiplier for Pulse, Rainbow, and Aurora effects (0.2 = very slow, 1 = normal, 3 = fast). Client-only.",
                    new AcceptableValueRange<float>(0.2f, 3f)));
            GlowSpeed.SettingChanged += (_, __) => Cybercrate.UpdateGlow();

            // Defaults to F7; CheckColorHotkey ignores a MainKey of None.
            CycleColorKey = Config.Bind("Visual", "CycleColorKey",
                new KeyboardShortcut(KeyCode.F7),
                "In-game hotkey to cycle the Cybercrate's rune glow color and RGB modes live (client-only, saves to config). Set to None to disable.");

            ShowRangeInHover = Config.Bind("Visual", "ShowRangeInHover", true,
                "Show how many nearby chests are in sorting range when hovering over a Cybercrate. Client-only.");

            RequireMod = Config.Bind("Server", "RequireMod", true,
                "Server/host only: disconnect players who don't have RoboticInbox or have a different version. If false, they may join and only a warning is logged.");

            PickupEnabled = Config.Bind("GroundPickup", "Enabled", true,
                "The inbox collects loose items lying on the ground near it (for example drops from a wolf farm). " +
                "It never harvests crops or plants, never takes placed items, and leaves items a player threw down. " +
                "Server value is enforced on clients.");
            PickupRadius = Config.Bind("GroundPickup", "Radius", 20.0f,
                new ConfigDescription("How far (meters) the inbox reaches for items on the ground. One floor tile = 2 m, so 20 m = 10 tiles. Server value is enforced on clients.",
                    new AcceptableValueRange<float>(1f, 64f)));
            // Not part of the synced set; each client uses its own interval.
            PickupInterval = Config.Bind("GroundPickup", "SweepSeconds", 2.0f,
                new ConfigDescription("Seconds between ground sweeps.",
                    new AcceptableValueRange<float>(0.5f, 60f)));
            PickupAllowList = Config.Bind("GroundPickup", "OnlyTheseItems", "",
                "Comma-separated item names. If set, ONLY these are collected. Use prefab names " +
                "(LeatherScraps, RawMeat, WolfPelt) or the in-game names. Empty = collect everything. Server value is enforced on clients.");
            PickupDenyList = Config.Bind("GroundPickup", "NeverTheseItems", "",
                "Comma-separated item names that are never collected. Server value is enforced on clients.");

            // PatchAll applies every [HarmonyPatch] class in this assembly, including the
            // Container.Awake postfix that fills Containers.
            new Harmony(PluginGuid).PatchAll();
            Logger.LogInfo($"{PluginName} v{PluginVersion} loaded.");
        }

        void Update()
        {
            // Each per-frame task has its own try block, so an exception in one does not skip the
            // ones after it.
            try { ConfigSync.Tick(); } catch (Exception e) { Logger.LogWarning(e); }
            try { CheckColorHotkey(); } catch (Exception e) { Logger.LogWarning(e); }
            // Glow errors are logged only in debug mode, because a fault there could repeat every
            // frame.
            try { Cybercrate.TickAnimatedGlow(); }
            catch (Exception e) { if (DebugLog.Value) Logger.LogWarning(e); }

            // Enabled gates both timed passes but not the sync, hotkey or glow work above.
            if (!Enabled.Value) return;

            if (PickupOn)
            {
                _pickupTimer += Time.deltaTime;
                // The timer resets to zero instead of subtracting the interval, so any overshoot
                // is dropped. At 60 fps a 2 s interval fires about every 2.0–2.02 s.
                if (_pickupTimer >= PickupInterval.Value)
                {
                    _pickupTimer = 0f;
                    try { ProcessGroundPickup(); }
                    catch (Exception e)
                    {
                        // The first failure is always logged; after that, only when debug logging
                        // is on.
                        if (DebugLog.Value || !_pickupErrorLogged) Logger.LogError(e);
                        _pickupErrorLogged = true;
                    }
                }
            }

            _timer += Time.deltaTime;
            // Dispersion runs at most once per second, independent of the pickup interval.
            if (_timer < 1.0f) return;
            _timer = 0f;
            try { ProcessInboxes(); }
            catch (Exception e)
            {
                if (DebugLog.Value || !_errorLogged) Logger.LogError(e);
                _errorLogged = true;
            }
        }

        /// <summary>
        /// Can be called more than once. The prefab is built only on the first call, the scene
        /// registration is guarded by hash, and the hammer entry is added by reference.
        /// </summary>
        internal static void RegisterPrefab(ZNetScene zns)
        {
            if (RoboticInboxPrefab == null)
            {
                // The wood chest is the template; without it nothing is built or registered.
                var wooden = zns.GetPrefab("piece_chest_wood");
                if (wooden == null) { Debug.LogWarning("RoboticInbox: could not find piece_chest_wood prefab."); return; }

                // Hold the clone under an inactive holder that survives scene loads,
                // so the prefab copy stays inactive and alive.
                if (_prefabHolder == null)
                {
                    _prefabHolder = new GameObject("RoboticInbox_PrefabHolder");
                    // Inactive before anything is parented under it, so the clone's components do
                    // not Awake while it sits in the holder.
                    _prefabHolder.SetActive(false);
                    DontDestroyOnLoad(_prefabHolder);
                }
                // The clone goes under the inactive holder instead of into the scene.
                var go = UnityEngine.Object.Instantiate(wooden, _prefabHolder.transform, false);
                // IsInbox matches placed instances by this name prefix, and the hash registered
                // below is built from the same name.
                go.name = PrefabName;

                var piece = go.GetComponent<Piece>();
                piece.m_name = "Robotic Inbox";
                piece.m_description = "Storage box that automatically disperses items to nearby " +
                                      "containers containing matching items.";
                piece.m_enabled = true;
                piece.m_category = Piece.PieceCategory.Misc;
                // No crafting station is required to build the piece.
                piece.m_craftingStation = null;

                var reqs = new List<Piece.Requirement>();
                // Costs 10 Wood and 10 Stone, refunded on deconstruction through m_recover; a
                // material that cannot be found is left out of the cost and a warning is logged.
                foreach (var mat in new[] { "Wood", "Stone" })
                {
                    var item = zns.GetPrefab(mat)?.GetComponent<ItemDrop>();
                    if (item != null)
                        reqs.Add(new Piece.Requirement { m_resItem = item, m_amount = 10, m_recover = true });
                    else
                        Debug.LogWarning($"RoboticInbox: material not found: {mat}");
                }
                piece.m_resources = reqs.ToArray();
                // Clears the template's DLC requirement.
                piece.m_dlc = "";

                var container = go.GetComponent<Container>();
                if (container != null) container.m_name = "Robotic Inbox";

                // Glow runes + recolored model before we cache the prefab.
                // A failure keeps the plain wood-chest look so the inbox always ships.
                try { Cybercrate.Apply(go); }
                catch (Exception e) { Debug.LogError("RoboticInbox: Cybercrate visual failed, keeping the wood chest look: " + e); }

                // Assigned only after setup, so an exception before this line leaves the field
                // null and the next call starts over.
                RoboticInboxPrefab = go;
            }
            // Runs on every call, so the current effective Width and Height are applied again each
            // time the prefab is registered.
            ApplyInboxSize();

            // The same stable hash of the name is used as the key in the scene's named-prefab
            // dictionary.
            var hash = PrefabName.GetStableHashCode();
            var namedPrefabs = AccessTools.FieldRefAccess<ZNetScene, Dictionary<int, GameObject>>("m_namedPrefabs")(zns);
            // Guards against a duplicate-key exception on repeated calls and keeps m_prefabs and
            // m_namedPrefabs in step.
            if (!namedPrefabs.ContainsKey(hash))
            {
                zns.m_prefabs.Add(RoboticInboxPrefab);
                namedPrefabs.Add(hash, RoboticInboxPrefab);
            }

            var hammer = zns.GetPrefab("Hammer");
            // The hammer's build piece table; any missing link in the chain leaves it null.
            var table = hammer != null ? hammer.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces : null;
            if (table == null) { Debug.LogWarning("RoboticInbox: hammer piece table not found."); return; }

            // Clean up any null slots left in the table.
            table.m_pieces.RemoveAll(go => go == null);

            // Add if we're not in there yet. Match by reference, not m_name: two items can
            // both be named "Robotic Inbox" while being physically different.
            if (!table.m_pieces.Contains(RoboticInboxPrefab))
                table.m_pieces.Add(RoboticInboxPrefab);

            // Also logged when registration was already done, since each step above is skipped
            // rather than repeated.
            Debug.Log("RoboticInbox: prefab registered and added to hammer.");
        }

        /// <summary>Resizes the inbox to the in-game config. Safe to call any
        /// time; slot items already in the container are unaffected.</summary>
        internal static void ApplyInboxSize()
        {
            // A no-op until RegisterPrefab has built the prefab.
            var container = RoboticInboxPrefab != null ? RoboticInboxPrefab.GetComponent<Container>() : null;
            if (container == null) return;
            container.m_width = Width;
            container.m_height = Height;
        }

        public static RoboticInboxPlugin Instance { get; private set; }

        /// <summary>
        /// Blank colour or effect keeps the current value, while speed and intensity are clamped to
        /// the config ranges; speed 5 becomes 3 and intensity -1 becomes 0. The result is saved
        /// only when the plugin instance exists.
        /// </summary>
        public static void SetTheme(string color, string effect, float speed, float intensity)
        {
            if (!string.IsNullOrWhiteSpace(color) && GlowColor != null) GlowColor.Value = color.Trim();
            if (!string.IsNullOrWhiteSpace(effect) && GlowEffect != null) GlowEffect.Value = effect.Trim();
            if (GlowSpeed != null) GlowSpeed.Value = Mathf.Clamp(speed, 0.2f, 3f);
            if (GlowIntensity != null) GlowIntensity.Value = Mathf.Clamp(intensity, 0f, 10f);
            Cybercrate.UpdateGlow();
            Instance?.Config.Save();
        }

        void CheckColorHotkey()
        {
            // Ignore the hotkey when unbound, without a local player, or while typing or in menus.
            if (CycleColorKey == null || CycleColorKey.Value.MainKey == KeyCode.None) return;
            if (Player.m_localPlayer == null) return;
            if (Chat.instance != null && Chat.instance.HasFocus()) return;
            if (Console.IsVisible() || Menu.IsVisible() || TextInput.IsVisible() || Minimap.IsOpen()) return;
            // Fires once per key press, not while the key is held.
            if (!CycleColorKey.Value.IsDown()) return;

            // The next preset comes back through out parameters and is written to config, so it
            // survives a restart.
            Cybercrate.CycleHotkeyPreset(out var color, out var effect);
            GlowColor.Value = color;
            GlowEffect.Value = effect;
            Cybercrate.UpdateGlow();
            Config.Save();

            if (MessageHud.instance != null)
            {
                // The label is tinted with the current glow colour as an RGB hex string.
                var hex = ColorUtility.ToHtmlStringRGB(Cybercrate.CurrentGlowColor());
                MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft,
                    $"Cybercrate rune: <color=#{hex}>{Cybercrate.CurrentGlowColorLabel()}</color>");
            }
        }

        /// <summary>
        /// Prefix match, so placed copies named "RoboticInbox(Clone)" count as inboxes; any
        /// container whose name starts this way also matches.
        /// </summary>
        internal static bool IsInbox(Container c)
            => c != null && c.name.StartsWith(PrefabName, StringComparison.Ordinal);

        /// <summary>
        /// Counts the chests the local player can access within sorting range of the inbox.
        /// </summary>
        internal static int CountReachableChests(Container inbox)
        {
            var player = Player.m_localPlayer;
            if (inbox == null || player == null) return 0;
            // Squared sorting radius; 20 m gives 400.
            var rangeSqr = Radius * Radius;
            var playerID = player.GetPlayerID();
            var pos = inbox.transform.position;
            var count = 0;
            for (var i = 0; i < Containers.Count; i++)
            {
                var c = Containers[i];
                // Skips destroyed entries, the inbox itself and every other inbox.
                if (c == null || c == inbox || IsInbox(c)) continue;
                if ((c.transform.position - pos).sqrMagnitude > rangeSqr) continue;
                if (c.GetInventory() == null) continue;
                // Access is checked for the local player's ID.
                if (!ContainerCheckAccess(c, playerID)) continue;
                if (c.GetComponentInParent<TombStone>() != null) continue; // never dump into corpse body storage
                count++;
            }
            return count;
        }

        // Write gate: owned here, not in use, and the inventory matches the latest data revision.
        static bool CanWrite(Container c)
        {
            // The write gate applies to inboxes and destination chests alike.
            if (!c.IsOwner() || c.IsInUse() || c.GetInventory() == null) return false;
            var nview = ContainerNView(c);
            // A revision mismatch means the local inventory is older than the networked data, so
            // the container is skipped until it reloads.
            return nview != null && nview.IsValid() && ContainerLastRevision(c) == nview.GetZDO().DataRevision;
        }

        void ProcessGroundPickup()
        {
            // Sweeps run only while a local player exists.
            if (Player.m_localPlayer == null) return;
            // Destroyed containers compare equal to null, so pruning here keeps Sweep from seeing
            // them.
            Containers.RemoveAll(c => c == null);
            GroundPickup.Sweep(IsInbox, CanWrite);
        }

        /// <summary>
        /// For each writable, non-empty inbox, builds a nearest-first list of accessible chests in
        /// range, then offers each inbox item to those that already hold the same item name.
        /// </summary>
        void ProcessInboxes()
        {
            var player = Player.m_localPlayer;
            if (player == null) return;

            // Prunes destroyed containers so later loops see only live ones.
            Containers.RemoveAll(c => c == null);

            var rangeSqr = Radius * Radius;
            var playerID = player.GetPlayerID();

            foreach (var inboxContainer in Containers)
            {
                if (!IsInbox(inboxContainer)) continue;
                if (!CanWrite(inboxContainer)) continue;
                var inbox = inboxContainer.GetInventory();
                // An empty inbox costs no destination scan.
                if (inbox.NrOfItems() == 0) continue;

                var inboxPos = inboxContainer.transform.position;

                // Destinations are rebuilt for each inbox, since each one has its own position and
                // range.
                var destinations = new List<Container>();
                foreach (var candidate in Containers)
                {
                    if (candidate == inboxContainer) continue;
                    if (IsInbox(candidate)) continue;
                    if ((candidate.transform.position - inboxPos).sqrMagnitude > rangeSqr) continue;
                    if (!CanWrite(candidate)) continue;
                    if (!ContainerCheckAccess(candidate, playerID)) continue;
                    // Tombstone storage is excluded even when it is in range and accessible.
                    if (candidate.GetComponentInParent<TombStone>() != null) continue; // never dump into corpse body storage
                    destinations.Add(candidate);
                }
                if (destinations.Count == 0) continue;

                // Nearest first by squared distance: chests at 3 m and 10 m give 9 and 100, so the
                // 3 m chest is filled first.
                destinations.Sort((a, b) =>
                    (a.transform.position - inboxPos).sqrMagnitude
                        .CompareTo((b.transform.position - inboxPos).sqrMagnitude));

                // Iterates a copy because RemoveItem changes the inbox's item list during the
                // loop.
                foreach (var item in new List<ItemDrop.ItemData>(inbox.GetAllItems()))
                {
                    if (item == null || item.m_shared == null) continue;

                    foreach (var destContainer in destinations)
                    {
                        var dest = destContainer.GetInventory();
                        // Only chests already holding an item of this name receive it; that name
                        // is the whole matching rule.
                        if (!dest.ContainsItemByName(item.m_shared.m_name)) continue;

                        var moveAmt = item.m_stack;
                        // If the full stack won't fit, only the free stack space is moved.
                        // Example: stack 30 with 20 free gives min(20, 30) = 20.
                        if (!dest.CanAddItem(item, moveAmt))
                        {
                            moveAmt = dest.FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel);
                            if (moveAmt <= 0) continue;
                            moveAmt = Math.Min(moveAmt, item.m_stack);
                        }

                        // Count by item name instead of trusting the return value.
                        var name = item.m_shared.m_name;
                        var beforeCount = dest.CountItems(name);
                        // A clone with the chosen amount is added, so the inbox item stays
                        // untouched until the real count is known.
                        var movingItem = item.Clone();
                        movingItem.m_stack = moveAmt;
                        dest.AddItem(movingItem);
                        // The amount actually added is the change in the destination's count of
                        // this name.
                        moveAmt = dest.CountItems(name) - beforeCount;

                        if (moveAmt > 0)
                        {
                            // Only what arrived is taken out of the inbox; any remainder goes on
                            // to the next chest in the list.
                            inbox.RemoveItem(item, moveAmt);

                            if (DebugLog.Value)
                                Logger.LogInfo($"RoboticInbox: moved {moveAmt}x {item.m_shared.m_name} -> {destContainer.name}");

                            // Stop once the stack is used up or the item is no longer in the
                            // inbox.
                            if (item.m_stack <= 0) break;
                            if (!inbox.ContainsItem(item)) break;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Postfix on Container.Awake that feeds the shared Containers list read by every pass above.
    /// </summary>
    [HarmonyPatch(typeof(Container), "Awake")]
    public static class Container_Awake_Patch
    {
        static void Postfix(Container __instance)
        {
            // Containers without an inventory are never tracked; destroyed ones are pruned later
            // by the process methods.
            if (__instance.GetInventory() != null)
                RoboticInboxPlugin.Containers.Add(__instance);
        }
    }
}
