using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using SortByQoL.Chest;
using UnityEngine;

namespace SortByQoL
{
    // Items for a station can go to the station's owner, who puts in what
    // still fits and answers with how many went in; the rest comes back to
    // the player.
    internal static class StationShare
    {
        private const string Ask = "SortByQoL_StationPut";
        private const string Answer = "SortByQoL_StationDone";
        private const float Wait = 10f;

        private static int last;

        private static readonly Dictionary<int, Sent> waiting = new Dictionary<int, Sent>();

        private sealed class Sent
        {
            internal ZDOID Station;
            internal long Owner;
            internal Kind Kind;
            internal List<ItemDrop.ItemData> Items;
            internal int Count;
            internal Inventory From;
            internal Container Box;
            internal Vector3 At;
            internal float When;
        }

        internal enum Kind
        {
            FireFuel,
            FurnaceFuel,
            FurnaceOre,
            OvenFuel,
            OvenFood,
            ShieldFuel
        }

        // The player's items of one kind, up to count of them, taken out of
        // the bag for the sending.
        internal static List<ItemDrop.ItemData> Pull(Inventory from, Func<ItemDrop.ItemData, bool> which, int count)
        {
            List<ItemDrop.ItemData> stacks = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData item in from.GetAllItems().Where(
                i => !Eqqs.IsSlot(from, i.m_gridPos) && which(i)).ToList())
            {
                if (count <= 0) break;
                int taken = Math.Min(count, item.m_stack);
                ItemDrop.ItemData stack = item.Clone();
                stack.m_stack = taken;
                if (from.RemoveItem(item, taken))
                {
                    stacks.Add(stack);
                    count -= taken;
                }
            }
            return stacks;
        }

        // Another mod's food machine takes fuel only while it is out or
        // still at its first tier.
        internal static bool WoodFits(ZNetView view)
        {
            if (view.GetComponent("RnrFoodMachine") == null) return true;
            ZDO zdo = view.GetZDO();
            return zdo.GetFloat(ZDOVars.s_fuel, 0f) <= 0f ||
                Mathf.Max(1, zdo.GetInt("rnr_tier", 1)) == 1;
        }

        // What has been sent to a station and not answered yet.
        internal static int Waiting(ZNetView view, Kind kind)
        {
            ZDOID station = view.GetZDO().m_uid;
            int count = 0;
            foreach (Sent one in waiting.Values)
            {
                if (one.Station == station && one.Kind == kind) count += one.Count;
            }
            return count;
        }

        internal static void Give(ZNetView view, Kind kind, string prefab, bool cheated,
            List<ItemDrop.ItemData> items, Inventory from, Container box)
        {
            int count = items.Sum(i => i.m_stack);
            if (count <= 0) return;
            if (!view.HasOwner()) view.ClaimOwnership();
            if (!view.IsOwner() && !ChestShare.Active)
            {
                for (int i = 0; i < count; ++i) Add(view, kind, prefab, cheated);
                return;
            }
            int id = ++last;
            long owner = view.GetZDO().GetOwner();
            waiting[id] = new Sent { Station = view.GetZDO().m_uid, Owner = owner, Kind = kind,
                Items = items, Count = count, From = from, Box = box, At = view.transform.position,
                When = Time.unscaledTime };
            ZPackage package = new ZPackage();
            package.Write(id);
            package.Write(view.GetZDO().m_uid);
            package.Write((int)kind);
            package.Write(prefab ?? "");
            package.Write(count);
            package.Write(cheated);
            ZRoutedRpc.instance.InvokeRoutedRPC(owner, Ask, package);
        }

        // Ore into a furnace goes by prefab, like the player's own E.
        private static void Add(ZNetView view, Kind kind, string prefab, bool cheated)
        {
            if (kind == Kind.FurnaceOre) view.InvokeRPC("RPC_AddOre", prefab, cheated);
            else if (kind == Kind.OvenFood) view.InvokeRPC("RPC_AddItem", prefab, cheated);
            else view.InvokeRPC("RPC_AddFuel");
        }

