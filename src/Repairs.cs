/*
 * Repairs every damaged worn item in one pass when the local player stands at a usable station
 * that can repair. It asks InventoryGui's private CanRepair about each item through reflection,
 * and it finishes with the station's repair effect and a count message.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace SortByQoL;

// One-click repair of everything worn at a crafting station that can repair, using the
// game's own repair check; the crafting skill rises as with an ordinary repair.
internal static class Repairs
{
    /// <summary>
    /// Looked up once. If the method is not found it stays null and Run does nothing.
    /// </summary>
    private static readonly System.Reflection.MethodInfo CanRepair =
        AccessTools.Method(typeof(InventoryGui), "CanRepair");

    internal static void Run(InventoryGui gui)
    {
        if (!SortByQoLPlugin.AutoRepair.Value || CanRepair == null) return;
        Player player = Player.m_localPlayer;
        if (player == null) return;
        CraftingStation station = player.GetCurrentCraftingStation();
        if (station == null || !station.m_canRepair || !station.CheckUsable(player, false)) return;

        var worn = new List<ItemDrop.ItemData>();
        player.GetInventory().GetWornItems(worn);
        int done = 0;
        foreach (ItemDrop.ItemData item in worn)
        {
            float max = item.GetMaxDurability();
            if (max <= 0f || item.m_durability >= max) continue;
            // Invoke needs the gui instance, and its boxed bool is unboxed. Items it rejects stay
            // worn.
            if (!(bool)CanRepair.Invoke(gui, new object[] { item })) continue;
            // This runs before durability is reset because the gain is the missing fraction: 30 of
            // 120 gives 1 - 0.25 = 0.75.
            player.RaiseSkill(Skills.SkillType.Crafting, 1f - item.m_durability / max);
            item.m_durability = max;
            done++;
        }
        // When nothing was repaired, no effect or message is shown.
        if (done == 0) return;
        station.m_repairItemDoneEffects.Create(station.transform.position,
            Quaternion.identity, null, 1f);
        player.Message(MessageHud.MessageType.Center,
            done == 1 ? "Repaired 1 item" : "Repaired " + done + " items");
    }
}
