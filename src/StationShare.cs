/*
 * Fills fires, furnaces, ovens and shield generators with items from an inventory by asking the
 * peer that owns the station to add them one at a time. Pull removes the load from the inventory.
 * Give records it in the waiting table under a fresh id and sends an Ask RPC to the owner, who
 * adds items until the station is full and replies with how many it kept. Answered hands the
 * unkept rest to Back, which puts it in the source inventory or drops it at the station; Tick does
 * the same for the whole load once the wait is over and the station is lost or its owner has
 * changed. The RPCs are registered on each game start, which also empties the table.
 */
using System.Collections.Generic;
using System.Linq;
using SortByQoL.Chest;
using HarmonyLib;
using UnityEngine;

namespace SortByQoL
{
    // Filling a station asks its current owner instead: that client adds the
    // items as a chest handover already does.
    internal static class StationShare
    {
        /// <summary>
        /// Picks which component is checked and which add RPC is used; it travels as an int, so the
        /// member order must be the same on both peers.
        /// </summary>
        internal enum Kind
        {
            FireFuel,
            FurnaceFuel,
            FurnaceOre,
            OvenFuel,
            OvenFood,
            ShieldFuel,
        }

        private const string Ask = "SortByQoL_StationPut";
        private const string Answer = "SortByQoL_StationDone";
        /// <summary>
        /// Seconds after sending before Tick looks at the station's owner at all.
        /// </summary>
        private const float Wait = 10f;

        /// <summary>
        /// One unanswered send: the items already removed from From, where to return them, and the
        /// station and owner it went to, so Tick can tell when no answer can come.
        /// </summary>
        private sealed class Sent
        {
            internal ZDOID Station;
            internal long Owner;
            internal Kind Kind;
            internal List<ItemDrop.ItemData> Items;
            /// <summary>
            /// Total stack size of Items, the number asked for; Answered subtracts the owner's
            /// count from it.
            /// </summary>
            internal int Count;
            internal Inventory From;
            internal Container Box;
            internal Vector3 At;
            internal float When;
        }

        /// <summary>
        /// Unanswered sends keyed by the id written into the Ask package; the Answer carries the
        /// same id back.
        /// </summary>
        private static readonly Dictionary<int, Sent> waiting = new Dictionary<int, Sent>();
        /// <summary>
        /// Last id handed out; it is not reset on game start, so an id from a cleared entry is not
        /// reused.
        /// </summary>
        private static int last;

        [HarmonyPatch(typeof(Game), "Start")]
        internal static class RegisterPatch
        {
            private static void Postfix()
            {
                // Entries from an earlier session are dropped without returning anything.
                waiting.Clear();
                ZRoutedRpc.instance.Register<ZPackage>(Ask, Asked);
                ZRoutedRpc.instance.Register<ZPackage>(Answer, Answered);
            }
        }

        // The whole load, so a stack can be split between several stations. Whatever
        // did not fit goes back once the owner has answered, or when the station is lost.
        internal static List<ItemDrop.ItemData> Pull(Inventory from, System.Func<ItemDrop.ItemData, bool> which, int count)
        {
            List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
            // The matching stacks outside Equipment and Quick Slots slots are copied into a list
            // first because RemoveItem changes the inventory being walked. Each stack gives up to
            // the remaining count: with count 30 and stacks of 20 and 50, the parts are 20 and 10.
            // A stack whose removal fails adds nothing and does not lower count.
            foreach (ItemDrop.ItemData stack in from.GetAllItems().Where(i => !Eqqs.IsSlot(from, i.m_gridPos) && which(i)).ToList())
            {
                if (count <= 0)
                    break;
                int take = System.Math.Min(count, stack.m_stack);
                ItemDrop.ItemData part = stack.Clone();
                part.m_stack = take;
                if (!from.RemoveItem(stack, take))
                    continue;
                items.Add(part);
                count -= take;
            }
            return items;
        }

        internal static bool WoodFits(ZNetView view)
        {
            // Stations without an RnrFoodMachine component always take fuel; with one, fuel fits
            // only while its fuel is zero or its rnr_tier, raised to at least 1, equals 1.
            if (view.GetComponent("RnrFoodMachine") == null)
                return true;
            ZDO zdo = view.GetZDO();
            return zdo.GetFloat(ZDOVars.s_fuel, 0f) <= 0f || Mathf.Max(1, zdo.GetInt("rnr_tier", 1)) == 1;
        }

