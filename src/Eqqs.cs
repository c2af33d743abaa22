/*
 * Asks another mod, found by its plugin id, whether a cell of the local player's inventory is one
 * of its slots. Its check method is looked up once by reflection and stored as a delegate. If the
 * mod, its type or the method is missing, IsSlot answers false for every cell.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;


namespace SortByQoL
{
    // Equipment and Quick Slots keeps its slots in the player inventory grid. Quick stack,
    // restock, store all and sort leave those cells alone.
    // The static Slots class is looked up once; unresolved means no behaviour
    // changes at all.
    internal static class Eqqs
    {
        private const string Id = "example.mods.equipmentandquickslots";

        private static bool looked;
        private static Func<Vector2i, bool> isSlot;


        internal static bool IsSlot(Inventory inventory, Vector2i pos)
        {
            // Only the local player's own inventory is asked about; any other inventory answers
            // false.
            if (inventory == null || Player.m_localPlayer == null
                || inventory != ((Humanoid)Player.m_localPlayer).GetInventory()) return false;
            if (!looked) Find();
            if (isSlot == null) return false;
            // A call that throws counts as not a slot and is logged under its own key.
            try { return isSlot(pos); }
            catch (Exception failure)
            {
                ObriNia.LogLimit.Warn(SortByQoLPlugin.Log, "sbq.eqqs", "Equipment and Quick Slots could not be asked about a cell: " + failure.Message);
                return false;
            }
        }


        /// <summary>
        /// Lets the lookup, and its log line, happen before the first cell is asked about.
        /// </summary>
        internal static void Look()
        {
            if (!looked) Find();
        }


        private static void Find()
        {
            // Set first, so a failed or partial lookup is not retried.
            looked = true;
            if (!Chainloader.PluginInfos.TryGetValue(Id, out var info) || info.Instance == null) return;
            try
            {
                var type = info.Instance.GetType().Assembly.GetType("EquipmentAndQuickSlots.Slots");
                var method = type?.GetMethod("IsGridPositionASlot",
                    BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(Vector2i) }, null);
                if (method == null)
                {
                    SortByQoLPlugin.Log.LogWarning("Equipment and Quick Slots is installed but its slot question was not found: its slots are not protected from quick stack, restock, store all and sort.");
                    return;
                }
                // Parameters were matched above; a return type other than bool makes this throw,
                // and the failure is logged below.
                isSlot = (Func<Vector2i, bool>)Delegate.CreateDelegate(typeof(Func<Vector2i, bool>), method);
                SortByQoLPlugin.Log.LogInfo("Equipment and Quick Slots found: its slots are left alone by quick stack, restock, store all and sort.");
            }
            catch (Exception failure)
            {
                SortByQoLPlugin.Log.LogWarning("Equipment and Quick Slots could not be asked about its slots: " + failure.Message);
            }
        }
    }
}
