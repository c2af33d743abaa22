/*
 * Multiplies the stack limit of every stackable item prefab by a factor from 1 to 10. The game's
 * own limit is recorded per prefab name so it can be reapplied at any factor and restored on
 * leaving. Harmony postfixes apply the limits when a world starts and when the local player
 * spawns, and restore them when the scene is destroyed. The host sends its setting over an RPC to
 * each connecting peer, and to all peers when it changes; a client adopts it and reapplies. While
 * inventories load, a saved stack that AddItem trimmed is put back to its saved count.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace SortByQoL;

// Stack limits are multiplied by StackTimes; on a client the host's setting wins once heard.
internal static class Stacks
{
    private const string Rpc = "SortByQoL_Stack";
    /// <summary>
    /// Apply does nothing while this is false.
    /// </summary>
    internal static bool Safe;
    // The running server's setting. Zero is not yet heard.
    private static int fromServer;

    /// <summary>
    /// True only on a client that has heard a value; the host always uses its own Setting.
    /// </summary>
    internal static bool ServerSet =>
        fromServer > 0 && ZNet.instance != null && !ZNet.instance.IsServer();

    /// <summary>
    /// The config value is clamped, so 0 or a negative gives 1 and 25 gives 10.
    /// </summary>
    private static int Setting =>
        Mathf.Clamp(SortByQoLPlugin.StackTimes.Value, 1, 10);

    private static int Times => ServerSet ? fromServer : Setting;
    // How many inventory loads are in progress, and whether a world has started.
    private static int loading;
    private static bool inWorld;

    /// <summary>
    /// Holds the original limit and the SharedData it came from, per prefab name, so a limit that
    /// is already raised is never multiplied again.
    /// </summary>
    private static readonly Dictionary<string, Own> own = new();

    private struct Own
    {
        internal int Limit;
        internal ItemDrop.ItemData.SharedData Shared;
    }

    // Limits are raised only once a world has started.
    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.Start))]
    internal static class WorldPatch
    {
        /// <summary>
        /// Runs after other postfixes on ZoneSystem.Start.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix()
        {
            inWorld = true;
            Apply();
        }
    }

    // Applied again when the local player spawns.
    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    internal static class SpawnPatch
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Player __instance)
        {
            // Spawns of other players are ignored.
            if (__instance == Player.m_localPlayer) Apply();
        }
    }

    // Leaving a world restores the game's own limits and forgets what was tracked.
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.OnDestroy))]
    internal static class LeavePatch
    {
        private static void Postfix()
        {
            Restore();
            Storage.Forget();
            Stations.All.Clear();
        }
    }

    // A new game forgets the previous server's setting until the host sends it again.
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Awake))]
    internal static class NewGamePatch
    {
        private static void Postfix() { fromServer = 0; }
    }

    // The host sends its setting to each new peer; a client registers to adopt it when heard.
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
    internal static class ConnectPatch
    {
        private static void Prefix(ZNet __instance, ZNetPeer peer)
        {
            // The host sends its clamped setting straight to the new peer. A client instead
            // registers a handler on that peer's RPC and clamps what arrives in the same way.
            if (__instance.IsServer()) { peer.m_rpc.Invoke(Rpc, Setting); return; }
            peer.m_rpc.Register<int>(Rpc, (ZRpc rpc, int times) =>
            {
                fromServer = Mathf.Clamp(times, 1, 10);
                Apply();
            });
        }
    }

    /// <summary>
    /// Reapplies locally. Only a host then pushes its new setting to every connected peer; a client
    /// that has heard the host keeps the host's factor through Times.
    /// </summary>
    internal static void Changed()
    {
        Apply();
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        foreach (ZNetPeer peer in ZNet.instance.GetConnectedPeers())
            peer.m_rpc.Invoke(Rpc, Setting);
    }

    private static void Apply()
    {
        // Skipped until it is enabled, a world has started and ObjectDB exists.
        if (!Safe || !inWorld || ObjectDB.instance == null) return;
        int times = Times;
        // Every item prefab, remembering the game's own limit the first time it is seen.
        foreach (GameObject prefab in ObjectDB.instance.m_items)
        {
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            ItemDrop.ItemData.SharedData data = drop.m_itemData.m_shared;
            // Only the first sighting records the limit. Later calls reuse it, so with a base of
            // 50, changing the factor from 3 to 2 gives 100, not 300.
            if (!own.TryGetValue(prefab.name, out Own value))
                own[prefab.name] = value = new Own { Limit = data.m_maxStackSize, Shared = data };
            // Unstackable items, with a limit of 1 or less, are never changed.
            if (value.Limit <= 1) continue;
            data.m_maxStackSize = value.Limit * times;
        }
        // Items lying in the world.
        foreach (ItemDrop drop in ItemDrop.s_instances)
        {
            if (drop == null) continue;
            // Each dropped item's shared data is also set, looked up by the name of its prefab.
            Set(drop.m_itemData, Utils.GetPrefabName(drop.gameObject));
        }
        // And what the player and the tracked chests hold.
        if (Player.m_localPlayer != null) Set(Player.m_localPlayer.GetInventory());
        foreach (Container chest in Moving.Chests)
        {
            if (chest == null) continue;
            Set(chest.GetInventory());
        }
    }

    private static void Set(Inventory inventory)
    {
        if (inventory == null) return;
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            // Items without a drop prefab have no name to look up and are left alone.
            if (item.m_dropPrefab == null) continue;
            Set(item, item.m_dropPrefab.name);
        }
    }

    private static void Set(ItemDrop.ItemData item, string prefab)
    {
        // Only prefabs that Apply's first loop has recorded are changed, for example 50 × 3 = 150.
        if (item == null || !own.TryGetValue(prefab, out Own value) || value.Limit <= 1) return;
        item.m_shared.m_maxStackSize = value.Limit * Times;
    }

    private static void Restore()
    {
        inWorld = false;
        foreach (Own value in own.Values)
            if (value.Shared != null && value.Limit > 1) value.Shared.m_maxStackSize = value.Limit;
        own.Clear();
    }

    // Counts the inventory loads in progress.
    [HarmonyPatch]
    internal static class LoadPatch
    {
        /// <summary>
        /// Every declared overload named Load is patched.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (MethodInfo method in AccessTools.GetDeclaredMethods(typeof(Inventory)))
                if (method.Name == nameof(Inventory.Load)) yield return method;
        }

        private static void Prefix() { loading++; }
        /// <summary>
        /// A finalizer runs even when Load throws, so the counter always comes back down.
        /// </summary>
        private static void Finalizer() { loading--; }
    }

    // While loading, AddItem may have trimmed a saved stack; the saved count is put back.
    [HarmonyPatch]
    internal static class ReadPatch
    {
        private static MethodBase TargetMethod()
        {
            foreach (MethodInfo method in AccessTools.GetDeclaredMethods(typeof(Inventory)))
            {
                ParameterInfo[] p = method.GetParameters();
                // Picks the AddItem overload by parameter types: int, int, then a Vector2i in
                // fourth place.
                if (method.Name == nameof(Inventory.AddItem) && p.Length > 3
                    && p[0].ParameterType == typeof(int) && p[1].ParameterType == typeof(int)
                    && p[3].ParameterType == typeof(Vector2i)) return method;
            }
            return null;
        }

        private static void Postfix(Inventory __instance, int prefabHash, int stack, Vector2i pos, bool __result)
        {
            // Acts only during a load and only when the item was added.
            if (loading <= 0 || !__result) return;
            ItemDrop.ItemData item = __instance.GetItemAt(pos.x, pos.y);
            if (item == null || item.m_dropPrefab == null
                || item.m_dropPrefab.name.GetStableHashCode() != prefabHash) return;
            // Put back only for stackable items that ended up smaller than saved. For example, a
            // saved stack of 180 now holding 100 becomes 180 again.
            if (item.m_shared.m_maxStackSize <= 1 || stack <= item.m_stack) return;
            item.m_stack = stack;
            // Weight is recalculated because the stack grew.
            __instance.UpdateTotalWeight();
        }
    }
}
