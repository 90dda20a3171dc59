/*
 * Tests the Cybercrate look put on the inbox: the mesh, material and textures that replace the
 * wood chest's model, and the fallback when the asset bundle fails. It also tests the emission
 * glow, which follows live config values and animates frame by frame. The rest covers glow colour
 * parsing and the hotkey that steps through colour presets and themes. Tests set config entries
 * directly and advance time with Engine.Frame to watch the material change.
 */
using System;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;
using P = RenlaBex.RoboticInbox.RoboticInboxPlugin;

namespace RenlaBex.RoboticInbox.Tests;

public class CybercrateTests
{
    [Fact]
    public void The_inbox_wears_the_Cybercrate_model_and_the_wood_chest_keeps_its_own()
    {
        var player = Host.NewSession();
        var inbox = player.Inbox(0f).gameObject;
        var crate = inbox.transform.Find("Cybercrate");
        // The wood chest's "New" child is removed rather than hidden beside the crate, and
        // WearNTear.m_new is pointed at the crate instead.
        Assert.Null(inbox.transform.Find("New"));
        var material = crate.GetComponent<MeshRenderer>().sharedMaterial;
        Assert.Equal(("RoboticInbox_Cybercrate", "Custom/Piece"), (material.name, material.shader.name));
        // Each entry is "property=texture name"; splitting on '=' gives the shader property and
        // the texture expected in it.
        foreach (var map in new[] { "_MainTex=cybercrate_v3_basecolor", "_BumpMap=cybercrate_v3_normal_gl", "_MetallicTex=cybercrate_v3_metallic" })
            Assert.Equal(map.Split('=')[1], material.GetTexture(map.Split('=')[0]).name);
        // The crate's first LOD level ends at 2% of screen height.
        Assert.Equal(0.02f, crate.GetComponent<LODGroup>().GetLODs()[0].screenRelativeTransitionHeight);
        Assert.Equal(Vector3.one, crate.GetComponent<BoxCollider>().size);
        Assert.Same(crate.gameObject, inbox.GetComponent<WearNTear>().m_new);
        Assert.Equal("cybercrate_icon", inbox.GetComponent<Piece>().m_icon.name);
        // The snow spans the crate's top: 1 m wide where the chest was 1.4 m, 0.3 m lower.
        var snow = inbox.GetComponent<WearNTear>().m_snow;
        Assert.True(snow.enabled);
        Assert.Equal(1f / 1.4f, snow.transform.localScale.x, 4);
        Assert.Equal(0.5f, snow.transform.localPosition.y, 4);

        // Reading the wood chest prefab afterwards shows the crate changes stayed on the inbox and
        // the shared chest prefab kept its texture.
        var wood = ZNetScene.instance.GetPrefab("piece_chest_wood").transform.Find("New").GetComponent<MeshRenderer>();
        Assert.Equal("woodchest_d", wood.sharedMaterial.GetTexture("_MainTex").name);
    }

    [Fact]
    public void A_failed_bundle_keeps_the_wood_chest_look()
    {
        Host.NewSession();
        // The private static bundle and failure flag are swapped through reflection and restored
        // in finally, because the same static state serves every later test.
        var bundle = AccessTools.Field(typeof(Cybercrate), "_bundle");
        var failed = AccessTools.Field(typeof(Cybercrate), "_loadFailed");
        var loaded = bundle.GetValue(null);
        bundle.SetValue(null, null);
        failed.SetValue(null, true);
        try
        {
            var chest = Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"));
            // With no bundle and the failure flag set, Apply leaves the chest's "New" model in
            // place and adds no crate.
            Cybercrate.Apply(chest);
            Assert.NotNull(chest.transform.Find("New"));
            Assert.Null(chest.transform.Find("Cybercrate"));
        }
        finally
        {
            bundle.SetValue(null, loaded);
            failed.SetValue(null, false);
        }
    }

    [Fact]
    public void The_glow_follows_colour_effect_and_intensity_live_and_animates()
    {
        Host.NewSession();
        var material = Host.CrateMaterial;
        Assert.Equal("cybercrate_v3_emission", material.GetTexture("_EmissionMap").name);
        // Default settings give white at intensity 3 over the coloured emission map.
        Assert.Equal(Color.white * 3f, material.GetColor("_EmissionColor"));

        P.GlowColor.Value = "Red";
        P.GlowIntensity.Value = 2f;
        Assert.Equal(new Color(1f, 0.25f, 0.25f) * 2f, material.GetColor("_EmissionColor"));
        // A non-default colour swaps in the gray emission map and tints through _EmissionColor:
        // Red (1, 0.25, 0.25) times intensity 2.
        Assert.Equal("cybercrate_v3_emission_gray", material.GetTexture("_EmissionMap").name);
        // The config change took effect without a frame. With no effect chosen, a further half
        // second leaves the colour as set.
        Engine.Frame(0.5f);
        Assert.Equal(new Color(1f, 0.25f, 0.25f) * 2f, material.GetColor("_EmissionColor"));

        // The colour is sampled after each effect is set, so only the change over one 0.5 s frame
        // is compared.
        foreach (var effect in new[] { "Pulse", "Rainbow", "Aurora" })
        {
            P.GlowEffect.Value = effect;
            var before = material.GetColor("_EmissionColor");
            Engine.Frame(0.5f);
            Assert.NotEqual(before, material.GetColor("_EmissionColor"));
        }
    }

