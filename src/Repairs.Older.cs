/*
 * When auto repair is on and the player is at a usable repairing station, each worn item the
 * game's CanRepair allows is brought to full durability. Each repair raises Crafting by the
 * fraction restored. The station's repair effect and one count message play only if something was
 * repaired.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace SortByQoL;

// Repairs every worn item at once. CanRepair is the game's own test.
internal static class Repairs
{
    /// <summary>
    /// Null when the method is not found, in which case Run does nothing.
    /// </summary>
    static readonly MethodInfo CanRepair = AccessTools.Method(typeof(InventoryGui), "CanRepair");

    internal static void Run(InventoryGui gui)
    {
        if (!SortByQoLPlugin.AutoRepair.Value || CanRepair == null) return;
        var player = Player.m_localPlayer;
        if (player == null) return;

        var station = player.GetCurrentCraftingStation();
        if (station == null || !station.m_canRepair || !station.CheckUsable(player, false)) return;

        const Skills.SkillType skill = Skills.SkillType.Crafting;

        var worn = new List<ItemDrop.ItemData>();
        player.GetInventory().GetWornItems(worn);

        int done = 0;
        foreach (var item in worn)
        {
            float max = item.GetMaxDurability();
            // Items without durability, or already at full, are skipped.
            if (max <= 0f || item.m_durability >= max) continue;
            if (!(bool)CanRepair.Invoke(gui, new object[] { item })) continue;

            // Must run before durability is reset. At 25 of 100 the skill rises by 0.75.
            player.RaiseSkill(skill, 1f - item.m_durability / max);
            item.m_durability = max;
            done++;
        }

        // No effect or message plays when nothing was repaired.
        if (done == 0) return;

        station.m_repairItemDoneEffects.Create(station.transform.position, Quaternion.identity);
        player.Message(MessageHud.MessageType.Center, done == 1 ? "Repaired 1 item" : $"Repaired {done} items");
    }
}
