/*
 * Decides which station pieces may be filled, each needing a valid network view, and reports in
 * whole items how much more each station accepts. Those amounts are read from fuel values and slot
 * strings in the station's network data. All collects stations as they are reported through Add.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SortByQoL;

// Which stations can be filled, and how much room each of them still has.
internal static class Stations
{
    // Stations reported as they are added.
    internal static readonly HashSet<Component> All = new();

    internal static bool Fire(Fireplace fire) =>
        fire != null && fire.m_canRefill && !fire.m_infiniteFuel
        && fire.m_fuelItem != null && Valid(fire.m_nview);

    internal static bool Furnace(Smelter smelter) =>
        smelter != null && smelter.m_maxOre > 0 && Valid(smelter.m_nview);

    internal static bool Oven(CookingStation oven) => oven != null && Valid(oven.m_nview);

    internal static bool Shield(ShieldGenerator shield) =>
        shield != null && shield.m_maxFuel > 0 && Valid(shield.m_nview);

    internal static bool Valid(ZNetView view) => view != null && view.IsValid();

    /// <summary>
    /// Stored fuel is rounded up, so a maximum of 10 with 3.2 stored leaves 10 - 4 = 6.
    /// </summary>
    internal static int FireRoom(Fireplace fire) =>
        (int)fire.m_maxFuel - Mathf.CeilToInt(fire.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f));

    /// <summary>
    /// Floored, so a maximum of 20 with 17.5 fuel leaves 2. No fuel item or a zero maximum gives 0.
    /// </summary>
    internal static int FurnaceFuelRoom(Smelter smelter) =>
        smelter.m_maxFuel > 0 && smelter.m_fuelItem != null
            ? Mathf.FloorToInt(smelter.m_maxFuel - smelter.GetFuel()) : 0;

    // Ore in the smelter's own sense, exactly the room it still has.
    internal static int FurnaceOreRoom(Smelter smelter) =>
        smelter.m_maxOre - smelter.GetQueueSize();

    /// <summary>
    /// Ovens that use no fuel report no room, so nothing is pulled.
    /// </summary>
    internal static int OvenFuelRoom(CookingStation oven) =>
        oven.m_useFuel && oven.m_fuelItem != null
            ? Mathf.FloorToInt(oven.m_maxFuel - oven.GetFuel()) : 0;

    /// <summary>
    /// Floored, so a maximum of 10 with 9.5 fuel leaves 0.
    /// </summary>
    internal static int ShieldRoom(ShieldGenerator shield) =>
        Mathf.FloorToInt(shield.m_maxFuel - shield.GetFuel());

    // Every slot with no item name stored is free.
    internal static int OvenFoodRoom(CookingStation oven)
    {
        int room = 0;
        for (int i = 0; i < oven.m_slots.Length; i++)
            if (oven.m_nview.GetZDO().GetString("slot" + i) == "") room++;
        return room;
    }

    // Only the fuelled sorts: a cooking station without fuel is not among them.
    internal static bool TakesFromChest(Component station)
    {
        // Each sort reuses its own fill check, and any other component returns false.
        if (station is Fireplace fire) return Fire(fire);
        if (station is Smelter smelter) return Furnace(smelter);
        if (station is CookingStation oven)
            return Oven(oven) && oven.m_useFuel && oven.m_fuelItem != null;
        if (station is ShieldGenerator shield) return Shield(shield) && shield.m_fuelItems.Count > 0;
        return false;
    }

    internal static void Add(Component station)
    {
        // Null is ignored, and a repeated station stays in the set only once.
        if (station != null) All.Add(station);
    }
}