        // Items already sent to this station that still wait for an answer.
        internal static int Waiting(ZNetView view, Kind kind)
        {
            // Matches by ZDO id, so every send to this station counts; answered or timed-out sends
            // have already left the table.
            ZDOID uid = view.GetZDO().m_uid;
            int waited = 0;
            foreach (Sent one in waiting.Values)
                if (one.Station == uid && one.Kind == kind)
                    waited += one.Count;
            return waited;
        }

        internal static void Give(ZNetView view, Kind kind, string prefab, bool cheated, List<ItemDrop.ItemData> items,
            Inventory from, Container box)
        {
            // count is the total number of single items; an empty load sends and records nothing.
            int count = items.Sum(i => i.m_stack);
            if (count <= 0)
                return;
            // An unowned station is claimed, so the owner read below is this client.
            if (!view.HasOwner())
                view.ClaimOwnership();
            // Without chest sharing and without ownership, the add RPC fires once per item and
            // nothing is recorded, so nothing from this load ever comes back.
            if (!view.IsOwner() && !ChestShare.Active)
            {
                for (int i = 0; i < count; i++)
                    Add(view, kind, prefab, cheated);
                return;
            }
            // The entry is stored before the RPC goes out, so the answer finds it; the owner may
            // be this same client.
            int id = ++last;
            long owner = view.GetZDO().GetOwner();
            waiting[id] = new Sent
            {
                Station = view.GetZDO().m_uid, Owner = owner, Kind = kind, Items = items, Count = count,
                From = from, Box = box, At = view.transform.position, When = Time.unscaledTime,
            };
            // Fields are written in the order Asked reads them, so the two must change together; a
            // null prefab goes as an empty string.
            ZPackage package = new ZPackage();
            package.Write(id);
            package.Write(view.GetZDO().m_uid);
            package.Write((int)kind);
            package.Write(prefab ?? "");
            package.Write(count);
            package.Write(cheated);
            ZRoutedRpc.instance.InvokeRoutedRPC(owner, Ask, package);
        }

        private static void Add(ZNetView view, Kind kind, string prefab, bool cheated)
        {
            // Ore and oven food send the prefab and cheat flag; every fuel kind, fire, furnace,
            // oven or shield, uses the argumentless fuel RPC.
            if (kind == Kind.FurnaceOre)
                view.InvokeRPC("RPC_AddOre", prefab, cheated);
            else if (kind == Kind.OvenFood)
                view.InvokeRPC("RPC_AddItem", prefab, cheated);
            else
                view.InvokeRPC("RPC_AddFuel");
        }

        // An unseen station is left alone, and an oven food needs a free slot.
        private static void Asked(long sender, ZPackage package)
        {
            int id = package.ReadInt();
            ZDOID uid = package.ReadZDOID();
            Kind kind = (Kind)package.ReadInt();
            string prefab = package.ReadString();
            int count = package.ReadInt();
            bool cheated = package.ReadBool();

            int put = 0;
            ZDO zdo = ZDOMan.instance.GetZDO(uid);
            ZNetView view = zdo == null ? null : ZNetScene.instance.FindInstance(zdo);
            // Only a peer that has the station loaded and owns it adds anything; otherwise put
            // stays 0 and the sender gets everything back.
            if (view != null && view.IsOwner())
                while (put < count && PutOne(view, kind, prefab, cheated, sender))
                    put++;

            ZPackage answer = new ZPackage();
            answer.Write(id);
            answer.Write(put);
            // An answer goes out even with 0, so the sender need not wait for Tick.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, Answer, answer);
        }

