using System;
using HarmonyLib;
using UnityEngine;

namespace RenlaBex.RoboticInbox
{
    // Marks items dropped by a player so they can be told apart from other ground items.
    [HarmonyPatch(typeof(ItemDrop), "OnPlayerDrop")]
    internal static class ItemDrop_OnPlayerDrop_Patch
    {
        private static void Postfix(ItemDrop __instance)
        {
            try
            {
                ZNetView nv = __instance.GetComponent<ZNetView>();
                // Only written when this peer owns the networked object; any failure is logged so
                // the drop itself still completes.
                if (nv != null && nv.IsValid() && nv.IsOwner())
                {
                    nv.GetZDO().Set(GroundPickup.PlayerDroppedHash, true);
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("RoboticInbox: could not mark a player-dropped item: " + e.Message);
            }
        }
    }
}
