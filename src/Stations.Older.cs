using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SortByQoL
{
    // The stations that can be filled, and how much room each has left.
    internal static class Stations
    {
        internal static readonly HashSet<Component> All = new HashSet<Component>();

        // False once the station's network view is gone.
        internal static bool Valid(ZNetView view) => view != null && view.IsValid();

        internal static void Add(Component station)
        {
            if (station != null) All.Add(station);
        }

        internal static bool Fire(Fireplace fire) => fire != null && fire.m_canRefill &&
            !fire.m_infiniteFuel && fire.m_fuelItem != null && Valid(fire.m_nview);

        internal static bool Furnace(Smelter smelter) =>
            smelter != null && smelter.m_maxOre > 0 && Valid(smelter.m_nview);

        internal static bool Oven(CookingStation oven) => oven != null && Valid(oven.m_nview);

        internal static bool Shield(ShieldGenerator shield) =>
            shield != null && shield.m_maxFuel > 0 && Valid(shield.m_nview);

        // Room left for fuel, not the station's max.
        internal static int FireRoom(Fireplace fire) =>
            (int)fire.m_maxFuel - Mathf.CeilToInt(fire.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f));

        internal static int FurnaceFuelRoom(Smelter smelter)
        {
            if (smelter.m_maxFuel <= 0 || smelter.m_fuelItem == null) return 0;
            return Mathf.FloorToInt(smelter.m_maxFuel - smelter.GetFuel());
        }

        internal static int FurnaceOreRoom(Smelter smelter) =>
            smelter.m_maxOre - smelter.GetQueueSize();

        internal static int OvenFuelRoom(CookingStation oven)
        {
            if (!oven.m_useFuel || oven.m_fuelItem == null) return 0;
            return Mathf.FloorToInt(oven.m_maxFuel - oven.GetFuel());
        }

        internal static int ShieldRoom(ShieldGenerator shield) =>
            Mathf.FloorToInt(shield.m_maxFuel - shield.GetFuel());

        internal static int OvenFoodRoom(CookingStation oven)
        {
            int room = 0;
            for (int i = 0; i < oven.m_slots.Length; ++i)
            {
                if (oven.m_nview.GetZDO().GetString("slot" + i, "") == "") ++room;
            }
            return room;
        }

        // Whether the station takes fuel: a fire that can be refilled, any
        // furnace, an oven that uses fuel and has one, a shield that takes
        // any.
        internal static bool TakesFromChest(Component station)
        {
            if (station is Fireplace fire) return Fire(fire);
            if (station is Smelter smelter) return Furnace(smelter);
            if (station is CookingStation oven)
                return Oven(oven) && oven.m_useFuel && oven.m_fuelItem != null;
            return station is ShieldGenerator shield && Shield(shield) && shield.m_fuelItems.Count > 0;
        }
    }
}
