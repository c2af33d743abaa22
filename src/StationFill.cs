/*
 * A Harmony prefix on Player.Interact takes the local player's alt interaction and passes the
 * touched object to Input. Input returns a fill closure for a fire, furnace, oven or shield
 * generator, or null for anything else. Each closure works out the station's room, pulls matching
 * stacks from the bag through StationShare.Pull and hands them to StationShare.Give. The closure
 * reports what happened in a Put. A no-use fuel or input stops the fill with a kept-back message,
 * and when nothing moves, the game's own interaction runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SortByQoL
{
    // Alt-interacting a station fills it from the player's bag: fuel, ore
    // or food, as much as the station has room for.
    internal static class StationFill
    {
        /// <summary>
        /// The result of one fill. Kept with Name means a no-use item stopped it, and a positive
        /// Count means that many items left the bag; the default value means nothing happened.
        /// </summary>
        internal struct Put
        {
            internal int Count;
            internal string Name;
            internal bool Kept;
        }

        // What alt-interacting the target does, null when it isn't a
        // station that can be filled.
        private static Func<Player, Put> Input(Component target)
        {
            if (target is Fireplace fire)
            {
                // A fire that fails Stations.Fire, for example one with infinite fuel, gives null,
                // so the plain interaction runs.
                return Stations.Fire(fire) ? (Func<Player, Put>)(player =>
                    Fuel(player, fire.m_nview, StationShare.Kind.FireFuel,
                        fire.m_fuelItem.m_itemData.m_shared.m_name, Stations.FireRoom(fire))) : null;
            }
            if (target is CookingStation spit)
            {
                // A cooking station with its own add-food switch is filled only through that
                // switch, so interacting with its body returns null here.
                return Stations.Oven(spit) && spit.m_addFoodSwitch == null
                    ? player => Food(player, spit) : null;
            }
            if (!(target is Switch touched)) return null;
            // A combined station has one switch per function.
            Smelter smelter = touched.GetComponentInParent<Smelter>();
            if (Stations.Furnace(smelter))
            {
                // A furnace without a fuel item gets no wood fill; that switch falls through to
                // the oven and shield checks below.
                if (touched == smelter.m_addWoodSwitch && smelter.m_fuelItem != null)
                    return player => Fuel(player, smelter.m_nview, StationShare.Kind.FurnaceFuel,
                        smelter.m_fuelItem.m_itemData.m_shared.m_name, Stations.FurnaceFuelRoom(smelter));
                if (touched == smelter.m_addOreSwitch)
                    return player => Ore(player, smelter);
            }
            // Reached as well when the switch belongs to no furnace or to neither furnace switch.
            CookingStation oven = touched.GetComponentInParent<CookingStation>();
            if (Stations.Oven(oven))
            {
                if (touched == oven.m_addFuelSwitch && oven.m_fuelItem != null)
                    return player => Fuel(player, oven.m_nview, StationShare.Kind.OvenFuel,
                        oven.m_fuelItem.m_itemData.m_shared.m_name, Stations.OvenFuelRoom(oven));
                if (touched == oven.m_addFoodSwitch)
                    return player => Food(player, oven);
            }
            ShieldGenerator shield = touched.GetComponentInParent<ShieldGenerator>();
            if (Stations.Shield(shield) && touched == shield.m_addFuelSwitch)
                return player => ShieldFuel(player, shield);
            return null;
        }

        // The first item in the bag that one of the conversions takes and
        // that isn't marked as no use; the first marked one is reported in
        // spared.
        private static ItemDrop.ItemData Cookable(Inventory inventory,
            System.Collections.Generic.IEnumerable<ItemDrop> from, out string spared)
        {
            spared = null;
            foreach (ItemDrop one in from)
            {
                if (one == null) continue;
                string name = one.m_itemData.m_shared.m_name;
                ItemDrop.ItemData source = inventory.GetItem(name);
                if (source == null) continue;
                if (Marks.IsNoUse(name))
                {
                    // Only the first marked item is kept, so the kept-back message names the
                    // earliest no-use input in conversion order.
                    if (spared == null) spared = name;
                    continue;
                }
                // This is the bag's first stack of that name; Ore and Food then send every
                // matching stack through Send, not just this one.
                return source;
            }
            return null;
        }

        private static Put Fuel(Player player, ZNetView view, StationShare.Kind kind,
            string name, int room)
        {
            // Another mod's food machine takes no fuel while it is lit above
            // its first tier.
            if (kind == StationShare.Kind.FurnaceFuel && !StationShare.WoodFits(view))
                return default;
            Inventory inventory = player.GetInventory();
            if (Marks.IsNoUse(name))
            {
                // A no-use fuel is reported as kept only when the bag holds some; otherwise the
                // default lets the game act.
                if (!inventory.HaveItem(name)) return default;
                return new Put { Kept = true, Name = name };
            }
            // Capped by room first: with room 6 and 20 wood in the bag, 6 are asked for.
            int count = Math.Min(room, inventory.CountItems(name));
            if (count <= 0) return default;
            // Items from a lower world level stay in the bag.
            List<ItemDrop.ItemData> stacks = StationShare.Pull(inventory,
                i => i.m_shared.m_name == name && !(i.m_worldLevel < Game.m_worldLevel), count);
            // Recounted from what actually left the bag, because Pull skips equipment slots and
            // the filter skips lower world levels; with 6 asked but 4 eligible, 4 is reported.
            count = stacks.Sum(i => i.m_stack);
            // Sent with an empty prefab and not cheated, because every fuel kind uses the
            // argumentless add RPC.
            StationShare.Give(view, kind, "", false, stacks, inventory, null);
            return new Put { Count = count, Name = name };
        }

        private static Put ShieldFuel(Player player, ShieldGenerator shield)
        {
            Put spared = default;
            foreach (ItemDrop one in shield.m_fuelItems)
            {
                if (one == null) continue;
                string name = one.m_itemData.m_shared.m_name;
                if (!player.GetInventory().HaveItem(name)) continue;
                // Unlike Cookable, a later marked fuel replaces an earlier one, so the last marked
                // fuel found is named; any usable fuel still takes precedence.
                if (Marks.IsNoUse(name)) { spared = new Put { Kept = true, Name = name }; continue; }
                return Fuel(player, shield.m_nview, StationShare.Kind.ShieldFuel, name,
                    Stations.ShieldRoom(shield));
            }
            return spared;
        }

        // The first ore the furnace smelts, as much of it as the queue has
        // room for.
        private static Put Ore(Player player, Smelter smelter)
        {
            Inventory inventory = player.GetInventory();
            ItemDrop.ItemData ore = Cookable(inventory,
                smelter.m_conversion.Select(c => c == null ? null : c.m_from), out string spared);
            // Kept is reported only when no usable ore remains; a marked ore is passed over
            // silently when another ore can go.
            if (ore == null && spared != null) return new Put { Kept = true, Name = spared };
            int room = Stations.FurnaceOreRoom(smelter);
            // The drop prefab is required because ore is added by prefab name.
            if (ore == null || room <= 0 || ore.m_dropPrefab == null ||
                !smelter.IsItemAllowed(ore.m_dropPrefab.name))
                return default;
            string name = ore.m_shared.m_name;
            string prefab = ore.m_dropPrefab.name;
            int count = Send(smelter.m_nview, StationShare.Kind.FurnaceOre, inventory, name, prefab, room);
            if (count > 0)
            {
                // The local smelter's ore time and animation are set as soon as ore leaves the
                // bag, before the owner answers.
                smelter.m_addedOreTime = Time.time;
                if (smelter.m_addOreAnimationDuration > 0f) smelter.SetAnimation(true);
            }
            return new Put { Count = count, Name = name };
        }

        // Food for the station's recipes, one per empty slot; a station
        // with a done item, or without the fire it needs, takes nothing.
        private static Put Food(Player player, CookingStation oven)
        {
            // && binds tighter than ||, so the fire check applies only to stations that require
            // fire.
            if (oven.HaveDoneItem() || oven.m_requireFire && !oven.IsFireLit()) return default;
            Inventory inventory = player.GetInventory();
            ItemDrop.ItemData food = Cookable(inventory,
                oven.m_conversion.Select(c => c == null ? null : c.m_from), out string spared);
            if (food == null && spared != null) return new Put { Kept = true, Name = spared };
            // Counts empty slots from the station's data; the owner checks for a free slot again
            // for each item.
            int room = Stations.OvenFoodRoom(oven);
            if (food == null || room <= 0 || food.m_dropPrefab == null ||
                !oven.IsItemAllowed(food.m_dropPrefab.name))
                return default;
            string name = food.m_shared.m_name;
            string prefab = food.m_dropPrefab.name;
            int count = Send(oven.m_nview, StationShare.Kind.OvenFood, inventory, name, prefab, room);
            return new Put { Count = count, Name = name };
        }

        // Pulls the stacks of one item out of the bag, up to the room the
        // station has, and ships them grouped by their cheated flag.
        private static int Send(ZNetView view, StationShare.Kind kind, Inventory inventory,
            string name, string prefab, int room)
        {
            List<ItemDrop.ItemData> stacks = StationShare.Pull(inventory, i => i.m_shared.m_name == name &&
                i.m_dropPrefab != null && i.m_dropPrefab.name == prefab &&
                !(i.m_worldLevel < Game.m_worldLevel), room);
            int count = stacks.Sum(i => i.m_stack);
            // Each cheated flag needs its own Give because the flag travels once per package. The
            // returned count is everything pulled, including any part the owner later sends back.
            foreach (IGrouping<bool, ItemDrop.ItemData> flag in stacks.GroupBy(i => i.m_cheated))
                StationShare.Give(view, kind, prefab, flag.Key, flag.ToList(), inventory, null);
            return count;
        }

        [HarmonyPatch(typeof(Player), "Interact")]
        internal static class Patch
        {
            private static bool told;

            private static bool Prefix(Player __instance, GameObject go, bool hold, bool alt)
            {
                try
                {
                    // Only the local player's alt interaction with the option on is handled;
                    // attacking or dodging leaves it to the game.
                    if (__instance != Player.m_localPlayer || !alt || !SortByQoLPlugin.ShiftFill.Value
                        || go == null || __instance.InAttack() || __instance.InDodge())
                        return true;
                    Component component = go.GetComponentInParent<Interactable>() as Component;
                    Func<Player, Put> fill = component != null ? Input(component) : null;
                    if (fill == null) return true;
                    // A held key on a fillable station is consumed without filling, so the game's
                    // own hold action does not run either.
                    if (hold) return false;
                    Put put = fill(__instance);
                    if (put.Kept)
                    {
                        __instance.Message(MessageHud.MessageType.Center, Texts.KeptBack(put.Name));
                        return false;
                    }
                    // Nothing sent, for example on a full station, returns true so the game's
                    // normal interaction runs.
                    if (put.Count <= 0) return true;
                    // $msg_added is a localization token, followed by the item name and the count,
                    // as in x6.
                    __instance.Message(MessageHud.MessageType.Center, "$msg_added " + put.Name + " x" + put.Count);
                    __instance.DoInteractAnimation(component.gameObject);
                    return false;
                }
                catch (Exception e)
                {
                    // told limits logging to the first failure; returning true leaves the
                    // interaction to the game.
                    if (!told) { told = true; SortByQoLPlugin.Log.LogError("Filling a station failed: " + e); }
                    return true;
                }
            }
        }
    }
}
