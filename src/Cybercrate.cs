/*
 * Swaps a chest object's visible model for a crate prefab from an asset bundle embedded in the
 * assembly, and drives the crate's emission glow from the plugin's config entries. Apply loads the
 * bundle once through LoadBundle, builds a material with MakeMaterial from the chest's old
 * material, and adds the crate. It then fits the crate's collider and the snow drift before it
 * destroys the old visuals. The last material built is kept in a static field, and UpdateGlow and
 * TickAnimatedGlow rewrite its emission colour and map later. MakeMaterial records the painted
 * emission texture, and the grayscale mask used for tinted and animated modes is built from that
 * texture. ActiveEffectMode resolves the glow mode from GlowColor and GlowEffect, and the colour,
 * label and hotkey helpers all use it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace RenlaBex.RoboticInbox
{
    /// <summary>
    /// Swaps the Robotic Inbox chest's visible model for the embedded Cybercrate while
    /// keeping the game's own chest logic - only the mesh, renderer, collider, icon and
    /// glow change.
    /// </summary>
    internal static class Cybercrate
    {
        /// <summary>
        /// Manifest resource name of the embedded bundle; if no resource has this name, LoadBundle
        /// throws inside its try, logs the error and latches the failure flag.
        /// </summary>
        private const string ResourceName = "RoboticInbox.cybercrate";
        private const string VisualName = "Cybercrate";

        /// <summary>
        /// Cached bundle; once set, every later Apply reuses it without reading the resource again.
        /// </summary>
        private static AssetBundle _bundle;
        /// <summary>
        /// Latched after any load error so later calls return null at once and each chest keeps its
        /// vanilla look without retrying.
        /// </summary>
        private static bool _loadFailed;
        /// <summary>
        /// Material from the most recent Apply; UpdateGlow and TickAnimatedGlow fall back to it, so
        /// only the latest crate material is animated through it.
        /// </summary>
        private static Material _material;

        /// <summary>
        /// Returns the cached bundle, or null once a load has failed; errors are logged here and
        /// never thrown to the caller.
        /// </summary>
        private static AssetBundle LoadBundle()
        {
            if (_bundle != null || _loadFailed)
            {
                return _bundle;
            }
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
                {
                    if (stream == null)
                    {
                        throw new Exception("embedded resource " + ResourceName + " missing");
                    }
                    // The buffer is sized from stream.Length, and the loop is needed because Read
                    // may return fewer bytes than asked. A return of zero before the buffer is
                    // full means the data is truncated, so an EndOfStreamException goes to the
                    // catch below.
                    byte[] data = new byte[stream.Length];
                    int read = 0;
                    while (read < data.Length)
                    {
                        int r = stream.Read(data, read, data.Length - read);
                        if (r <= 0)
                        {
                            throw new EndOfStreamException();
                        }
                        read += r;
                    }
                    _bundle = AssetBundle.LoadFromMemory(data);
                }
                if (_bundle == null)
                {
                    throw new Exception("AssetBundle.LoadFromMemory returned null");
                }
                Debug.Log("RoboticInbox: Cybercrate bundle loaded: " + string.Join(", ", _bundle.GetAllAssetNames()));
            }
            catch (Exception e)
            {
                // The latch is set before logging, so a failure costs one attempt and one error
                // line.
                _loadFailed = true;
                Debug.LogError("RoboticInbox: Cybercrate bundle failed to load, keeping the wood chest look: " + e);
            }
            return _bundle;
        }

        // The four texture slots and the bundle textures that fill them.
        private static readonly string[,] TextureSlots =
        {
            { "_MainTex", "cybercrate_v3_basecolor" },
            { "_BumpMap", "cybercrate_v3_normal_gl" },
            { "_EmissionMap", "cybercrate_v3_emission" },
            { "_MetallicTex", "cybercrate_v3_metallic" },
        };

        /// <summary>
        /// Order matters here: the shader template, the old LOD height and the old model's bounds
        /// are all read from the vanilla visuals before those visuals are destroyed. The clone may
        /// lack WearNTear, Container or Piece, and each is null-checked before use.
        /// </summary>
        internal static void Apply(GameObject clone)
        {
            AssetBundle bundle = LoadBundle();
            if (bundle == null)
            {
                return; // keep the vanilla wood chest look as the fallback
            }

            GameObject cratePrefab = bundle.LoadAsset<GameObject>(VisualName);
            if (cratePrefab == null)
            {
                Debug.LogError("RoboticInbox: Cybercrate prefab missing from bundle, keeping the wood chest look.");
                return;
            }

            WearNTear wnt = clone.GetComponent<WearNTear>();
            Container container = clone.GetComponent<Container>();
            Piece piece = clone.GetComponent<Piece>();

            // The visuals being replaced: the "New" child and WearNTear's
            // m_new/m_worn/m_broken models.
            List<GameObject> oldVisuals = new List<GameObject>();
            // Skips null, the clone root itself and duplicates. WearNTear's m_new can be the same
            // object as the "New" child, and destroying the root would remove the whole chest.
            void AddOld(GameObject go)
            {
                if (go != null && go != clone && !oldVisuals.Contains(go))
                {
                    oldVisuals.Add(go);
                }
            }
            AddOld(clone.transform.Find("New")?.gameObject);
            if (wnt != null)
            {
                AddOld(wnt.m_new);
                AddOld(wnt.m_worn);
                AddOld(wnt.m_broken);
            }
            // m_new is preferred as the reference model; otherwise the first collected visual is
            // used, and with none, later steps fall back to the clone's layer and skip snow
            // fitting.
            GameObject oldModel = wnt != null && wnt.m_new != null ? wnt.m_new : (oldVisuals.Count > 0 ? oldVisuals[0] : null);

            // Source a vanilla chest material as the shader/property template.
            Material vanillaMat = null;
            float vanillaLodHeight = 0f;
            // The crate takes the old model's layer so it renders and collides on the same layer
            // as before.
            int meshLayer = oldModel != null ? oldModel.layer : clone.layer;

            // The old model's size/offset inside the chest's space, for fitting the snow below.
            Bounds oldBounds = default(Bounds);
            // fitKnown stays false when there is no old model or it has no active mesh; the snow
            // is then left as it is.
            bool fitKnown = oldModel != null && Encapsulate(clone.transform, oldModel.transform, ref oldBounds);

            if (oldModel != null)
            {
                LODGroup lod = oldModel.GetComponent<LODGroup>();
                if (lod != null && lod.lodCount > 0)
                {
                    // The last LOD's transition height is the screen height below which the
                    // vanilla chest is culled; the crate reuses it further down.
                    vanillaLodHeight = lod.GetLODs()[lod.lodCount - 1].screenRelativeTransitionHeight;
                }
            }
            // A renderer using the Custom/Piece shader wins. Otherwise the first non-null material
            // is kept. The break leaves only the current root's loop, so a later root with a
            // Custom/Piece material replaces the choice.
            foreach (GameObject root in oldVisuals)
            {
                foreach (MeshRenderer r in root.GetComponentsInChildren<MeshRenderer>(true))
                {
                    Material mat = r.sharedMaterial;
                    if (mat == null)
                    {
                        continue;
                    }
                    if (mat.shader != null && mat.shader.name == "Custom/Piece")
                    {
                        vanillaMat = mat;
                        break;
                    }
                    if (vanillaMat == null)
                    {
                        vanillaMat = mat;
                    }
                }
            }

            // The material is stored statically so glow updates after this call reach the crate.
            Material crateMat = MakeMaterial(vanillaMat, bundle);
            _material = crateMat;

            // Instantiate the crate as a child of the chest.
            GameObject crate = Object.Instantiate(cratePrefab, clone.transform, false);
            // The prefab was instantiated with worldPositionStays false, so its own local pose is
            // kept relative to the chest root.
            crate.name = VisualName;

            // Every transform under the crate, inactive ones included, gets the layer, not only
            // the root.
            foreach (Transform t in crate.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.layer = meshLayer;
            }
            // All crate renderers share one material, so a single SetColor in UpdateGlow changes
            // every part of the crate.
            MeshRenderer[] crateRenderers = crate.GetComponentsInChildren<MeshRenderer>(true);
            foreach (MeshRenderer r in crateRenderers)
            {
                r.sharedMaterial = crateMat;
                r.shadowCastingMode = ShadowCastingMode.On;
                r.receiveShadows = true;
            }

            // The crate follows the vanilla chest's last LOD transition height.
            if (vanillaLodHeight > 0f)
            {
                // A single LOD holds every crate renderer, so the whole crate culls at once below
                // the vanilla height; if no height was found, no LODGroup is added.
                LODGroup lod = crate.AddComponent<LODGroup>();
                lod.SetLODs(new[] { new LOD(vanillaLodHeight, crateRenderers) });
                lod.RecalculateBounds();
            }

            // Collider fitted to the crate mesh.
            Bounds crateBounds = default(Bounds);
            // The bounds are measured in the crate's own space, which is the space a BoxCollider
            // on the crate uses. With no active meshes the default zero-size bounds at the origin
            // are used.
            Encapsulate(crate.transform, crate.transform, ref crateBounds);
            BoxCollider bc = crate.AddComponent<BoxCollider>();
            bc.center = crateBounds.center;
            bc.size = crateBounds.size;

            // Fit the snow drift across the area the old model occupied, seated on the
            // crate's top.
            MeshRenderer snow = wnt != null ? wnt.m_snow : null;
            // A snow object under an old visual is skipped because it is destroyed with that
            // visual below.
            if (snow != null && fitKnown && !IsUnderAny(snow.transform, oldVisuals))
            {
                Bounds crateFit = default(Bounds);
                // The crate is measured in the chest's space so it can be compared with oldBounds.
                // Example: old width 1.0 and crate width 0.8 scale the snow's x by 0.8. Old top
                // 0.9 and crate top 1.2 raise the snow by 0.3.
                Encapsulate(clone.transform, crate.transform, ref crateFit);
                Transform st = snow.transform;
                Vector3 ss = st.localScale;
                // Axes under 0.01 are left unscaled to avoid dividing by a near-zero width.
                if (oldBounds.size.x > 0.01f)
                {
                    ss.x *= crateFit.size.x / oldBounds.size.x;
                }
                if (oldBounds.size.z > 0.01f)
                {
                    ss.z *= crateFit.size.z / oldBounds.size.z;
                }
                st.localScale = ss;
                st.localPosition += new Vector3(
                    crateFit.center.x - oldBounds.center.x,
                    crateFit.max.y - oldBounds.max.y,
                    crateFit.center.z - oldBounds.center.z);
            }

            // The vanilla meshes must not survive.
            string removed = string.Join(",", oldVisuals.ConvertAll(g => g.name));
            // DestroyImmediate removes them now. A deferred Destroy would leave them in place
            // until the frame ends, so the leftover scan below would still find and report their
            // renderers.
            foreach (GameObject root in oldVisuals)
            {
                Object.DestroyImmediate(root);
            }

            // Hide any other leftover renderer so it cannot ghost through the crate.
            foreach (Renderer r in clone.GetComponentsInChildren<Renderer>(true))
            {
                // Anything outside the crate except the kept snow renderer is disabled, not
                // destroyed.
                if (!r.transform.IsChildOf(crate.transform) && !(snow != null && r == snow))
                {
                    Debug.LogWarning("RoboticInbox: hiding leftover chest renderer " + r.name);
                    r.enabled = false;
                }
            }

            if (wnt != null)
            {
                // All three WearNTear visual slots point at the crate, so whichever one WearNTear
                // shows is the crate.
                wnt.m_new = wnt.m_worn = wnt.m_broken = crate;
            }
            if (container != null)
            {
                // Container's open and closed visuals are cleared instead of being pointed at the
                // crate.
                container.m_open = null;
                container.m_closed = null;
            }

            Sprite icon = bundle.LoadAsset<Sprite>("cybercrate_icon");
            // The warning also fires when the icon exists but the clone has no Piece.
            if (piece != null && icon != null)
            {
                piece.m_icon = icon;
            }
            else
            {
                Debug.LogWarning("RoboticInbox: Cybercrate icon not found in bundle.");
            }

            // One summary line records renderer count, layer, LOD height, collider, removed
            // visuals, snow fitting and icon state.
            Debug.Log(string.Format(
                "RoboticInbox: Cybercrate visual applied: renderers={0} layer={1} lod={2:F3} ",
                crateRenderers.Length,
                LayerMask.LayerToName(meshLayer),
                vanillaLodHeight) +
                string.Format("collider center={0} size={1} oldVisuals=[{2}] snowFitted={3} icon={4}",
                    bc.center.ToString("F3"), bc.size.ToString("F3"), removed,
                    snow != null && fitKnown, icon != null));
        }

        // The crate material: the vanilla chest material as shader/property template, with
        // its textures swapped for the Cybercrate maps and a few surface values set.
        private static Material MakeMaterial(Material source, AssetBundle bundle)
        {
            // Copying the source keeps the vanilla chest material unchanged and carries over its
            // shader and property values. Without a source, a bare material is built from
            // Custom/Piece.
            Shader shader = source != null ? source.shader : Shader.Find("Custom/Piece");
            Material m = source != null ? new Material(source) : new Material(shader);
            m.name = "RoboticInbox_Cybercrate";

            List<string> set = new List<string>();
            List<string> missing = new List<string>();

            // Each slot is filled only when both the bundle texture and the shader property exist;
            // otherwise the reason is logged. The emission texture is remembered so UpdateGlow can
            // switch between it and its grayscale copy.
            for (int i = 0; i < TextureSlots.GetLength(0); i++)
            {
                string prop = TextureSlots[i, 0];
                string assetName = TextureSlots[i, 1];
                Texture2D tex = bundle.LoadAsset<Texture2D>(assetName);
                if (tex != null && m.HasProperty(prop))
                {
                    m.SetTexture(prop, tex);
                    set.Add(prop + "=" + assetName);
                    if (prop == "_EmissionMap")
                    {
                        _originalEmissionTex = tex;
                    }
                }
                else
                {
                    missing.Add(prop + (tex == null ? "(no texture)" : "(no property)"));
                }
            }

            // Tiling and offset are reset because the copied vanilla material may tile or shift
            // its main texture.
            if (m.HasProperty("_MainTex"))
            {
                m.mainTextureScale = Vector2.one;
                m.mainTextureOffset = Vector2.zero;
            }

            SetFloat(m, "_BumpScale", 1f, set, missing);
            SetFloat(m, "_Metallic", 1f, set, missing);
            SetFloat(m, "_Glossiness", 0.08f, set, missing);
            SetFloat(m, "_MetallicAlphaGloss", 0.35f, set, missing);
            SetColor(m, "_Color", Color.white, set, missing);
            SetColor(m, "_MetalColor", Color.white, set, missing);
            // Emission is set once here so the crate matches the config from the start. The next
            // line logs the config strings, not the computed colour.
            UpdateGlow(m);
            set.Add("_EmissionColor=" + RoboticInboxPlugin.GlowColor.Value + "*" + RoboticInboxPlugin.GlowIntensity.Value);

            // Diagnostic: the log shows which shader properties exist versus which were set.
            List<string> props = new List<string>();
            if (shader != null)
            {
                for (int i = 0; i < shader.GetPropertyCount(); i++)
                {
                    props.Add(shader.GetPropertyName(i) + ":" + shader.GetPropertyType(i));
                }
            }
            Debug.Log("RoboticInbox: Cybercrate material from '" + (source != null ? source.name : "<none>") +
                "' shader='" + (shader != null ? shader.name : "<null>") + "' set=[" + string.Join(", ", set) +
                "] missing=[" + string.Join(", ", missing) + "] shaderProps=[" + string.Join(", ", props) + "]");

            // A shader mismatch is only warned about; the material is still returned and used.
            if (shader == null || shader.name != "Custom/Piece")
            {
                Debug.LogWarning("RoboticInbox: Cybercrate expected shader Custom/Piece, got " + (shader != null ? shader.name : "null"));
            }
            return m;
        }

        // vvv Glow tweaks (colour and animation effects) vvv

        // Named colour presets for the glow.
        internal static readonly string[] ColorPresets =
        {
            "Cyan", "Gold", "Green", "Purple", "Red", "Blue", "Orange", "Pink", "White",
        };

        /// <summary>
        /// Default tint; ParseGlowColor also returns it with its flag set, which tells UpdateGlow
        /// to keep the painted emission colours.
        /// </summary>
        private static readonly Color DefaultCyan = new Color(0.23f, 0.91f, 1f, 1f);

        // Hotkey cycle: colour presets followed by the animated themes.
        private static readonly string[] HotkeyCycle =
        {
            "Cyan", "Gold", "Green", "Purple", "Red", "Blue", "Orange", "Pink", "White",
            "Rainbow", "Aurora",
        };

        /// <summary>
        /// Set by MakeMaterial; it must be set before a grayscale mask can be built.
        /// </summary>
        private static Texture2D _originalEmissionTex;
        private static Texture2D _grayscaleEmissionTex;
        /// <summary>
        /// Latched after the first build attempt so a failed conversion is not retried on every
        /// glow update.
        /// </summary>
        private static bool _grayscaleTried;

        // Aurora: a smooth gradient looping through three colours.
        private static Color EvaluateAurora(float t)
        {
            // u runs over [0,3), and each whole second eases one colour into the next. Example:
            // t=4.5 gives u=1.5, halfway from mint to orchid.
            const float period = 3f;
            float u = Mathf.Repeat(t, period);
            Color electric = new Color(0.18f, 0.94f, 1f, 1f);
            Color mint = new Color(0.2f, 1f, 0.52f, 1f);
            Color orchid = new Color(0.72f, 0.34f, 1f, 1f);
            if (u < 1f)
            {
                return Color.Lerp(electric, mint, Mathf.SmoothStep(0f, 1f, u));
            }
            if (u < 2f)
            {
                return Color.Lerp(mint, orchid, Mathf.SmoothStep(0f, 1f, u - 1f));
            }
            return Color.Lerp(orchid, electric, Mathf.SmoothStep(0f, 1f, u - 2f));
        }

        // Current emission tint: animated for Rainbow/Aurora, otherwise the configured colour.
        internal static Color CurrentGlowColor()
        {
            // Speed is clamped to 0.2..3 and is 1 when the config entry is null.
            float speed = RoboticInboxPlugin.GlowSpeed != null
                ? Mathf.Clamp(RoboticInboxPlugin.GlowSpeed.Value, 0.2f, 3f)
                : 1f;
            string eff = ActiveEffectMode();
            if (eff == "Rainbow")
            {
                // The hue completes a cycle every 1/(0.16*speed) seconds, 6.25 s at speed 1.
                // Aurora's loop takes 3/(0.35*speed), about 8.6 s. unscaledTime keeps both moving
                // while time scale is zero.
                return Color.HSVToRGB(Mathf.Repeat(Time.unscaledTime * 0.16f * speed, 1f), 0.9f, 1f);
            }
            if (eff == "Aurora")
            {
                return EvaluateAurora(Time.unscaledTime * 0.35f * speed);
            }
            bool defaults;
            // Solid and Pulse modes use the configured colour; the default flag is not needed
            // here.
            return ParseGlowColor(RoboticInboxPlugin.GlowColor?.Value, out defaults);
        }

        // Resolves a config colour (preset name or #RRGGBB) to a bright emission tint.
        // Sets isDefaultCyan when the original emission map should keep its colours.
        internal static Color ParseGlowColor(string raw, out bool isDefaultCyan)
        {
            // Empty, Cyan, CyberCyan and Default all give the default tint with the flag set.
            // Preset names match case-insensitively. Anything else is tried as HTML hex with or
            // without '#', so "ff8800" becomes "#ff8800". A string that fails to parse also falls
            // back to the default with the flag set.
            isDefaultCyan = false;
            string value = (raw ?? "").Trim();
            if (value.Length == 0 || value.Equals("Cyan", StringComparison.OrdinalIgnoreCase) ||
                value.Equals("CyberCyan", StringComparison.OrdinalIgnoreCase) || value.Equals("Default", StringComparison.OrdinalIgnoreCase))
            {
                isDefaultCyan = true;
                return DefaultCyan;
            }

            if (value.Equals("Gold", StringComparison.OrdinalIgnoreCase)) { return new Color(1.0f, 0.78f, 0.27f, 1f); }
            if (value.Equals("Green", StringComparison.OrdinalIgnoreCase)) { return new Color(0.23f, 1.0f, 0.48f, 1f); }
            if (value.Equals("Purple", StringComparison.OrdinalIgnoreCase)) { return new Color(0.76f, 0.36f, 1.0f, 1f); }
            if (value.Equals("Red", StringComparison.OrdinalIgnoreCase)) { return new Color(1.0f, 0.25f, 0.25f, 1f); }
            if (value.Equals("Blue", StringComparison.OrdinalIgnoreCase)) { return new Color(0.24f, 0.55f, 1.0f, 1f); }
            if (value.Equals("Orange", StringComparison.OrdinalIgnoreCase)) { return new Color(1.0f, 0.53f, 0.15f, 1f); }
            if (value.Equals("Pink", StringComparison.OrdinalIgnoreCase)) { return new Color(1.0f, 0.36f, 0.78f, 1f); }
            if (value.Equals("White", StringComparison.OrdinalIgnoreCase)) { return Color.white; }

            Color parsed;
            string hex = value.StartsWith("#", StringComparison.Ordinal) ? value : "#" + value;
            if (ColorUtility.TryParseHtmlString(hex, out parsed))
            {
                // Alpha is forced to 1 even if the hex string carried one.
                parsed.a = 1f;
                return parsed;
            }
            isDefaultCyan = true;
            return DefaultCyan;
        }

        // Grayscale version of the painted emission map, so the colour comes from
        // _EmissionColor. Built once on first use.
        private static Texture2D GetGrayscaleEmission()
        {
            // Returns the cache, or null after a failed attempt. While no original emission
            // texture is recorded it returns null without latching, so a later call can still
            // build the mask.
            if (_grayscaleEmissionTex != null || _grayscaleTried || _originalEmissionTex == null)
            {
                return _grayscaleEmissionTex;
            }
            _grayscaleTried = true;
            RenderTexture temp = null, previous = RenderTexture.active;
            try
            {
                int w = _originalEmissionTex.width;
                int h = _originalEmissionTex.height;
                // The texture is blitted to a linear render target and read back, so it is read
                // from the GPU copy. The linear target and linear Texture2D keep values from being
                // converted through sRGB.
                temp = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.Default, RenderTextureReadWrite.Linear);
                Graphics.Blit(_originalEmissionTex, temp);
                RenderTexture.active = temp;
                Texture2D grayscale = new Texture2D(w, h, TextureFormat.RGBA32, true, true);
                grayscale.name = "cybercrate_v3_emission_gray";
                grayscale.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                Color32[] pixels = grayscale.GetPixels32();
                for (int i = 0; i < pixels.Length; i++)
                {
                    Color32 p = pixels[i];
                    // Brightness is the largest channel. Example: (200,80,30) becomes
                    // (200,200,200), and alpha is kept.
                    byte lum = p.r >= p.g ? (p.r >= p.b ? p.r : p.b) : (p.g >= p.b ? p.g : p.b);
                    pixels[i] = new Color32(lum, lum, lum, p.a);
                }
                grayscale.SetPixels32(pixels);
                // Mipmaps are rebuilt, and the CPU copy is released since the pixels are not read
                // again.
                grayscale.Apply(true, true);
                _grayscaleEmissionTex = grayscale;
            }
            catch (Exception e)
            {
                Debug.LogWarning("RoboticInbox: could not build grayscale emission mask, tinting original map: " + e.Message);
            }
            finally
            {
                // The previously active render target is restored and the temporary one released
                // whether or not the build threw.
                RenderTexture.active = previous;
                if (temp != null)
                {
                    RenderTexture.ReleaseTemporary(temp);
                }
            }
            return _grayscaleEmissionTex;
        }

        // Recomputes the glow: Solid holds the configured colour, Pulse breathes its
        // intensity, Rainbow and Aurora cycle hue/palette over time.
        internal static void UpdateGlow(Material mat = null)
        {
            // With no argument it acts on the stored crate material; a material without
            // _EmissionColor is left alone.
            mat = mat ?? _material;
            if (mat == null || !mat.HasProperty("_EmissionColor"))
            {
                return;
            }
            // Intensity defaults to 3 when the config entry is null.
            float intensity = RoboticInboxPlugin.GlowIntensity != null ? RoboticInboxPlugin.GlowIntensity.Value : 3f;
            float speed = RoboticInboxPlugin.GlowSpeed != null ? Mathf.Clamp(RoboticInboxPlugin.GlowSpeed.Value, 0.2f, 3f) : 1f;
            string effect = ActiveEffectMode();

            if (effect == "Rainbow" || effect == "Aurora")
            {
                // Animated themes always tint the grayscale mask. If the mask cannot be built, the
                // map already on the material is tinted.
                Texture2D gray = GetGrayscaleEmission();
                if (gray != null && mat.HasProperty("_EmissionMap"))
                {
                    mat.SetTexture("_EmissionMap", gray);
                }
                Color hue = CurrentGlowColor();
                // The multiplier ranges from 0.56 to 1.08 around the chosen intensity.
                float rainbowPulse = 0.82f + 0.26f * Mathf.Sin(Time.unscaledTime * 2.2f * speed);
                mat.SetColor("_EmissionColor", hue * (intensity * rainbowPulse));
                return;
            }

            // Pulse ranges from 0.2 to 1.15 of the intensity; every non-Pulse mode here uses 1.
            float pulse = effect == "Pulse" ? 0.2f + 0.95f * (0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 2.6f * speed)) : 1f;
            bool defaults;
            Color color = ParseGlowColor(RoboticInboxPlugin.GlowColor?.Value, out defaults);
            if (defaults)
            {
                // Default cyan: colour comes from the painted map, _EmissionColor
                // carries intensity and the optional breathe.
                if (_originalEmissionTex != null && mat.HasProperty("_EmissionMap"))
                {
                    // The painted map is restored because an earlier tinted or animated mode may
                    // have swapped in the grayscale mask.
                    mat.SetTexture("_EmissionMap", _originalEmissionTex);
                }
                mat.SetColor("_EmissionColor", Color.white * (intensity * pulse));
            }
            else
            {
                // Colour override: use the grayscale mask so _EmissionColor sets the tint.
                Texture2D gray = GetGrayscaleEmission();
                // If the mask is unavailable, the colour multiplies the original painted map
                // instead.
                if (gray != null && mat.HasProperty("_EmissionMap"))
                {
                    mat.SetTexture("_EmissionMap", gray);
                }
                mat.SetColor("_EmissionColor", color * (intensity * pulse));
            }
        }

        // Per-frame animation step on the shared crate material; does nothing for Solid.
        internal static void TickAnimatedGlow()
        {
            // Does nothing until Apply has built a material.
            if (_material == null)
            {
                return;
            }
            // Solid is skipped because its emission only changes with config, and UpdateGlow set
            // it already. Pulse, Rainbow and Aurora depend on time and are recomputed on each
            // call.
            if (ActiveEffectMode() == "Solid")
            {
                return;
            }
            UpdateGlow(_material);
        }

        // Returns the next theme name or colour preset for the in-game hotkey.
        internal static void CycleHotkeyPreset(out string nextColor, out string nextEffect)
        {
            // Only computes the next values and writes no config. The current position is the
            // active theme, or else the configured colour text. An unknown value such as a hex
            // string gives index -1, so the cycle restarts at Cyan. After Aurora it wraps to Cyan.
            string currentEffect = ActiveEffectMode();
            string currentColor = currentEffect == "Rainbow" || currentEffect == "Aurora"
                ? currentEffect
                : (RoboticInboxPlugin.GlowColor?.Value ?? "").Trim();

            int currentIdx = -1;
            for (int i = 0; i < HotkeyCycle.Length; i++)
            {
                if (currentColor.Equals(HotkeyCycle[i], StringComparison.OrdinalIgnoreCase))
                {
                    currentIdx = i;
                    break;
                }
            }

            string next = HotkeyCycle[(currentIdx + 1) % HotkeyCycle.Length];
            bool nextIsTheme = next == "Rainbow" || next == "Aurora";

            if (nextIsTheme)
            {
                // A theme name left in GlowColor would override GlowEffect in ActiveEffectMode, so
                // it is replaced with Cyan while the theme is carried by the effect.
                nextColor = RoboticInboxPlugin.GlowColor != null ? RoboticInboxPlugin.GlowColor.Value : "Cyan";
                if (nextColor.Equals("Rainbow", StringComparison.OrdinalIgnoreCase) || nextColor.Equals("Aurora", StringComparison.OrdinalIgnoreCase))
                {
                    nextColor = "Cyan";
                }
                nextEffect = next;
            }
            else
            {
                nextColor = next;
                // Pulse is kept across colour steps; any other mode, including a theme being left,
                // becomes Solid.
                nextEffect = currentEffect == "Pulse" ? "Pulse" : "Solid";
            }
        }

        /// <summary>
        /// Returns the raw configured text, such as a hex string as typed, "Gold (Pulse)" in Pulse
        /// mode, or the theme name while a theme is active.
        /// </summary>
        internal static string CurrentGlowColorLabel()
        {
            string effect = ActiveEffectMode();
            if (effect == "Rainbow" || effect == "Aurora")
            {
                return effect;
            }
            string c = (RoboticInboxPlugin.GlowColor?.Value ?? "").Trim();
            if (c.Length == 0)
            {
                c = "Cyan";
            }
            return effect == "Pulse" ? c + " (Pulse)" : c;
        }

        // "Solid"/"Pulse"/"Rainbow"/"Aurora". Theme presets in GlowColor take precedence
        // over GlowEffect for colour animation; GlowEffect can still set Solid/Pulse.
        internal static string ActiveEffectMode()
        {
            // Checks are case-insensitive and return fixed-case names that callers compare with
            // ==. A theme name in GlowColor beats GlowEffect, and any unrecognised effect counts
            // as Solid.
            string effect = (RoboticInboxPlugin.GlowEffect?.Value ?? "").Trim();
            string color = (RoboticInboxPlugin.GlowColor?.Value ?? "").Trim();

            if (color.Equals("Rainbow", StringComparison.OrdinalIgnoreCase))
            {
                return "Rainbow";
            }
            if (color.Equals("Aurora", StringComparison.OrdinalIgnoreCase))
            {
                return "Aurora";
            }
            if (effect.Equals("Rainbow", StringComparison.OrdinalIgnoreCase))
            {
                return "Rainbow";
            }
            if (effect.Equals("Aurora", StringComparison.OrdinalIgnoreCase))
            {
                return "Aurora";
            }
            if (effect.Equals("Pulse", StringComparison.OrdinalIgnoreCase))
            {
                return "Pulse";
            }
            return "Solid";
        }
        // ^^^ end glow tweaks ^^^

        private static void SetFloat(Material m, string p, float v, List<string> set, List<string> missing)
        {
            // Each attempt goes into the set or missing list for MakeMaterial's diagnostic log
            // line.
            if (m.HasProperty(p))
            {
                m.SetFloat(p, v);
                set.Add(p + "=" + v);
            }
            else
            {
                missing.Add(p);
            }
        }

        private static void SetColor(Material m, string p, Color v, List<string> set, List<string> missing)
        {
            // Like SetFloat, a property the shader lacks is recorded and skipped.
            if (m.HasProperty(p))
            {
                m.SetColor(p, v);
                set.Add(p + "=" + v);
            }
            else
            {
                missing.Add(p);
            }
        }
        private static bool IsUnderAny(Transform t, List<GameObject> roots)
        {
            // IsChildOf is also true when t is the root itself.
            return roots.Exists(r => t.IsChildOf(r.transform));
        }

        /// <summary>
        /// Builds the box, in space's coordinates, around every active mesh under of, and returns
        /// false with bounds untouched when none is found. The box starts at the first corner,
        /// because encapsulating into default bounds would always include the origin.
        /// </summary>
        private static bool Encapsulate(Transform space, Transform of, ref Bounds bounds)
        {
            bool any = false;
            foreach (MeshFilter f in of.GetComponentsInChildren<MeshFilter>(true))
            {
                if (f.sharedMesh == null || !ActiveWithin(f.transform, of))
                {
                    continue;
                }
                Bounds lb = f.sharedMesh.bounds;
                // All eight corners of the local mesh box, pushed through the mesh's
                // full transform chain.
                for (int i = 0; i < 8; i++)
                {
                    // The three low bits of i pick min or max per axis. Example: i=5 gives (max.x,
                    // min.y, max.z).
                    Vector3 corner = new Vector3(
                        (i & 1) == 0 ? lb.min.x : lb.max.x,
                        (i & 2) == 0 ? lb.min.y : lb.max.y,
                        (i & 4) == 0 ? lb.min.z : lb.max.z);
                    // Going through world space takes in every rotation and scale between the mesh
                    // and space.
                    Vector3 w = f.transform.TransformPoint(corner);
                    Vector3 p = space.InverseTransformPoint(w);
                    if (!any)
                    {
                        bounds = new Bounds(p, Vector3.zero);
                        any = true;
                    }
                    else
                    {
                        bounds.Encapsulate(p);
                    }
                }
            }
            return any;
        }

        private static bool ActiveWithin(Transform t, Transform root)
        {
            // Walks upward, requiring activeSelf on each object up to and including root. If root
            // is not an ancestor, the walk ends at the top of the hierarchy and returns true.
            for (Transform cur = t; cur != null; cur = cur.parent)
            {
                if (!cur.gameObject.activeSelf)
                {
                    return false;
                }
                if (cur == root)
                {
                    return true;
                }
            }
            return true;
        }
    }
}
