using System.Collections.Generic;
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace RenlaBex.RoboticInbox
{
    internal static class Cybercrate
    {
        private const string ResourceName = "RoboticInbox.cybercrate";
        private const string VisualName = "Cybercrate";

        private static readonly string[,] TextureSlots = new[,]
        {
            { "_MainTex", "cybercrate_v3_basecolor" },
            { "_BumpMap", "cybercrate_v3_normal_gl" },
            { "_EmissionMap", "cybercrate_v3_emission" },
            { "_MetallicTex", "cybercrate_v3_metallic" },
        };

        private static AssetBundle _bundle;
        private static bool _loadFailed;
        private static Material _material;   // shared instance driven by the glow slider

        private static AssetBundle LoadBundle()
        {
            // The bundle is loaded at most once. After a failure, the failure flag stops every
            // later call from retrying and logging the error again.
            if (_bundle != null || _loadFailed) return _bundle;
            try
            {
                using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
                {
                    if (stream == null) throw new Exception("embedded resource " + ResourceName + " missing");
                    var data = new byte[stream.Length];
                    int got = 0;
                    // A single Read may return fewer bytes than asked, so reading loops until the
                    // buffer is full. A zero-length read before that point means the stream is
                    // truncated.
                    while (got < data.Length)
                    {
                        int r = stream.Read(data, got, data.Length - got);
                        if (r <= 0) throw new System.IO.EndOfStreamException();
                        got += r;
                    }
                    _bundle = AssetBundle.LoadFromMemory(data);
                }
                if (_bundle == null) throw new Exception("AssetBundle.LoadFromMemory returned null");
                Debug.Log("RoboticInbox: Cybercrate bundle loaded: " + string.Join(", ", _bundle.GetAllAssetNames()));
            }
            catch (Exception e)
            {
                _loadFailed = true;
                Debug.LogError("RoboticInbox: Cybercrate bundle failed to load, keeping the wood chest look: " + e);
            }
            return _bundle;
        }

        // Swaps the cloned chest's visual to Cybercrate: replaces the old visuals with the bundle
        // model on the chest's layer, gives it an LOD at the chest's last LOD transition height,
        // fits a collider to the model and moves the snow onto its top face. Keeps the wood chest
        // look if the bundle or its prefab fails to load.
        internal static void Apply(GameObject clone)
        {
            var bundle = LoadBundle();
            if (bundle == null) return;

            var prefab = bundle.LoadAsset<GameObject>(VisualName);
            if (prefab == null)
            {
                Debug.LogError("RoboticInbox: " + VisualName + " prefab missing from bundle, keeping the wood chest look.");
                return;
            }

            var wear = clone.GetComponent<WearNTear>();
            var cont = clone.GetComponent<Container>();
            var piece = clone.GetComponent<Piece>();

            var oldVisuals = new List<GameObject>();
            void AddOld(GameObject go)
            {
                if (go != null && go != clone && !oldVisuals.Contains(go)) oldVisuals.Add(go);
            }
            AddOld(clone.transform.Find("New")?.gameObject);
            if (wear != null) { AddOld(wear.m_new); AddOld(wear.m_worn); AddOld(wear.m_broken); }

            // state reference: the chest's intact visual if WearNTear assigned one, else the old visual
            var stateVisual = wear != null && wear.m_new != null ? wear.m_new : (oldVisuals.Count > 0 ? oldVisuals[0] : null);
            Material oldMat = null;
            float lodHeight = 0f;
            // The new visual takes the old one's layer, so raycasts and placement treat it the
            // same way.
            var oldLayer = stateVisual != null ? stateVisual.layer : clone.layer;

            var origVisuals = new Bounds();
            // The old bounds must be measured before the old visuals are destroyed. They are the
            // reference used to scale and move the snow.
            bool haveOrig = stateVisual != null && Encapsulate(clone.transform, stateVisual.transform, ref origVisuals);

            if (stateVisual != null)
            {
                var lod0 = stateVisual.GetComponent<LODGroup>();
                if (lod0 != null && lod0.lodCount > 0)
                {
                    var lods = lod0.GetLODs();
                    // The last LOD's transition height is the screen size below which the chest is
                    // culled. The single-LOD group keeps the new model culled at the same
                    // distance.
                    lodHeight = lods[lod0.lodCount - 1].screenRelativeTransitionHeight;
                }
            }

            foreach (var root in oldVisuals)
                foreach (var mr in root.GetComponentsInChildren<MeshRenderer>(true))
                {
                    var m = mr.sharedMaterial;
                    if (m == null) continue;
                    // A Custom/Piece material is preferred and ends the search for that root.
                    // Otherwise the first non-null material found is kept as the fallback.
                    if (m.shader != null && m.shader.name == "Custom/Piece") { oldMat = m; break; }
                    if (oldMat == null) oldMat = m;
                }

            // material first: a clone of the old visual's to keep its wind/snow/displacement
            // properties, else a fresh Custom/Piece one.
            var mat = MakeMaterial(oldMat, bundle);
            // The shared reference lets the glow slider retint every placed inbox live, because
            // all their renderers share this one material.
            _material = mat;

            var vis = UnityEngine.Object.Instantiate(prefab, clone.transform, false);
            vis.name = VisualName;
            foreach (var t in vis.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = oldLayer;

            var meshRenderers = vis.GetComponentsInChildren<MeshRenderer>(true);
            foreach (var mr in meshRenderers)
            {
                mr.sharedMaterial = mat;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                mr.receiveShadows = true;
            }

            if (lodHeight > 0f)
            {
                var lod = vis.AddComponent<LODGroup>();
                lod.SetLODs(new[] { new LOD(lodHeight, meshRenderers) });
                lod.RecalculateBounds();
            }

            var cybercrateBounds = new Bounds();
            Encapsulate(vis.transform, vis.transform, ref cybercrateBounds);
            var collider = vis.AddComponent<BoxCollider>();
            collider.center = cybercrateBounds.center;
            collider.size = cybercrateBounds.size;

            // Snow sits on the chest's top face: scale it so its footprint spans the new top and
            // move it from the old chest's top face onto the new one's, preserving the rotation
            // and any child offset.
            var snow = wear != null ? wear.m_snow : null;
            // The snow is refitted only if it survives the destruction of the old visuals. Snow
            // nested under an old visual is destroyed along with it.
            if (snow != null && haveOrig && !IsUnderAny(snow.transform, oldVisuals))
            {
                var newVisuals = new Bounds();
                Encapsulate(clone.transform, vis.transform, ref newVisuals);
                var tr = snow.transform;
                var scale = tr.localScale;
                // The footprint scale is the width ratio. For example, an old top 1.0 wide and a
                // new top 1.5 wide multiply scale.x by 1.5. Widths of 0.01 or less are skipped to
                // avoid dividing by near zero.
                if (origVisuals.size.x > 0.01f) scale.x *= newVisuals.size.x / origVisuals.size.x;
                if (origVisuals.size.z > 0.01f) scale.z *= newVisuals.size.z / origVisuals.size.z;
                tr.localScale = scale;
                tr.localPosition += new Vector3(newVisuals.center.x - origVisuals.center.x,
                                                newVisuals.max.y - origVisuals.max.y,
                                                newVisuals.center.z - origVisuals.center.z);
            }

            var oldNames = string.Join(",", oldVisuals.ConvertAll(g => g.name));
            // DestroyImmediate removes the old visuals at once, so the leftover scan below no
            // longer finds their renderers.
            foreach (var root in oldVisuals) UnityEngine.Object.DestroyImmediate(root);
            // catch-all: hide any renderer left on the chest outside the new visual and the snow,
            // so the chest can never render twice
            foreach (var r in clone.GetComponentsInChildren<Renderer>(true))
            {
                if (r.transform.IsChildOf(vis.transform)) continue;
                if (snow != null && r == snow) continue;
                Debug.LogWarning("RoboticInbox: hiding leftover chest renderer " + r.name);
                r.enabled = false;
            }

            // All three wear states point to the new model, so damage never brings back a
            // destroyed object.
            if (wear != null) wear.m_new = wear.m_worn = wear.m_broken = vis;
            // The open and closed visuals are cleared, so opening the inbox doesn't toggle objects
            // that may already have been destroyed.
            if (cont != null) { cont.m_open = null; cont.m_closed = null; }

            var icon = bundle.LoadAsset<Sprite>("cybercrate_icon");
            if (piece != null && icon != null) piece.m_icon = icon;
            else Debug.LogWarning("RoboticInbox: Cybercrate icon not found in bundle.");

            Debug.Log($"RoboticInbox: Cybercrate visual applied: renderers={meshRenderers.Length} layer={LayerMask.LayerToName(oldLayer)} lod={lodHeight:F3} " +
                      $"collider center={collider.center.ToString("F3")} size={collider.size.ToString("F3")} oldVisuals=[{oldNames}] snowFitted={snow != null && haveOrig} icon={icon != null}");
        }

        // Clone the chest's own material if there is one (prefab materials are shared assets,
        // instantiate them before editing) so the model keeps its wind/snow/displacement
        // properties; otherwise start from a Custom/Piece material. Only textures the bundle
        // actually has are touched, each through its own property, so one odd texture or
        // material can't lose the rest.
        private static Material MakeMaterial(Material source, AssetBundle bundle)
        {
            var shader = source != null ? source.shader : Shader.Find("Custom/Piece");
            // Prefab materials are shared assets, so the source is copied before it is edited,
            // which leaves the wood chest's own material unchanged.
            var mat = source != null ? new Material(source) : new Material(shader);
            mat.name = "RoboticInbox_Cybercrate";

            var set = new List<string>();
            var missing = new List<string>();
            for (int i = 0; i < TextureSlots.GetLength(0); i++)
            {
                var shaderProp = TextureSlots[i, 0];
                var assetName = TextureSlots[i, 1];
                var tex = bundle.LoadAsset<Texture2D>(assetName);
                // Each texture is set only when both the texture and the property exist, so one
                // gap never stops the other slots.
                if (tex != null && mat.HasProperty(shaderProp))
                {
                    mat.SetTexture(shaderProp, tex);
                    set.Add(shaderProp + "=" + assetName);
                }
                else
                {
                    missing.Add(shaderProp + (tex == null ? "(no texture)" : "(no property)"));
                }
            }
            // The tiling and offset are reset, because a cloned wood material may carry its own UV
            // tiling.
            if (mat.HasProperty("_MainTex")) { mat.mainTextureScale = Vector2.one; mat.mainTextureOffset = Vector2.zero; }

            SetFloat(mat, "_BumpScale", 1f, set, missing);
            SetFloat(mat, "_Metallic", 1f, set, missing);
            SetFloat(mat, "_Glossiness", 0.08f, set, missing);
            SetFloat(mat, "_MetallicAlphaGloss", 0.35f, set, missing);
            SetColor(mat, "_Color", Color.white, set, missing);
            SetColor(mat, "_MetalColor", Color.white, set, missing);
            // The emission is applied here through the same path the slider uses, so new and live
            // values always agree.
            UpdateGlow(mat);
            set.Add("_EmissionColor=white*" + RoboticInboxPlugin.GlowIntensity.Value);

            var shaderProps = new List<string>();
            if (shader != null)
            {
                for (int i = 0; i < shader.GetPropertyCount(); i++)
                    shaderProps.Add(shader.GetPropertyName(i) + ":" + shader.GetPropertyType(i));
            }
            Debug.Log("RoboticInbox: Cybercrate material from '" + (source != null ? source.name : "<none>") +
                      "' shader='" + (shader != null ? shader.name : "<null>") +
                      "' set=[" + string.Join(", ", set) + "] missing=[" + string.Join(", ", missing) +
                      "] shaderProps=[" + string.Join(", ", shaderProps) + "]");
            if (shader == null || shader.name != "Custom/Piece")
                Debug.LogWarning("RoboticInbox: Cybercrate expected shader Custom/Piece, got " + (shader != null ? shader.name : "null"));
            return mat;
        }

        // intensity multiplier for the emission, driven by the RoboticInbox.Visual.GlowIntensity
        // config slider; updates the shared material live
        internal static void UpdateGlow(Material mat = null)
        {
            mat = mat ?? _material;
            // The call does nothing before a material exists or when the shader has no emission
            // property.
            if (mat != null && mat.HasProperty("_EmissionColor"))
                mat.SetColor("_EmissionColor", Color.white * RoboticInboxPlugin.GlowIntensity.Value);
        }

        private static void SetFloat(Material m, string p, float v, List<string> set, List<string> missing)
        {
            if (m.HasProperty(p)) { m.SetFloat(p, v); set.Add(p + "=" + v); }
            else missing.Add(p);
        }

        private static void SetColor(Material m, string p, Color v, List<string> set, List<string> missing)
        {
            if (m.HasProperty(p)) { m.SetColor(p, v); set.Add(p + "=" + v); }
            else missing.Add(p);
        }

        private static bool IsUnderAny(Transform t, List<GameObject> roots)
        {
            return roots.Exists(r => t.IsChildOf(r.transform));
        }

        // bounds of a visual in the given space, all mesh bound corners projected exactly
        private static bool Encapsulate(Transform space, Transform of, ref Bounds bounds)
        {
            bool any = false;
            foreach (var mf in of.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null || !ActiveWithin(mf.transform, of)) continue;
                var b = mf.sharedMesh.bounds;
                // The three bits of i choose the min or max on each axis, so all 8 corners of the
                // mesh box are projected. This fits exactly under rotation, unlike transforming
                // the axis-aligned bounds.
                for (int i = 0; i < 8; i++)
                {
                    var corner = new Vector3((i & 1) == 0 ? b.min.x : b.max.x,
                                             (i & 2) == 0 ? b.min.y : b.max.y,
                                             (i & 4) == 0 ? b.min.z : b.max.z);
                    var p = space.InverseTransformPoint(mf.transform.TransformPoint(corner));
                    // The first corner seeds the bounds, so the result never includes the default
                    // origin. The return value is false when no active mesh was found.
                    if (!any) { bounds = new Bounds(p, Vector3.zero); any = true; }
                    else bounds.Encapsulate(p);
                }
            }
            return any;
        }

        private static bool ActiveWithin(Transform t, Transform root)
        {
            for (; t != null; t = t.parent)
            {
                // A mesh counts only if every object from it up to the root is active. Disabled
                // LOD or variant meshes don't enlarge the bounds.
                if (!t.gameObject.activeSelf) return false;
                if (t == root) return true;
            }
            return true; // not a descendant of root
        }
    }

    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class RoboticInboxPlugin : BaseUnityPlugin
    {
        internal static readonly List<Container> Containers = new List<Container>();

        private static readonly AccessTools.FieldRef<Container, ZNetView> ContainerNView = AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Container, uint> ContainerLastRevision = AccessTools.FieldRefAccess<Container, uint>("m_lastRevision");
        private static readonly Func<Container, long, bool> ContainerCheckAccess = AccessTools.MethodDelegate<Func<Container, long, bool>>(AccessTools.Method(typeof(Container), "CheckAccess"));

        public const string PluginGuid = "com.renlabex.roboticinbox";
        public const string PluginName = "RoboticInbox";
        public const string PluginVersion = "1.2.0";

        public static ConfigEntry<float> ScanRadius;
        public static ConfigEntry<int> InboxWidth;
        public static ConfigEntry<int> InboxHeight;
        public static ConfigEntry<bool> DebugLog;
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<float> GlowIntensity;
        public static ConfigEntry<bool> RequireMod;

        // values served by the host after sync (null = not connected, local config in use)
        internal static float? SyncedRadius;
        internal static int? SyncedWidth;
        internal static int? SyncedHeight;

        // effective values honoring a server sync for clients
        internal static float Radius { get { return SyncedRadius ?? ScanRadius.Value; } }
        internal static int Width { get { return SyncedWidth ?? InboxWidth.Value; } }
        internal static int Height { get { return SyncedHeight ?? InboxHeight.Value; } }

        private float _timer;
        // When failure happens and we're not logging continually, only log once.
        private bool _errorLogged;

        private void Awake()
        {
            ScanRadius = Config.Bind("General", "ScanRadius", 20f,
                new ConfigDescription("How far (meters) the inbox looks for matching chests. One floor tile = 2 m. Server value is enforced on clients.", new AcceptableValueRange<float>(1f, 64f)));
            InboxWidth = Config.Bind("Inbox", "Columns", 8,
                new ConfigDescription("Inbox slot columns (wood chest = 5, max 8). Applies on world load; server value is enforced on clients.", new AcceptableValueRange<int>(1, 8)));
            InboxHeight = Config.Bind("Inbox", "Rows", 4,
                new ConfigDescription("Inbox slot rows (wood chest = 2). Applies on world load; server value is enforced on clients.", new AcceptableValueRange<int>(1, 8)));
            DebugLog = Config.Bind("General", "Debug", false, "Enable debug logging.");
            Enabled = Config.Bind("General", "Enabled", true, "Enable auto-dispersion.");
            GlowIntensity = Config.Bind("Visual", "GlowIntensity", 3f,
                new ConfigDescription("Brightness of the Cybercrate's cyan runes (0 = off). Client-only, applies live.", new AcceptableValueRange<float>(0f, 10f)));
            GlowIntensity.SettingChanged += delegate { Cybercrate.UpdateGlow(); };
            RequireMod = Config.Bind("Server", "RequireMod", true,
                "Server/host only: disconnect players who don't have RoboticInbox or have a different version. If false, they may join and only a warning is logged.");
            new Harmony(PluginGuid).PatchAll();
            Logger.LogInfo($"{PluginName} v{PluginVersion} loaded.");
        }

        private void Update()
        {
            // Config sync runs every frame, even when dispersion is disabled, and its errors never
            // stop the dispersion pass.
            try { ConfigSync.Tick(); } catch (Exception e) { Logger.LogWarning(e); }
            if (!Enabled.Value) return;
            _timer += Time.deltaTime;
            // Dispersion runs at most once per second. The timer resets to zero instead of
            // subtracting one, so a long frame never causes catch-up runs.
            if (_timer < 1f) return;
            _timer = 0;
            try
            {
                ProcessInboxes();
            }
            catch (Exception e)
            {
                // Without debug logging, a failure that repeats every second is logged only the
                // first time.
                if (DebugLog.Value || !_errorLogged)
                    Logger.LogError(e);
                _errorLogged = true;
            }
        }

        public const string PrefabName = "RoboticInbox";
        public static GameObject RoboticInboxPrefab;
        private static GameObject _prefabHolder;

        internal static void RegisterPrefab(ZNetScene zns)
        {
            // Prefab - clone wood chest but with inbox name
            if (RoboticInboxPrefab == null)
            {
                GameObject src = zns.GetPrefab("piece_chest_wood");
                if (src == null) { Debug.LogWarning("RoboticInbox: could not find piece_chest_wood prefab."); return; }

                // Instantiate under a dedicated holder that is deactivated so the template never
                // spawns in the world.
                if (_prefabHolder == null)
                {
                    _prefabHolder = new GameObject("RoboticInbox_PrefabHolder");
                    _prefabHolder.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(_prefabHolder);
                }
                var clone = UnityEngine.Object.Instantiate(src, _prefabHolder.transform, false);
                clone.name = PrefabName;

                var piece = clone.GetComponent<Piece>();
                piece.m_name = "Robotic Inbox";
                piece.m_description = "Storage box that automatically disperses items to nearby containers containing matching items.";
                piece.m_enabled = true;
                piece.m_category = Piece.PieceCategory.Misc;
                // No crafting station required.
                piece.m_craftingStation = null;

                // Cost: 10 Wood, 10 Stone.
                var reqs = new List<Piece.Requirement>();
                foreach (var mat in new[] { "Wood", "Stone" })
                {
                    var item = zns.GetPrefab(mat)?.GetComponent<ItemDrop>();
                    if (item != null) reqs.Add(new Piece.Requirement { m_resItem = item, m_amount = 10, m_recover = true });
                    else Debug.LogWarning($"RoboticInbox: material not found: {mat}");
                }
                piece.m_resources = reqs.ToArray();

                piece.m_dlc = "";

                var container = clone.GetComponent<Container>();
                if (container != null) container.m_name = "Robotic Inbox";

                // Cybercrate visual; the wood chest look stays if it fails.
                try { Cybercrate.Apply(clone); }
                catch (Exception e) { Debug.LogError("RoboticInbox: Cybercrate visual failed, keeping the wood chest look: " + e); }

                RoboticInboxPrefab = clone;
            }
            // The size is reapplied on every registration, including the first, so a synced width
            // and height replace the template's size before new inboxes are built.
            ApplyInboxSize();

            // Register in ZNetScene if not already present
            int key = PrefabName.GetStableHashCode();
            var namedPrefabs = AccessTools.FieldRefAccess<ZNetScene, Dictionary<int, GameObject>>("m_namedPrefabs")(zns);
            if (!namedPrefabs.ContainsKey(key))
            {
                zns.m_prefabs.Add(RoboticInboxPrefab);
                namedPrefabs.Add(key, RoboticInboxPrefab);
            }

            // Add to hammer build menu
            GameObject hammer = zns.GetPrefab("Hammer");
            PieceTable table = (hammer != null) ? hammer.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces : null;
            if (table == null) { Debug.LogWarning("RoboticInbox: hammer piece table not found."); return; }
            // Null entries are dropped from the build table before the inbox is added, and the
            // contains check keeps it from appearing twice after repeated registration.
            table.m_pieces.RemoveAll(go => go == null);
            if (!table.m_pieces.Contains(RoboticInboxPrefab))
                table.m_pieces.Add(RoboticInboxPrefab);

            Debug.Log("RoboticInbox: prefab registered and added to hammer.");
        }

        internal static void ApplyInboxSize()
        {
            var c = RoboticInboxPrefab != null ? RoboticInboxPrefab.GetComponent<Container>() : null;
            if (c == null) return;
            c.m_width = Width;
            c.m_height = Height;
        }

        private static bool IsInbox(Container c)
        {
            // The match is by name prefix, because placed instances carry the prefab name with
            // Unity's clone suffix.
            return c.name.StartsWith("RoboticInbox", StringComparison.Ordinal);
        }
        private static bool CanWrite(Container c)
        {
            // Only the owner may write, and never while someone has the container open. Otherwise
            // two peers, or a player and this loop, could edit the same inventory.
            if (!c.IsOwner() || c.IsInUse()) return false;
            if (c.GetInventory() == null) return false;
            var nv = ContainerNView(c);
            // The container is written only when its cached revision equals the ZDO's data
            // revision. A mismatch means the local inventory is behind the network copy, and
            // writing to it could overwrite newer contents.
            return nv != null && nv.IsValid() && ContainerLastRevision(c) == nv.GetZDO().DataRevision;
        }

        private void ProcessInboxes()
        {
            var localPlayer = Player.m_localPlayer;
            if (localPlayer == null) return;
            // Destroyed containers are still in the list as Unity nulls, so they are pruned before
            // each pass.
            Containers.RemoveAll(c => c == null);
            // The radius is squared once here, so each distance check compares squared magnitudes.
            // For example, the default 20 m becomes 400.
            float rangeSq = Radius * Radius;
            long playerId = localPlayer.GetPlayerID();
            foreach (var inbox in Containers)
            {
                if (!IsInbox(inbox)) continue;
                if (!CanWrite(inbox)) continue;
                var inboxInv = inbox.GetInventory();
                if (inboxInv.NrOfItems() == 0) continue;
                var inboxPos = inbox.transform.position;

                var targets = new List<Container>();
                foreach (var c in Containers)
                {
                    if (c == inbox) continue;
                    // Inboxes never receive from each other. Otherwise two inboxes in range could
                    // pass the same items back and forth every second.
                    if (IsInbox(c)) continue;
                    if ((c.transform.position - inboxPos).sqrMagnitude > rangeSq) continue;
                    if (!CanWrite(c)) continue;
                    if (!ContainerCheckAccess(c, playerId)) continue;
                    // Tombstones are skipped, so a dead player's items are never mixed with inbox
                    // items.
                    if (c.GetComponentInParent<TombStone>() != null) continue;
                    targets.Add(c);
                }
                if (targets.Count == 0) continue;
                // The targets are sorted by squared distance, so items fill the nearest matching
                // chest first and spill outward. The squared distance gives the same order as the
                // real distance without taking a square root.
                targets.Sort((a, b) => (a.transform.position - inboxPos).sqrMagnitude.CompareTo((b.transform.position - inboxPos).sqrMagnitude));

                // GetAllItems returns the inventory's live list; removing while iterating it skips items.
                var inboxItems = new List<ItemDrop.ItemData>(inboxInv.GetAllItems());
                foreach (var item in inboxItems)
                {
                    if (item == null || item.m_shared == null) continue;
                    foreach (var target in targets)
                    {
                        var targetInv = target.GetInventory();
                        // A target is only used when it already holds an item with this name, so
                        // the inbox never seeds a new item type into an unrelated chest.
                        if (!targetInv.ContainsItemByName(item.m_shared.m_name)) continue;

                        // Work out how much fits before adding instead of relying on AddItem's return value.
                        int want = item.m_stack;
                        if (!targetInv.CanAddItem(item, want))
                        {
                            // The whole stack doesn't fit, so only the free space left in existing
                            // stacks of this item is offered. For example, a stack of 30 with 12
                            // free stack space sends 12 now, and the remaining 18 go on to the
                            // next target.
                            want = targetInv.FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel);
                            if (want <= 0) continue; // no room here; try others
                            want = Math.Min(want, item.m_stack);
                        }

                        // measure what actually landed by counting afterwards
                        var itemName = item.m_shared.m_name;
                        int before = targetInv.CountItems(itemName);
                        var moved = item.Clone();
                        moved.m_stack = want;
                        targetInv.AddItem(moved);
                        // Counting the stored amount before and after the add measures only what
                        // actually landed in the target. A partial add therefore removes just that
                        // many from the inbox, and a failed add removes nothing.
                        int added = targetInv.CountItems(itemName) - before;

                        if (added > 0)
                        {
                            inboxInv.RemoveItem(item, added);
                            if (DebugLog.Value) Logger.LogInfo($"RoboticInbox: moved {added}x {item.m_shared.m_name} -> {target.name}");
                            // Once the stack is used up or the item has left the inbox, no later
                            // target may receive a clone of it. Without this check the same item
                            // could be sent to two chests.
                            if (item.m_stack <= 0) break;
                            if (!inboxInv.ContainsItem(item)) break; // full removal already removed it
                        }
                    }
                }
            }
        }
    }

    [HarmonyPatch(typeof(Container), "Awake")]
    public static class Container_Awake_Patch
    {
        private static void Postfix(Container __instance)
        {
            // Only containers with an inventory are tracked, so the processing loop can rely on
            // GetInventory while iterating.
            if (__instance.GetInventory() == null) return;
            RoboticInboxPlugin.Containers.Add(__instance);
        }
    }
}