        private static bool PutOne(ZNetView view, Kind kind, string prefab, bool cheated, long sender)
        {
            // Each case checks its component and its room before one item is added; false stops
            // the loop in Asked.
            switch (kind)
            {
            case Kind.FireFuel:
                Fireplace fire = view.GetComponentInChildren<Fireplace>();
                if (fire == null || Stations.FireRoom(fire) <= 0)
                    return false;
                break;
            case Kind.FurnaceOre:
                Smelter ore = view.GetComponentInChildren<Smelter>();
                if (ore == null || Stations.FurnaceOreRoom(ore) <= 0 || !ore.IsItemAllowed(prefab))
                    return false;
                break;
            case Kind.FurnaceFuel:
                Smelter furnace = view.GetComponentInChildren<Smelter>();
                if (furnace == null || Stations.FurnaceFuelRoom(furnace) <= 0 || !WoodFits(view))
                    return false;
                if (view.GetComponent("RnrFoodMachine") != null)
                    view.GetZDO().Set("rnr_tier", 1);
                break;
            case Kind.OvenFuel:
                CookingStation fuel = view.GetComponentInChildren<CookingStation>();
                if (fuel == null || Stations.OvenFuelRoom(fuel) <= 0)
                    return false;
                break;
            case Kind.OvenFood:
                CookingStation oven = view.GetComponentInChildren<CookingStation>();
                if (oven == null || !oven.IsItemAllowed(prefab))
                    return false;
                int slot = oven.GetFreeSlot();
                // A negative slot means the oven is full.
                if (slot < 0)
                    return false;
                Add(view, kind, prefab, cheated);
                // The asking peer's id is stored under a key offset from s_playerID by the slot
                // found free before the item was added.
                view.GetZDO().Set(ZDOVars.s_playerID + slot, sender);
                return true;
            default:
                ShieldGenerator shield = view.GetComponentInChildren<ShieldGenerator>();
                if (shield == null || Stations.ShieldRoom(shield) <= 0)
                    return false;
                break;
            }
            Add(view, kind, prefab, cheated);
            return true;
        }

        // Only what the owner did not keep comes back.
        private static void Answered(long sender, ZPackage package)
        {
            int id = package.ReadInt();
            int put = package.ReadInt();
            Sent one;
            // An id no longer in the table, timed out by Tick or cleared on game start, is ignored
            // so nothing comes back twice.
            if (!waiting.TryGetValue(id, out one))
                return;
            waiting.Remove(id);
            // With 12 sent and 9 put, 3 come back.
            Back(one, one.Count - put);
        }

        private static void Back(Sent one, int count)
        {
            // Walks the pulled parts from the last, returning clones until count runs out; the
            // recorded list is not changed. With parts of 20 and 10 and count 15, it returns 10,
            // then 5 of the first part.
            for (int i = one.Items.Count - 1; i >= 0 && count > 0; i--)
            {
                int take = System.Math.Min(count, one.Items[i].m_stack);
                ItemDrop.ItemData part = one.Items[i].Clone();
                part.m_stack = take;
                count -= take;
                Return(one, part);
            }
        }

        private static void Return(Sent one, ItemDrop.ItemData item)
        {
            Player player = Player.m_localPlayer;
            Inventory home = null;
            // The source is home only when it is the local player's inventory, or a chest still
            // valid and owned here; the chest is loaded first so the add goes into its current
            // contents.
            if (player != null && one.From == player.GetInventory())
                home = one.From;
            else if (one.Box != null && one.Box.m_nview != null && one.Box.m_nview.IsValid() && one.Box.m_nview.IsOwner())
            {
                one.Box.Load();
                home = one.Box.GetInventory();
            }
            if (home != null && home.AddItem(item))
                return;
            // Anything without a home, or that does not fit, is dropped 1.5 units above the
            // station.
            ItemDrop.DropItem(item, item.m_stack, one.At + Vector3.up * 1.5f, Quaternion.identity);
        }

        internal static void Tick()
        {
            if (waiting.Count == 0)
                return;
            // Without a network or object manager no answer can arrive, so entries are dropped
            // without returning.
            if (ZNet.instance == null || ZDOMan.instance == null)
            {
                waiting.Clear();
                return;
            }
            // Iterates a copy because entries are removed inside the loop.
            foreach (KeyValuePair<int, Sent> entry in waiting.ToList())
            {
                Sent one = entry.Value;
                if (Time.unscaledTime - one.When < Wait)
                    continue;
                ZDO zdo = ZDOMan.instance.GetZDO(one.Station);
                // While the station exists and keeps the owner it was sent to, the entry keeps
                // waiting past the timeout; only a lost station or a new owner returns the whole
                // load.
                if (zdo != null && zdo.GetOwner() == one.Owner)
                    continue;

                waiting.Remove(entry.Key);
                Back(one, one.Count);
            }
        }
    }
}