    [Fact]
    public void Glow_colours_are_presets_or_hex_and_anything_else_is_the_default_cyan()
    {
        // Preset names are trimmed and matched regardless of case; a recognised value reports
        // isDefault false.
        Assert.Equal(new Color(1f, 0.78f, 0.27f), Cybercrate.ParseGlowColor(" gold ", out var isDefault));
        Assert.False(isDefault);
        Assert.Equal(new Color(1f, 136f / 255f, 0f), Cybercrate.ParseGlowColor("FF8800", out _));
        // Hex works with or without '#', and the trailing pair of an eight-digit value does not
        // change the result.
        Assert.Equal(new Color(1f, 136f / 255f, 0f), Cybercrate.ParseGlowColor("#FF880000", out _));
        // Blank, null, unknown names such as "CyberCyan", and malformed hex all fall back to cyan
        // (0.23, 0.91, 1) with isDefault true.
        foreach (var value in new[] { "", null, "CyberCyan", "#12", "mauve" })
        {
            Assert.Equal(new Color(0.23f, 0.91f, 1f), Cybercrate.ParseGlowColor(value, out isDefault));
            Assert.True(isDefault);
        }
    }

    [Fact]
    public void The_hotkey_cycle_walks_presets_then_themes_and_keeps_Pulse()
    {
        Host.NewSession();
        (string, string) Next(string color, string effect)
        {
            P.GlowColor.Value = color;
            P.GlowEffect.Value = effect;
            // CycleHotkeyPreset reads the current colour and effect and hands back the next step
            // through its out parameters.
            Cybercrate.CycleHotkeyPreset(out var c, out var e);
            return (c, e);
        }
        // Presets advance one at a time and keep the effect (Gold Pulse becomes Green Pulse).
        // After White, the cycle moves to the Rainbow theme, then to Cyan with Aurora, then wraps
        // back to Cyan Solid.
        Assert.Equal(("Gold", "Solid"), Next("Cyan", "Solid"));
        Assert.Equal(("Green", "Pulse"), Next("Gold", "Pulse"));
        Assert.Equal(("White", "Rainbow"), Next("White", "Pulse"));
        Assert.Equal(("Cyan", "Aurora"), Next("Rainbow", "Solid"));
        Assert.Equal(("Cyan", "Solid"), Next("Gold", "Aurora"));
        // An unrecognised colour, such as custom hex, restarts the cycle at Cyan Solid.
        Assert.Equal(("Cyan", "Solid"), Next("#123456", "Solid"));
        // A theme name in GlowColor wins over GlowEffect.
        Next("Aurora", "Pulse");
        Assert.Equal("Aurora", Cybercrate.ActiveEffectMode());
    }

    [Fact]
    public void The_hotkey_cycles_the_glow_saves_it_and_shows_it_on_the_HUD()
    {
        Host.NewSession();
        // One 0.02 s frame with F7 pressed moves the colour from Cyan to Gold, saves it to the
        // config file and announces it on the HUD.
        Engine.Frame(0.02f, KeyCode.F7);
        Assert.Equal("Gold", P.GlowColor.Value);
        Assert.Contains("GlowColor = Gold", System.IO.File.ReadAllText(Host.ConfigPath));
        Assert.Equal("Cybercrate rune: <color=#FFC745>Gold</color>", MessageHud.instance.m_lastMessage);
    }

    [Fact]
    public void The_hotkey_is_ignored_unbound_without_a_player_or_while_typing_or_in_menus()
    {
        var player = Host.NewSession();
        // Each setter opens one UI state. F7 is pressed while that state is open, and the state is
        // closed again before the next one.
        var opens = new Action<bool>[]
        {
            v => Chat.instance.m_focused = v, v => Console.m_visible = v, v => Menu.m_visible = v,
            v => TextInput.m_visible = v, v => Minimap.m_open = v,
        };
        foreach (var open in opens)
        {
            open(true);
            Engine.Frame(0.02f, KeyCode.F7);
            open(false);
        }
        // An unbound shortcut ignores F7. The binding is restored before the player is destroyed,
        // so only the missing player can block the last press.
        P.CycleColorKey.Value = new BepInEx.Configuration.KeyboardShortcut(KeyCode.None);
        Engine.Frame(0.02f, KeyCode.F7);
        P.CycleColorKey.Value = new BepInEx.Configuration.KeyboardShortcut(KeyCode.F7);
        Object.Destroy(player.gameObject);
        Engine.Frame(0.02f, KeyCode.F7);
        // All seven blocked presses leave the default Cyan and no HUD message.
        Assert.Equal("Cyan", P.GlowColor.Value);
        Assert.Null(MessageHud.instance.m_lastMessage);
    }
}
