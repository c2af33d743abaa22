/*
 * Lets the local player use the alternate interaction on a fire, cooking station, smelter switch
 * or shield generator switch to move matching items from the inventory straight into it. Input
 * recognises the station and returns a closure for it. The Interact prefix calls that closure and,
 * if anything went in, shows a message and an animation and skips the game's own interaction.
 * Fuel, Ore, Food and ShieldFuel cap the amount by what the station can still take, as reported by
 * Stations, and hand the pulled stacks to StationShare. Any exception is logged once, and the
 * game's interaction then runs.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SortByQoL;

// Filling a station from the player's inventory with shift and use.
internal static class StationFill
{
    /// <summary>
    /// The outcome of one fill. A default value, with Count 0, means nothing went in.
    /// </summary>
    internal struct Put
    {
        internal int Count;
        internal string Name;
    }

    // What shift filling does with the piece being looked at, or null when it is no station.
    private static Func<Player, Put> Input(Component target)
    {
        if (target is Fireplace fire)
        {
            // A fire that cannot be refilled returns null and is not checked as a switch.
            if (!Stations.Fire(fire)) return null;
            return player => Fuel(player, fire.m_nview, StationShare.Kind.FireFuel,
                fire.m_fuelItem.m_itemData.m_shared.m_name, Stations.FireRoom(fire));
        }
        // A cooking station with no food switch is filled by using it directly. One that has such
        // a switch is reached through that switch further down.
        if (target is CookingStation spit && Stations.Oven(spit) && spit.m_addFoodSwitch == null)
            return player => Food(player, spit);
        if (!(target is Switch switchPiece)) return null;
        // A switch's station is found among its parents.
        Smelter smelter = switchPiece.GetComponentInParent<Smelter>();
        // Furnace rejects null, so a switch without a smelter parent moves on to the oven check.
        if (Stations.Furnace(smelter))
        {
            // The wood switch takes fuel and the ore switch takes ore. Any other switch on a
            // smelter falls through to the oven and shield checks.
            if (switchPiece == smelter.m_addWoodSwitch && smelter.m_fuelItem != null)
                return player => Fuel(player, smelter.m_nview, StationShare.Kind.FurnaceFuel,
                    smelter.m_fuelItem.m_itemData.m_shared.m_name, Stations.FurnaceFuelRoom(smelter));
            if (switchPiece == smelter.m_addOreSwitch) return player => Ore(player, smelter);
        }
        CookingStation oven = switchPiece.GetComponentInParent<CookingStation>();
        if (Stations.Oven(oven))
        {
            if (switchPiece == oven.m_addFuelSwitch && oven.m_fuelItem != null)
                return player => Fuel(player, oven.m_nview, StationShare.Kind.OvenFuel,
                    oven.m_fuelItem.m_itemData.m_shared.m_name, Stations.OvenFuelRoom(oven));
            if (switchPiece == oven.m_addFoodSwitch) return player => Food(player, oven);
        }
        ShieldGenerator shield = switchPiece.GetComponentInParent<ShieldGenerator>();
        // Only the fuel switch of a shield generator is handled.
        if (Stations.Shield(shield) && switchPiece == shield.m_addFuelSwitch)
            return player => ShieldFuel(player, shield);
        return null;
    }

    // As much of the fuel as the player carries, up to the room the station has left.
    private static Put Fuel(Player player, ZNetView view, StationShare.Kind kind,
        string name, int room)
    {
        // A furnace takes fuel only when it fits.
        if (kind == StationShare.Kind.FurnaceFuel && !StationShare.WoodFits(view)) return default;
        Inventory inventory = player.GetInventory();
        // Capped by both room and what is carried: room 6 with 10 carried moves 6. A room of zero
        // or less moves nothing.
        int count = Math.Min(room, inventory.CountItems(name));
        if (count <= 0) return default;
        // Items from a world level below the current one are not pulled. The count passed to Pull
        // is the same capped count that is reported back.
        StationShare.Give(view, kind, "", false,
            StationShare.Pull(inventory,
                i => i.m_shared.m_name == name && !(i.m_worldLevel < Game.m_worldLevel), count),
            inventory);
        return new Put { Count = count, Name = name };
    }

    private static Put ShieldFuel(Player player, ShieldGenerator shield)
    {
        // The first fuel kind the player carries.
        foreach (ItemDrop type in shield.m_fuelItems)
        {
            if (type == null) continue;
            string name = type.m_itemData.m_shared.m_name;
            // Only one fuel kind is used per press, even when several are carried.
            if (player.GetInventory().HaveItem(name)) 
                return Fuel(player, shield.m_nview, StationShare.Kind.ShieldFuel,
                    name, Stations.ShieldRoom(shield));
        }
        return default;
    }

    // What the game would add first, up to the room the smelter still has.
    private static Put Ore(Player player, Smelter smelter)
    {
        Inventory inventory = player.GetInventory();
        ItemDrop.ItemData item = smelter.FindCookableItem(inventory);
        int room = Stations.FurnaceOreRoom(smelter);
        // Nothing is sent when the smelter is full, when the item has no prefab, or when the
        // smelter refuses its prefab name.
        if (item == null || room <= 0 || item.m_dropPrefab == null
            || !smelter.IsItemAllowed(item.m_dropPrefab.name)) return default;
        string name = item.m_shared.m_name;
        string prefab = item.m_dropPrefab.name;
        int count = Send(smelter.m_nview, StationShare.Kind.FurnaceOre, inventory,
            name, prefab, room);
        // The animation the game's own switch starts on this side too.
        if (count > 0)
        {
            smelter.m_addedOreTime = Time.time;
            if (smelter.m_addOreAnimationDuration > 0f) smelter.SetAnimation(true);
        }
        return new Put { Count = count, Name = name };
    }

    // The first cookable item the player carries, into the free slots.
    private static Put Food(Player player, CookingStation oven)
    {
        // Not while something is done, and only with a lit fire where one is needed.
        if (oven.HaveDoneItem() || oven.m_requireFire && !oven.IsFireLit()) return default;
        Inventory inventory = player.GetInventory();
        ItemDrop.ItemData item = oven.FindCookableItem(inventory);
        // Room is counted in free slots, so three empty slots take up to three items of the chosen
        // kind.
        int room = Stations.OvenFoodRoom(oven);
        if (item == null || room <= 0 || item.m_dropPrefab == null
            || !oven.IsItemAllowed(item.m_dropPrefab.name)) return default;
        string name = item.m_shared.m_name;
        string prefab = item.m_dropPrefab.name;
        int count = Send(oven.m_nview, StationShare.Kind.OvenFood, inventory,
            name, prefab, room);
        return new Put { Count = count, Name = name };
    }

    // Pulls the matching stacks up to the room and gives them to the station, the cheated
    // ones apart from the others.
    private static int Send(ZNetView view, StationShare.Kind kind, Inventory inventory,
        string name, string prefab, int room)
    {
        // Matches on both display name and prefab name, skips lower world levels, and pulls at
        // most room items.
        List<ItemDrop.ItemData> pulled = StationShare.Pull(inventory,
            i => i.m_shared.m_name == name && i.m_dropPrefab != null
                && i.m_dropPrefab.name == prefab && !(i.m_worldLevel < Game.m_worldLevel),
            room);
        // Counted before grouping, so the total covers both groups.
        int count = pulled.Sum(i => i.m_stack);
        // Uses the cheated flag as the key. For example, 2 cheated and 3 normal items give two
        // Give calls and a count of 5.
        foreach (var group in pulled.GroupBy(i => i.m_cheated))
            StationShare.Give(view, kind, prefab, group.Key, group.ToList(), inventory);
        return count;
    }

    // Interact is where every interactable piece in the game is asked to do something.
    [HarmonyPatch(typeof(Player), nameof(Player.Interact))]
    internal static class Patch
    {
        /// <summary>
        /// Makes sure a failure is logged only once.
        /// </summary>
        private static bool told;

        private static bool Prefix(Player __instance, GameObject go, bool hold, bool alt)
        {
            try
            {
                // Only the local player's alternate interaction is taken over, and only with the
                // option on and outside attacks and dodges; everything else goes to the game.
                if (__instance != Player.m_localPlayer || !alt || !SortByQoLPlugin.ShiftFill.Value
                    || go == null || __instance.InAttack() || __instance.InDodge()) return true;
                // The interactable is searched among the parents of the object hit, so a child
                // collider still finds its station.
                Component target = go.GetComponentInParent<Interactable>() as Component;
                Func<Player, Put> fill = target != null ? Input(target) : null;
                if (fill == null) return true;
                // A held press is swallowed without filling, so only the first press fills and
                // holding triggers no game action.
                if (hold) return false;
                Put put = fill(__instance);
                // Nothing was put in: the game's own interaction runs instead.
                if (put.Count <= 0) return true;
                // The message is a localization token followed by the item name and the count.
                __instance.Message(MessageHud.MessageType.Center, "$msg_added " + put.Name + " x" + put.Count);
                __instance.DoInteractAnimation(target.gameObject);
                return false;
            }
            catch (Exception e)
            {
                if (!told)
                {
                    told = true;
                    SortByQoLPlugin.Log.LogError("Filling a station failed: " + e);
                }
                // Returning true lets the game handle the interaction as usual.
                return true;
            }
        }
    }
}
