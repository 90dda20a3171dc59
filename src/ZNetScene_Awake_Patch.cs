/*
 * Registers the inbox prefab each time a ZNetScene wakes, and logs any failure instead of letting
 * it escape the game's Awake.
 */
using HarmonyLib;
using UnityEngine;

namespace RenlaBex.RoboticInbox;

[HarmonyPatch(typeof(ZNetScene), "Awake")]
public static class ZNetScene_Awake_Patch
{
    private static void Postfix(ZNetScene __instance)
    {
        try
        {
            RoboticInboxPlugin.RegisterPrefab(__instance);
        }
        catch (System.Exception ex)
        {
            Debug.LogWarning($"RoboticInbox: register failed {ex}");
        }
    }
}