        // The owner's end: puts in what fits, then answers with how many
        // went in.
        private static void Asked(long sender, ZPackage package)
        {
            int id = package.ReadInt();
            ZDOID station = package.ReadZDOID();
            Kind kind = (Kind)package.ReadInt();
            string prefab = package.ReadString();
            int count = package.ReadInt();
            bool cheated = package.ReadBool();
            int put = 0;
            ZDO zdo = ZDOMan.instance.GetZDO(station);
            ZNetView view = zdo != null ? ZNetScene.instance.FindInstance(zdo) : null;
            if (view != null && view.IsOwner())
            {
                for (; put < count; ++put) if (!PutOne(view, kind, prefab, cheated, sender)) break;
            }
            ZPackage done = new ZPackage();
            done.Write(id);
            done.Write(put);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, Answer, done);
        }

        // One item at a time, checking first that the station still has
        // room for it. A food takes a free slot, which is marked as the
        // sender's.
        private static bool PutOne(ZNetView view, Kind kind, string prefab, bool cheated, long sender)
        {
            switch (kind)
            {
                case Kind.FireFuel:
                    Fireplace fire = view.GetComponentInChildren<Fireplace>();
                    if (fire == null || Stations.FireRoom(fire) <= 0) return false;
                    break;
                case Kind.FurnaceOre:
                    Smelter ore = view.GetComponentInChildren<Smelter>();
                    if (ore == null || Stations.FurnaceOreRoom(ore) <= 0 || !ore.IsItemAllowed(prefab)) return false;
                    break;
                case Kind.FurnaceFuel:
                    Smelter wood = view.GetComponentInChildren<Smelter>();
                    if (wood == null || Stations.FurnaceFuelRoom(wood) <= 0 || !WoodFits(view)) return false;
                    if (view.GetComponent("RnrFoodMachine") != null) view.GetZDO().Set("rnr_tier", 1);
                    break;
                case Kind.OvenFuel:
                    CookingStation coal = view.GetComponentInChildren<CookingStation>();
                    if (coal == null || Stations.OvenFuelRoom(coal) <= 0) return false;
                    break;
                case Kind.OvenFood:
                    CookingStation spit = view.GetComponentInChildren<CookingStation>();
                    if (spit == null || !spit.IsItemAllowed(prefab)) return false;
                    int slot = spit.GetFreeSlot();
                    if (slot < 0) return false;
                    Add(view, kind, prefab, cheated);
                    view.GetZDO().Set(ZDOVars.s_playerID + slot, sender);
                    return true;
                default:
                    ShieldGenerator shield = view.GetComponentInChildren<ShieldGenerator>();
                    if (shield == null || Stations.ShieldRoom(shield) <= 0) return false;
                    break;
            }
            Add(view, kind, prefab, cheated);
            return true;
        }

        // What didn't go in comes back to the player who sent it.
        private static void Answered(long sender, ZPackage package)
        {
            int id = package.ReadInt();
            int put = package.ReadInt();
            if (!waiting.TryGetValue(id, out Sent one)) return;
            waiting.Remove(id);
            Back(one, one.Count - put);
        }

        // What has waited too long comes back, when the station is gone or
        // has a new owner.
        internal static void Tick()
        {
            if (waiting.Count == 0) return;
            if (ZNet.instance == null || ZDOMan.instance == null)
            {
                waiting.Clear();
                return;
            }
            foreach (KeyValuePair<int, Sent> waited in waiting.ToList())
            {
                Sent one = waited.Value;
                if (Time.unscaledTime - one.When < Wait) continue;
                ZDO station = ZDOMan.instance.GetZDO(one.Station);
                if (station != null && station.GetOwner() == one.Owner) continue;
                waiting.Remove(waited.Key);
                Back(one, one.Count);
            }
        }

        private static void Back(Sent one, int count)
        {
            for (int i = one.Items.Count - 1; i >= 0 && count > 0; --i)
            {
                int back = Math.Min(count, one.Items[i].m_stack);
                ItemDrop.ItemData stack = one.Items[i].Clone();
                stack.m_stack = back;
                count -= back;
                Return(one, stack);
            }
        }

        // Who it comes back to: the bag it was taken from, as long as it is
        // still the local player's bag - the player can be a new Player
        // object between the send and the answer - else the chest it was
        // taken from, when this client owns it, and whatever is left drops
        // at the station.
        private static void Return(Sent one, ItemDrop.ItemData item)
        {
            Player player = Player.m_localPlayer;
            Inventory back = null;
            if (player != null && ReferenceEquals(one.From, player.GetInventory())) back = one.From;
            else if (one.Box != null && one.Box.m_nview != null && one.Box.m_nview.IsValid() &&
                one.Box.m_nview.IsOwner())
            {
                one.Box.Load();
                back = one.Box.GetInventory();
            }
            if (back != null && back.AddItem(item)) return;
            ItemDrop.DropItem(item, item.m_stack, one.At + Vector3.up * 1.5f, Quaternion.identity);
        }

        [HarmonyPatch(typeof(Game), "Start")]
        internal static class RegisterPatch
        {
            private static void Postfix()
            {
                waiting.Clear();
                ZRoutedRpc.instance.Register<ZPackage>(Ask, Asked);
                ZRoutedRpc.instance.Register<ZPackage>(Answer, Answered);
            }
        }
    }
}
