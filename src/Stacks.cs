/*
 * Multiplies item stack limits, follows the host's multiplier on clients, and splits stacks left
 * over the limit. Apply raises each stackable prefab's shared limit from the value recorded the
 * first time that prefab is seen, and Restore puts those values back when the world closes. Fit
 * cuts over-limit stacks into pieces placed in free cells or dropped nearby, but only for players
 * whose save carries the marker written while the multiplier was above 1. Harmony patches drive
 * it: world start and spawn raise limits, opening an inventory splits stacks, connecting exchanges
 * the multiplier, and inventory loading keeps saved oversize stacks whole.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using ObriNia;
using UnityEngine;

namespace SortByQoL
{
    // The bigger stacks option, and knowing if the host runs it too.

    internal static class Stacks
    {
        /// <summary>
        /// RPC name through which the server sends its multiplier to peers.
        /// </summary>
        private const string Rpc = "SortByQoL_Stack";

        /// <summary>
        /// Gate for Apply and for both Fit methods; while it is false they do nothing.
        /// </summary>
        internal static bool Safe;

        // From the server: 0 not heard, otherwise the multiplier it runs.
        private static int fromServer;

        // The game is loading a saved inventory.
        private static int loading;
        /// <summary>
        /// inWorld is set at world start and cleared by Restore; raised records that the limits are
        /// currently multiplied.
        /// </summary>
        private static bool inWorld;
        private static bool raised;

        // On the player's save, set while bigger stacks are on, so only such players get their stacks split.
        private const string Used = "SortByQoL_bigStacks";

        /// <summary>
        /// True only on a client that has heard from the server; the server itself always uses its
        /// own setting.
        /// </summary>
        internal static bool ServerSet => fromServer > 0 && ZNet.instance != null && !ZNet.instance.IsServer();

        /// <summary>
        /// The configured multiplier clamped to 1..10 (25 becomes 10), or 1 when the option is off
        /// or Conflicts.Stacks is set.
        /// </summary>
        private static int Setting => SortByQoLPlugin.StacksOn.Value && !Conflicts.Stacks
            ? Mathf.Clamp(SortByQoLPlugin.StackTimes.Value, 1, 10) : 1;

        private static int Times => ServerSet ? fromServer : Setting;

        // Where each one stood, so turning it off sets it right.
        private struct Own { internal int Limit; internal ItemDrop.ItemData.SharedData Shared; }
        /// <summary>
        /// Keyed by prefab name, it keeps the first limit seen so that repeated Apply calls
        /// multiply the original and never compound: 50 at x3 stays 150, not 450.
        /// </summary>
        private static readonly Dictionary<string, Own> own = new Dictionary<string, Own>();

        private static void Apply()
        {
            if (!Safe || !inWorld || ObjectDB.instance == null) return;
            var times = Times;
            // Nothing needs doing when no multiplier is wanted and none was applied; when the
            // multiplier drops to 1 after being raised, the loop runs once with times 1 and writes
            // the recorded limits back.
            if (times <= 1 && !raised) return;
            raised = times > 1;

            foreach (var go in ObjectDB.instance.m_items)
            {
                var drop = go != null ? go.GetComponent<ItemDrop>() : null;
                if (drop == null) continue;
                var shared = drop.m_itemData.m_shared;

                if (!own.TryGetValue(go.name, out var was))
                    own[go.name] = was = new Own { Limit = shared.m_maxStackSize, Shared = shared };
                // Limits of 1 are left alone, so unstackable items never become stackable.
                if (was.Limit > 1) shared.m_maxStackSize = was.Limit * times;
            }

            // Items already in the world, the player's and those of every tracked container are set too.
            foreach (var item in ItemDrop.s_instances)
                if (item != null) Set(item.m_itemData, Utils.GetPrefabName(item.gameObject));
            if (Player.m_localPlayer != null) Set(Player.m_localPlayer.GetInventory());
            foreach (var chest in Moving.Chests) if (chest != null) Set(chest.GetInventory());
        }

        private static void Set(Inventory inventory)
        {
            if (inventory == null) return;
            foreach (var item in inventory.GetAllItems())
                if (item.m_dropPrefab != null) Set(item, item.m_dropPrefab.name);
        }

        private static void Set(ItemDrop.ItemData item, string prefab)
        {
            // Only stackable prefabs already recorded by Apply are touched, and each gets its
            // recorded limit times the current multiplier.
            if (item != null && own.TryGetValue(prefab, out var was) && was.Limit > 1)
                item.m_shared.m_maxStackSize = was.Limit * Times;
        }

        private static void Restore()
        {
            inWorld = false;
            // Originals are written back only if they were raised, and own is emptied so the next
            // world records its limits fresh.
            if (raised) foreach (var was in own.Values) if (was.Shared != null && was.Limit > 1) was.Shared.m_maxStackSize = was.Limit;
            raised = false;
            own.Clear();
        }

        // Stacks still above the limit are split up.
        private static void Fit()
        {
            var player = Player.m_localPlayer;
            if (!Safe || !inWorld || player == null) return;

            // The save marker persists, so stacks left over from a bigger limit are still split
            // after the multiplier returns to 1.
            if (Times > 1) player.m_customData[Used] = "1";

            // New pieces never go into row 0 of the player's bag, and the drop spot is one unit
            // ahead of the player and one unit up.
            Fit(player, player.GetInventory(), 1, player.transform.position + player.transform.forward + Vector3.up);
        }

        // Player and containers alike; a piece that finds no room is dropped at the given spot.
        private static void Fit(Player player, Inventory inventory, int firstRow, Vector3 ground)
        {
            // Containers are also gated by the local player's marker, not by anything stored on
            // the container.
            if (inventory == null || !player.m_customData.ContainsKey(Used)) return;

            List<ItemDrop.ItemData> over = null;
            // Over-limit items are collected first, because new pieces are added to this same item
            // list during splitting.
            foreach (var item in inventory.GetAllItems())
                if (item.m_shared.m_maxStackSize > 1 && item.m_stack > item.m_shared.m_maxStackSize && item.m_dropPrefab != null)
                    (over ?? (over = new List<ItemDrop.ItemData>())).Add(item);
            if (over == null) return;

            foreach (var item in over)
            {
                var limit = item.m_shared.m_maxStackSize;
                // Each pass takes at most one limit's worth: limit 50 and stack 130 give a piece
                // of 50 leaving 80, then a piece of 30 leaving 50, which ends the loop.
                while (item.m_stack > limit)
                {
                    var piece = item.Clone();
                    piece.m_stack = Mathf.Min(limit, item.m_stack - limit);
                    // A copy of an equipped item must not also count as equipped.
                    piece.m_equipped = false;
                    item.m_stack -= piece.m_stack;

                    // A piece with no free cell is dropped on the ground at the given spot rather
                    // than lost.
                    if (Empty(inventory, firstRow, out var cell))
                    {
                        piece.m_gridPos = cell;
                        inventory.GetAllItems().Add(piece);
                    }
                    else ItemDrop.DropItem(piece, piece.m_stack, ground, Quaternion.identity);
                }
            }

            // One Changed call covers all the splits.
            inventory.Changed();
        }

        // From the back end, so a user's own order of the bag is not turned around, and no spot reserved for equipment is used.
        private static bool Empty(Inventory inventory, int firstRow, out Vector2i cell)
        {
            // Rows are scanned from the last one up to firstRow, left to right within each row;
            // when no cell is free, the out value is (-1, -1).
            for (var y = inventory.GetHeight() - 1; y >= firstRow; y--)
                for (var x = 0; x < inventory.GetWidth(); x++)
                {
                    cell = new Vector2i(x, y);
                    if (inventory.GetItemAt(x, y) == null && !Eqqs.IsSlot(inventory, cell)) return true;
                }
            cell = new Vector2i(-1, -1);
            return false;
        }

        /// <summary>
        /// Called when a setting changes: limits and stacks are updated locally, and a server then
        /// pushes its setting to every connected peer.
        /// </summary>
        internal static void Changed()
        {
            Apply();
            Fit();
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // Setting is sent rather than Times, and on the server the two are equal because
            // ServerSet is false there.
            foreach (var peer in ZNet.instance.GetConnectedPeers()) peer.m_rpc.Invoke(Rpc, Setting);
        }

        // With the inventory open, stacks above the limit in the bag and in an owned container are split.
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateContainer))]
        internal static class OpenPatch
        {
            private static void Postfix(InventoryGui __instance, Player player)
            {
                // Runs only for the local player with the inventory screen showing, and not while
                // an item is held on the cursor.
                if (player == null || player != Player.m_localPlayer || !InventoryGui.IsVisible() || __instance.m_dragItem != null) return;

                // Any failure is logged as a warning instead of breaking the inventory update.
                try
                {
                    Fit();

                    var container = __instance.m_currentContainer;
                    // Only containers this client owns, and that are not tombstones, have their
                    // stacks split.
                    if (!Safe || !inWorld || container == null || !container.IsOwner() || container.GetComponent<TombStone>() != null) return;
                    // Pieces drop 1.2 units from the container on the player's side, measured
                    // flat; when the player is within 0.1 units of it horizontally, forward is
                    // used instead of a zero direction.
                    var side = (player.transform.position - container.transform.position) with { y = 0f };
                    Fit(player, container.GetInventory(), 0, container.transform.position + (side.sqrMagnitude > 0.01f ? side.normalized : Vector3.forward) * 1.2f + Vector3.up);
                }
                catch (Exception e) { SortByQoLPlugin.Log.Warn("sbq.split", "A big stack could not be split: " + e); }
            }
        }

        // Once the world is up, the limits are raised.
        [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.Start))]
        internal static class WorldPatch
        {
            /// <summary>
            /// Runs after the other postfixes on ZoneSystem.Start.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix()
            {
                inWorld = true;
                Apply();
            }
        }

        // When the local player spawns, the limits are set and stacks fitted again.
        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        internal static class SpawnPatch
        {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Player __instance)
            {
                // Spawns of other players are ignored.
                if (__instance != Player.m_localPlayer) return;
                Apply();
                Fit();
            }
        }

        // Leaving the world puts the real limits back.
        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.OnDestroy))]
        internal static class LeavePatch
        {
            private static void Postfix()
            {
                // Restore runs on leaving so that own is rebuilt from real limits in the next
                // world; the other two calls empty caches kept by other classes.
                Restore();
                Storage.Forget();
                Stations.All.Clear();
            }
        }

        // A new world, or the server changed after a session spent connected somewhere else.
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Awake))]
        internal static class NewGamePatch
        {
            /// <summary>
            /// Clearing the server's value makes a new session use the local setting until its
            /// server answers.
            /// </summary>
            private static void Postfix() => fromServer = 0;
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
        internal static class ConnectPatch
        {
            /// <summary>
            /// On the server, the new peer is sent the current setting; on a client, the handler is
            /// registered before the game's own connection handling runs.
            /// </summary>
            private static void Prefix(ZNet __instance, ZNetPeer peer)
            {
                if (__instance.IsServer())
                {
                    peer.m_rpc.Invoke(Rpc, Setting);
                    return;
                }

                peer.m_rpc.Register<int>(Rpc, (_, times) =>
                {
                    // The server's value is clamped like the local one, so 0 becomes 1 and still
                    // counts as heard, which makes ServerSet true.
                    fromServer = Mathf.Clamp(times, 1, 10);
                    Apply();
                    Fit();
                });
            }
        }

        // Counts while an inventory is being loaded.
        [HarmonyPatch]
        internal static class LoadPatch
        {
            private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
            {
                foreach (var method in AccessTools.GetDeclaredMethods(typeof(Inventory)))
                    if (method.Name == "Load") yield return method;
            }

            /// <summary>
            /// A counter rather than a flag, so overlapping loads still read as loading until all
            /// of them end; the finalizer also runs when Load throws.
            /// </summary>
            private static void Prefix() => loading++;
            private static void Finalizer() => loading--;
        }

        [HarmonyPatch]
        internal static class ReadPatch
        {
            /// <summary>
            /// Picks the first AddItem overload whose first two parameters are int and whose fourth
            /// is Vector2i, matching the Postfix parameters.
            /// </summary>
            private static MethodBase TargetMethod()
            {
                foreach (var method in AccessTools.GetDeclaredMethods(typeof(Inventory)))
                {
                    var p = method.GetParameters();
                    if (method.Name == "AddItem" && p.Length > 3 && p[0].ParameterType == typeof(int) && p[1].ParameterType == typeof(int) && p[3].ParameterType == typeof(Vector2i))
                        return method;
                }
                return null;
            }

            private static void Postfix(Inventory __instance, int prefabHash, int stack, Vector2i pos, bool __result)
            {
                // Acts only during a load, and only when the item was actually placed.
                if (loading <= 0 || !__result) return;
                var item = __instance.GetItemAt(pos.x, pos.y);
                // The item in that cell must come from the prefab being loaded, so an unrelated
                // item there is left unchanged.
                if (item == null || item.m_dropPrefab == null || item.m_dropPrefab.name.GetStableHashCode() != prefabHash) return;

                // A stack saved above the limit is kept whole rather than cut back.
                if (item.m_shared.m_maxStackSize <= 1 || stack <= item.m_stack) return;
                // For example, a stack saved as 150 with 50 placed becomes 150 and the weight is
                // recomputed; a later Fit splits it if the marker is set.
                item.m_stack = stack;
                __instance.UpdateTotalWeight();
            }
        }
    }
}
