/*
 * Implements sorting, quick-stacking, restocking, store-all and take-all between the local
 * player's inventory and containers. Harmony patches record every networked container in a shared
 * set as it wakes and register a sort RPC on it. They also replace the game's take-all for
 * ordinary chests and send granted stack requests into QuickStack. Chest lookups filter that set
 * by distance, access and in-use state and return the nearest first. Item moves go through Put and
 * Take, which act locally when this client owns the chest or claims it, and hand off to ChestShare
 * when another client owns it and ChestShare is active. Every action first calls Ready, and
 * player-side actions leave row 0 and favourites where they are.
 */
using HarmonyLib;
using SortByQoL.Chest;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SortByQoL
{
    internal static class Moving
    {
        /// <summary>
        /// Each container's network view registers this RPC name, so a client that does not own a
        /// chest can ask the owner to sort it.
        /// </summary>
        private const string SortRpc = "SortByQoL_Sort";

        private static bool Shown(Inventory inventory, Vector2i pos)
        {
            // True only for positions inside the inventory grid; items stored outside these bounds
            // are never moved or sorted.
            return pos.x >= 0 && pos.y >= 0 && pos.x < inventory.GetWidth() && pos.y < inventory.GetHeight();
        }

        private static bool InReach(Inventory inventory, Vector2i pos)
        {
            // The player's cells that moves may touch: inside the grid, not in row 0 and not an
            // Equipment and Quick Slots slot.
            return Shown(inventory, pos) && pos.y >= 1 && !Eqqs.IsSlot(inventory, pos);
        }

        private static bool Free(Inventory inventory, ItemDrop.ItemData item)
        {
            // A player item may be moved only from a cell in reach and when it is not marked as a
            // favourite.
            return InReach(inventory, item.m_gridPos) && !Marks.IsFavourite(item);
        }

        private static int SlotOrder(ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            // Puts higher rows first and then goes left to right, so (0,2) comes before (3,2),
            // which comes before (0,1); the free-slot walk in SortInventory fills slots in this
            // same order.
            var row = b.m_gridPos.y.CompareTo(a.m_gridPos.y);
            return row != 0 ? row : a.m_gridPos.x.CompareTo(b.m_gridPos.x);
        }

        private static List<ItemDrop.ItemData> InOrder(IEnumerable<ItemDrop.ItemData> items)
        {
            // Copying into a new list lets callers add or remove items in the source inventory
            // while they walk the result.
            var list = items.ToList();
            list.Sort(SlotOrder);
            return list;
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnTakeAll))]
        internal static class TakeAllPatch
        {
            /// <summary>
            /// Returning true lets the game's own take-all run, which happens for tombstones and
            /// for chests that another client owns while ChestShare is active; returning false
            /// skips it.
            /// </summary>
            private static bool Prefix(InventoryGui __instance)
            {
                var box = __instance.m_currentContainer;
                if (box == null || box.GetInventory() == null || box.GetComponent<TombStone>() != null || box.GetComponentInParent<TombStone>() != null)
                {
                    return true;
                }
                if (!Owned(box) && ChestShare.Active && box.m_nview.HasOwner())
                {
                    return true;
                }
                if (!Ready())
                {
                    return false;
                }
                var mine = Player.m_localPlayer.GetInventory();
                foreach (var item in InOrder(box.GetInventory().GetAllItems()))
                {
                    // The chest removes an item only after the bag has accepted it, so anything
                    // that does not fit stays in the chest.
                    if (mine.AddItem(item))
                    {
                        box.GetInventory().RemoveItem(item);
                    }
                }
                mine.Changed(false, false);
                box.GetInventory().Changed(false, false);
                return false;
            }
        }

        [HarmonyPatch(typeof(Container), nameof(Container.RPC_StackResponse))]
        internal static class HoldStackPatch
        {
            /// <summary>
            /// Always returns false, so the game's response handler never runs; a granted request
            /// quick-stacks into this one container only.
            /// </summary>
            private static bool Prefix(Container __instance, bool granted)
            {
                if (Player.m_localPlayer == null)
                {
                    return false;
                }
                if (granted)
                {
                    QuickStack(__instance);
                }
                else
                {
                    Texts.Say("$msg_inuse");
                }
                return false;
            }
        }

        /// <summary>
        /// Holds every container woken with a network view and ZDO. Destroyed ones compare equal to
        /// null in Unity and are pruned lazily by RemoveWhere before each scan.
        /// </summary>
        private static readonly HashSet<Container> chests = new HashSet<Container>();

        [HarmonyPatch(typeof(Container), nameof(Container.Awake))]
        internal static class ChestPatch
        {
            private static void Postfix(Container __instance)
            {
                if (__instance.m_nview == null || __instance.m_nview.GetZDO() == null)
                {
                    return;
                }
                chests.Add(__instance);
                var box = __instance;
                ChestFilter.Attach(box);
                Autofill.Attach(box);
                Storage.Attach(box);
                // Unregistering first keeps a single sort handler on the view if Awake runs again
                // for the same object.
                box.m_nview.Unregister(SortRpc);
                box.m_nview.Register(SortRpc, (long sender) =>
                {
                    // Only the owning client sorts, so a request sent by SortChest takes effect on
                    // whichever peer holds the chest.
                    if (box.m_nview.IsOwner() && box.GetInventory() != null)
                    {
                        SortInventory(box.GetInventory(), false);
                    }
                });
            }
        }

        internal static IEnumerable<Container> Chests => chests;

        internal static List<Container> ForMaterials(Player player, float range)
        {
            var found = new List<Container>();
            // Returns an empty list when there is no player, the range is zero or below, or nearby
            // chests are not allowed.
            if (player == null || range <= 0 || !NearbyAllowed)
            {
                return found;
            }
            chests.RemoveWhere(c => c == null);
            var playerId = player.GetPlayerID();
            var open = Open;
            foreach (var chest in chests)
            {
                if (Vector3.Distance(player.transform.position, chest.transform.position) >= range || !Usable(chest, playerId))
                {
                    continue;
                }
                // Because && binds tighter than ||, a chest qualifies either when it is the open
                // chest and this client owns it, or when no one is using it. The in-use test here
                // applies even when ChestShare is active, unlike in Usable.
                if (chest == open && chest.m_nview.IsOwner() || !chest.IsInUse() && (chest.m_wagon == null || !chest.m_wagon.InUse()) && chest.m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) != 1)
                {
                    found.Add(chest);
                }
            }
            return found.OrderBy(b => Vector3.Distance(player.transform.position, b.transform.position)).ToList();
        }

        private static bool Owned(Container box)
        {
            // A container without a network view counts as owned and is changed directly.
            return box.m_nview == null || box.m_nview.IsOwner();
        }

        private static bool SinglePlayer()
        {
            // True only for a local, non-dedicated, non-open, non-public server that has no
            // connected peers.
            return ZNet.instance != null && !ZNet.m_openServer && !ZNet.m_publicServer && ZNet.instance.IsServer() && !ZNet.instance.IsDedicated() && ZNet.instance.GetConnectedPeers().Count == 0;
        }

        private static bool Usable(Container box, long playerId)
        {
            var view = box.m_nview;
            if (view == null || !view.IsValid() || !view.HasOwner() || box.GetInventory() == null)
            {
                return false;
            }
            // Rejects player inventories, tombstones, chests the player lacks access to, chests
            // inside a guard-stone area the player cannot use, and placed pieces that no player
            // built.
            if (view.GetComponent<Player>() != null || view.GetComponent<TombStone>() != null || box.GetComponent<TombStone>() != null || !box.CheckAccess(playerId) || (box.m_checkGuardStone && !PrivateArea.CheckAccess(box.transform.position, 0, false, false)) || box.m_piece != null && !box.m_piece.IsPlacedByPlayer())
            {
                return false;
            }
            // With ChestShare active, the in-use state is ignored because transfers to remotely
            // owned chests go through ChestShare. Otherwise the chest must be idle in every in-use
            // check.
            return ChestShare.Active || (!box.IsInUse() && (box.m_wagon == null || !box.m_wagon.InUse()) && view.GetZDO().GetInt(ZDOVars.s_inUse, 0) != 1);
        }

        internal static bool NearbyAllowed => ChestShare.Active || SinglePlayer();

        private static List<Container> Nearby(Player player, Container open)
        {
            var found = new List<Container>();
            if (!NearbyAllowed)
            {
                return found;
            }
            // Range comes from the plugin configuration; a value of zero or below disables the
            // scan.
            var range = SortByQoLPlugin.NearbyRange.Value;
            if (range <= 0)
            {
                return found;
            }
            chests.RemoveWhere(c => c == null);
            var playerId = player.GetPlayerID();
            foreach (var chest in chests)
            {
                // The chest passed as open is left out, which keeps it from appearing twice when a
                // caller adds it separately.
                if (chest != open && Vector3.Distance(player.transform.position, chest.transform.position) < range && Usable(chest, playerId))
                {
                    found.Add(chest);
                }
            }
            return found.OrderBy(b => Vector3.Distance(player.transform.position, b.transform.position)).ToList();
        }

        private static bool Put(Container box, Inventory from, ItemDrop.ItemData item)
        {
            if (!Owned(box))
            {
                if (ChestShare.Active && box.m_nview.HasOwner())
                {
                    // A chest that another client owns is handed to ChestShare.Send, and its
                    // result is returned. With no owner, or with ChestShare inactive, this client
                    // claims ownership and moves the item itself.
                    return ChestShare.Send(box, from, item);
                }
                box.m_nview.ClaimOwnership();
            }
            box.GetInventory().MoveItemToThis(from, item);
            // Success means the whole item left the source; a partial stack move returns false,
            // and the remainder stays in the source.
            return !from.ContainsItem(item);
        }

        private static int Take(Container box, Inventory to, ItemDrop.ItemData item, int amount, Vector2i pos)
        {
            if (!Owned(box))
            {
                if (ChestShare.Active && box.m_nview.HasOwner())
                {
                    // The shared path reports either the full amount or 0. The local path always
                    // reports the requested amount, and the caller adds it to its running stack
                    // count.
                    return ChestShare.Fetch(box, to, item, amount, pos) ? amount : 0;
                }
                box.m_nview.ClaimOwnership();
            }
            // The item is placed at pos, which Restock sets to the slot of the stack being topped
            // up.
            to.MoveItemToThis(box.GetInventory(), item, amount, pos.x, pos.y);
            return amount;
        }

        private static bool Ready()
        {
            var player = Player.m_localPlayer;
            if (player == null || player.IsTeleporting() || InventoryGui.instance == null)
            {
                return false;
            }
            // Clears any item held on the cursor before the inventory changes.
            InventoryGui.instance.SetupDragItem(null, null, 1);
            return true;
        }

        private static Container Open => InventoryGui.instance == null ? null : InventoryGui.instance.m_currentContainer;

        internal static void QuickStack(Container only = null)
        {
            if (!Ready())
            {
                return;
            }
            var player = Player.m_localPlayer;
            var mine = player.GetInventory();
            // An explicit container wins, then the open chest, and then every usable chest nearby,
            // nearest first.
            var focus = only == null ? Open : only;
            var boxes = focus != null ? new List<Container> { focus } : Nearby(player, null);
            // Stackable free items always qualify. A non-stackable item qualifies only when it is
            // not equipped and at least one target chest has a filter that accepts it.
            var items = InOrder(mine.GetAllItems().Where(i => Free(mine, i) && (i.m_shared.m_maxStackSize > 1 || !i.m_equipped && boxes.Any(b => ChestFilter.IsOn(b) && ChestFilter.Allows(b, i))))).ToList();
            if (items.Count == 0)
            {
                Texts.Say(Texts.NothingToStack);
                return;
            }
            var moved = 0;
            foreach (var box in boxes)
            {
                if (box.GetInventory() == null)
                {
                    continue;
                }
                var filtered = ChestFilter.IsOn(box);
                // Names are taken once per chest before anything moves, so an unfiltered chest
                // takes only stackable items it already held.
                var names = new HashSet<string>(box.GetInventory().GetAllItems().Select(i => i.m_shared.m_name));
                for (var a = 0; a < items.Count; a++)
                {
                    var hit = filtered ? ChestFilter.Allows(box, items[a]) : items[a].m_shared.m_maxStackSize > 1 && names.Contains(items[a].m_shared.m_name);
                    if (!hit || !Put(box, mine, items[a]))
                    {
                        continue;
                    }
                    // A fully moved item leaves the list, so later chests skip it, and a-- keeps
                    // the loop on the next item. Partly moved items stay and can go to the next
                    // chest.
                    items.RemoveAt(a--);
                    moved++;
                }
            }
            mine.Changed(false, false);
            Texts.Say(Texts.Stacked(moved));
        }

        internal static void Restock()
        {
            if (!Ready())
            {
                return;
            }
            var player = Player.m_localPlayer;
            var mine = player.GetInventory();
            // Only partial ammo and consumable stacks in cells in reach without custom data are
            // topped up. Unlike QuickStack, favourites are not excluded.
            var items = InOrder(mine.GetAllItems().Where(i => InReach(mine, i.m_gridPos) && i.m_stack < i.m_shared.m_maxStackSize && (i.m_customData == null || i.m_customData.Count == 0) && (i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo || i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable))).ToList();
            if (items.Count == 0)
            {
                Texts.Say(Texts.NothingToRestock);
                return;
            }
            var open = Open;
            var boxes = open != null ? new List<Container> { open } : Nearby(player, null);
            var full = 0;
            var partial = 0;
            foreach (var item in items)
            {
                var before = item.m_stack;
                var stack = before;
                var max = item.m_shared.m_maxStackSize;
                foreach (var box in boxes)
                {
                    if (stack >= max)
                    {
                        // The chest loop ends early once the stack is full, and also at the first
                        // chest that has no inventory.
                        break;
                    }
                    if (box.GetInventory() == null)
                    {
                        break;
                    }
                    var available = box.GetInventory().GetAllItems();
                    // Walks the chest items from the end, and the count check skips indexes past
                    // the current list length in case the list has shrunk while taking.
                    for (var a = available.Count - 1; a >= 0 && stack < max; a--)
                    {
                        if (a >= available.Count || available[a].m_shared.m_name != item.m_shared.m_name || available[a].m_quality != item.m_quality || available[a].m_customData != null && available[a].m_customData.Count > 0)
                        {
                            continue;
                        }
                        // With a maximum of 50 and a stack of 30, a chest holding 12 then 15 gives
                        // 12 (making 42) and then min(8, 15) = 8, reaching 50.
                        var take = Math.Min(max - stack, available[a].m_stack);
                        if (take > 0)
                        {
                            stack += Take(box, mine, available[a], take, item.m_gridPos);
                        }
                    }
                }
                if (stack >= max)
                {
                    full++;
                }
                else if (stack > before)
                {
                    partial++;
                }
            }
            mine.Changed(false, false);
            // All stacks full gives the full message, none gained gives the none message, and
            // anything else reports full plus partial stacks out of the total.
            if (full == items.Count)
            {
                Texts.Say(Texts.RestockFull(items.Count));
            }
            else if (full == 0 && partial == 0)
            {
                Texts.Say(Texts.RestockNone(items.Count));
            }
            else
            {
                Texts.Say(Texts.RestockPartial(full + partial, items.Count));
            }
        }

        internal static void StoreAll()
        {
            var box = Open;
            if (box == null || !Ready())
            {
                return;
            }
            var mine = Player.m_localPlayer.GetInventory();
            // Moves every free, unequipped item in slot order; Put's result is ignored, so items
            // that do not fit stay in the bag.
            foreach (var item in InOrder(mine.GetAllItems().Where(i => Free(mine, i) && !i.m_equipped)))
            {
                Put(box, mine, item);
            }
            mine.Changed(false, false);
        }

        internal static void Sort()
        {
            if (Open != null)
            {
                SortChest();
            }
            else
            {
                SortPlayer();
            }
        }

        internal static void SortPlayer()
        {
            if (!Ready())
            {
                return;
            }
            SortInventory(Player.m_localPlayer.GetInventory(), true);
        }

        internal static void SortChest()
        {
            var box = Open;
            if (box == null || box.GetInventory() == null || !Ready())
            {
                return;
            }
            if (Owned(box))
            {
                SortInventory(box.GetInventory(), false);
                return;
            }
            // When another client owns the chest, the sort runs there through SortRpc instead of
            // here.
            box.m_nview.InvokeRPC(SortRpc);
        }

        /// <summary>
        /// Indexed by the item type's integer value. Lower values sort earlier, and types that
        /// share a value are ordered together by name.
        /// </summary>
        private static readonly int[] TypeToCategory = {
            0,
            2,
            4,
            7,
            7,
            8,
            10,
            10,
            0,
            6,
            0,
            10,
            10,
            1,
            7,
            7,
            0,
            10,
            9,
            7,
            7,
            3,
            7,
            5
        };

        private static int Category(ItemDrop.ItemData item)
        {
            var type = (int)item.m_shared.m_itemType;
            // A type outside the table uses its own integer value as its category.
            return type >= 0 && type < TypeToCategory.Length ? TypeToCategory[type] : type;
        }

        private static int Compare(ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            // Orders by category, then by ordinal name, then by higher quality first, then by
            // larger stack first.
            var order = Category(a).CompareTo(Category(b));
            if (order == 0)
            {
                order = string.CompareOrdinal(a.m_shared.m_name, b.m_shared.m_name);
            }
            if (order == 0)
            {
                order = b.m_quality.CompareTo(a.m_quality);
            }
            if (order == 0)
            {
                order = b.m_stack.CompareTo(a.m_stack);
            }
            return order;
        }

        private static void SortInventory(Inventory inventory, bool player)
        {
            // Player sorting leaves row 0 and favourites in place; chest sorting takes every item
            // inside the grid.
            var items = inventory.GetAllItems().Where(i => Shown(inventory, i.m_gridPos) && (!player || Free(inventory, i))).ToList();
            Join(items, inventory);
            items.Sort(Compare);
            // Slots held by items that are not sorted stay occupied and are left out of the free
            // list, and so are the player's cells out of reach and favourite slots.
            var kept = new HashSet<Vector2i>(inventory.GetAllItems().Where(i => !items.Contains(i)).Select(i => i.m_gridPos));
            var free = new List<Vector2i>();
            // Fills slots from the bottom row upward and left to right. In an 8-wide, 4-tall
            // chest, item 0 goes to (0,3) and item 8 goes to (0,2).
            for (var row = inventory.GetHeight() - 1; row >= (player ? 1 : 0); row--)
            {
                for (var col = 0; col < inventory.GetWidth(); col++)
                {
                    var pos = new Vector2i(col, row);
                    if (!kept.Contains(pos) && (!player || InReach(inventory, pos) && !Marks.IsFavouriteSlot(pos)))
                    {
                        free.Add(pos);
                    }
                }
            }
            if (free.Count < items.Count)
            {
                // If there are too few slots, no positions change. Join has already run by then,
                // so merged stacks stay merged.
                return;
            }
            for (var a = 0; a < items.Count; a++)
            {
                items[a].m_gridPos = free[a];
            }
            inventory.Changed(false, false);
        }

        private static void Join(List<ItemDrop.ItemData> items, Inventory inventory)
        {
            // Groups partial stacks without custom data by name, quality and world level; only
            // groups of two or more are merged.
            var groups = items.Where(i => i.m_stack < i.m_shared.m_maxStackSize && (i.m_customData == null || i.m_customData.Count == 0)).GroupBy(i => i.m_shared.m_name + "/" + i.m_quality + "/" + i.m_worldLevel).Select(g => g.ToList()).Where(g => g.Count > 1).ToList();
            foreach (var group in groups)
            {
                // Refills the group in list order up to the maximum. With a maximum of 50 and
                // stacks of 30, 40 and 10, the total of 80 becomes 50 and 30, and the third stack
                // is emptied and removed from both the list and the inventory.
                var total = group.Sum(i => i.m_stack);
                var max = group[0].m_shared.m_maxStackSize;
                foreach (var item in group)
                {
                    if (total <= 0)
                    {
                        item.m_stack = 0;
                        items.Remove(item);
                        inventory.RemoveItem(item);
                        continue;
                    }
                    item.m_stack = Math.Min(max, total);
                    total -= item.m_stack;
                }
            }
        }
    }
}
