using HarmonyLib;

namespace RenlaBex.RoboticInbox;

[HarmonyPatch(typeof(Container), "GetHoverText")]
public static class Container_GetHoverText_Patch
{
    private static void Postfix(Container __instance, ref string __result)
    {
        // Only an inbox gets the line, and only while ShowRangeInHover is on.
        if (!RoboticInboxPlugin.ShowRangeInHover.Value || !RoboticInboxPlugin.IsInbox(__instance)) return;
        __result += $"\nChests in sorting range: {RoboticInboxPlugin.CountReachableChests(__instance)} ({RoboticInboxPlugin.Radius:0.#} m)";
    }
}
