/*
 * After the game rebuilds the local player's known recipes, adds the inbox piece to each carried
 * piece table that also offers the wooden chest and marks the piece as known. If either change
 * happens, it refreshes the available pieces through the private UpdateAvailablePiecesList method.
 * A summary is logged only when it differs from the previous call, because the patch runs on every
 * rebuild.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RenlaBex.RoboticInbox;

[HarmonyPatch(typeof(Player), "UpdateKnownRecipesList")]
public static class Player_UpdateKnownRecipesList_Patch
{
    /// <summary>
    /// Direct reference to the player's private known-recipes set, so adding to it changes the
    /// player's own state.
    /// </summary>
    private static readonly AccessTools.FieldRef<Player, HashSet<string>> KnownRecipes =
        AccessTools.FieldRefAccess<Player, HashSet<string>>("m_knownRecipes");

    private static readonly MethodInfo UpdateAvailablePiecesList =
        AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList");

    private static string _lastState;

    private static void Postfix(Player __instance)
    {
        try
        {
            var prefab = RoboticInboxPlugin.RoboticInboxPrefab;
            if (prefab == null || __instance != Player.m_localPlayer) return;
            var piece = prefab.GetComponent<Piece>();

            var known = KnownRecipes(__instance);
            var tables = new List<PieceTable>();
            __instance.GetInventory().GetAllPieceTables(tables);

            var hammerTables = 0;
            var addedToTables = 0;
            foreach (PieceTable table in tables)
            {
                if (table == null || table.m_pieces == null) continue;
                // Tables without piece_chest_wood are skipped, so the inbox joins only tables that
                // already build wooden chests.
                if (!table.m_pieces.Exists(static g => g != null && g.name == "piece_chest_wood")) continue;

                hammerTables++;
                // The Contains check keeps repeated rebuilds from adding the prefab twice.
                if (!table.m_pieces.Contains(prefab))
                {
                    table.m_pieces.Add(prefab);
                    addedToTables++;
                }
            }

            var wasKnown = known.Contains(piece.m_name);
            if (hammerTables > 0 && !wasKnown)
                known.Add(piece.m_name);

            // Refreshes only on a change: the first call might give added=1, wasKnown=false and
            // refresh, while later calls give added=0, wasKnown=true and skip it.
            if (addedToTables > 0 || (hammerTables > 0 && !wasKnown))
                UpdateAvailablePiecesList.Invoke(__instance, null);

            var state = $"tables={tables.Count} hammerTables={hammerTables} added={addedToTables} wasKnown={wasKnown}";
            if (state != _lastState)
            {
                _lastState = state;
                Debug.Log($"RoboticInbox: {state}");
            }
        }
        catch (System.Exception ex)
        {
            Debug.LogWarning($"RoboticInbox: known-list patch failed: {ex}");
        }
    }
}
