/*
 * Moves items into and out of a chest whose data another client owns by asking that owner, so the
 * chest's inventory is only ever changed by one client. An item travels with its durability,
 * crafter, custom data and world level, so it arrives as it left. Send removes the item from the
 * source and asks the owner to put it in; the owner answers with how many it could not keep, which
 * go back. Fetch asks the owner to take an amount out; the owner answers with what it took, which
 * goes to the asking inventory. ChestWatch keeps the unanswered requests and gives items back when no
 * answer can come.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace SortByQoL.Chest
{
    internal static class ChestShare
    {
        private const string Put = "SortByQoL_ChestPut";
        private const string Get = "SortByQoL_ChestGet";
        private const string Done = "SortByQoL_ChestDone";

        /// <summary>Set once Install has run; read by every move into or out of a chest.</summary>
        internal static bool Active { get; private set; }

        internal static void Install(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(Game), "Start"), postfix: new HarmonyMethod(typeof(ChestShare), nameof(Register)));
            Active = true;
            if (ZRoutedRpc.instance != null) Register();
        }

        private static void Register()
        {
            ZRoutedRpc.instance.Register<ZPackage>(Put, Asked);
            ZRoutedRpc.instance.Register<ZPackage>(Get, Asked);
            ZRoutedRpc.instance.Register<ZPackage>(Done, Answered);
        }

        /// <summary>Items may be destroyed from an inventory unless it is a chest that another
        /// client owns.</summary>
        internal static bool MayDestroy(Inventory from)
        {
            if (!Active) return true;
            foreach (Container box in Object.FindObjectsOfType<Container>())
            {
                if (box.GetInventory() == from) return box.m_nview == null || box.m_nview.IsOwner() || !box.m_nview.HasOwner();
            }
            return true;
        }

        /// <summary>Hands the whole item to the chest's owner; true when it left the source.</summary>
        internal static bool Send(Container box, Inventory from, ItemDrop.ItemData item)
        {
            if (!from.RemoveItem(item)) return false;
            Ask(Put, box, from, item, item.m_stack, item.m_gridPos);
            return true;
        }

        /// <summary>Asks the chest's owner for an amount of the item, to land at pos.</summary>
        internal static bool Fetch(Container box, Inventory to, ItemDrop.ItemData item, int amount, Vector2i pos)
        {
            if (!box.GetInventory().ContainsItem(item)) return false;
            Ask(Get, box, to, item, amount, pos);
            return true;
        }

        private static void Ask(string rpc, Container box, Inventory inventory, ItemDrop.ItemData item, int amount, Vector2i pos)
        {
            ZDO zdo = box.m_nview.GetZDO();
            int id = ChestWatch.Wait(zdo, inventory, item, amount, pos, rpc == Put);
            ZPackage package = new ZPackage();
            package.Write(id);
            package.Write(zdo.m_uid);
            package.Write(rpc == Put);
            Write(package, item, amount);
            ZRoutedRpc.instance.InvokeRoutedRPC(zdo.GetOwner(), rpc, package);
        }

        private static void Write(ZPackage package, ItemDrop.ItemData item, int amount)
        {
            package.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name);
            package.Write(amount);
            package.Write(item.m_quality);
            package.Write(item.m_variant);
            package.Write(item.m_durability);
            package.Write(item.m_crafterID);
            package.Write(item.m_crafterName ?? "");
            package.Write(item.m_worldLevel);
            package.Write(item.m_customData.Count);
            foreach (var pair in item.m_customData)
            {
                package.Write(pair.Key);
                package.Write(pair.Value);
            }
        }

        /// <summary>The item that Write wrote, made again from its prefab with every field that
        /// travelled; null when this client does not know the prefab.</summary>
        private static ItemDrop.ItemData Read(ZPackage package, GameObject kind, int amount)
        {
            int quality = package.ReadInt(), variant = package.ReadInt();
            float durability = package.ReadSingle();
            long crafterID = package.ReadLong();
            string crafterName = package.ReadString();
            int worldLevel = package.ReadInt();
            var data = new System.Collections.Generic.Dictionary<string, string>();
            for (int n = package.ReadInt(); n > 0; n--) data[package.ReadString()] = package.ReadString();
            if (kind == null) return null;
            ItemDrop.ItemData item = kind.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = kind;
            item.m_stack = amount;
            item.m_quality = quality;
            item.m_variant = variant;
            item.m_durability = durability;
            item.m_crafterID = crafterID;
            item.m_crafterName = crafterName;
            item.m_worldLevel = worldLevel;
            item.m_customData = data;
            return item;
        }

        /// <summary>True when the chest's item is the one that was asked for, as it left.</summary>
        private static bool Same(ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            return a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_variant == b.m_variant
                && a.m_durability == b.m_durability && a.m_crafterID == b.m_crafterID && a.m_crafterName == b.m_crafterName
                && a.m_worldLevel == b.m_worldLevel && a.m_customData.Count == b.m_customData.Count && !a.m_customData.Except(b.m_customData).Any();
        }

        /// <summary>Runs on the owner: puts the items in, or takes them out, and answers with the
        /// count left over (put) or taken (get).</summary>
        private static void Asked(long sender, ZPackage package)
        {
            int id = package.ReadInt();
            ZDO zdo = ZDOMan.instance.GetZDO(package.ReadZDOID());
            bool put = package.ReadBool();
            string prefab = package.ReadString();
            int amount = package.ReadInt();
            ItemDrop.ItemData item = Read(package, ObjectDB.instance.GetItemPrefab(prefab), amount);
            ZNetView view = zdo != null ? ZNetScene.instance.FindInstance(zdo) : null;
            Container box = view != null ? view.GetComponent<Container>() : null;
            int result = put ? amount : 0;
            if (box != null && view.IsOwner() && item != null)
            {
                Inventory inventory = box.GetInventory();
                if (put)
                {
                    int before = inventory.CountItems(item.m_shared.m_name, item.m_quality);
                    inventory.AddItem(item);
                    result = amount - (inventory.CountItems(item.m_shared.m_name, item.m_quality) - before);
                }
                else
                {
                    foreach (ItemDrop.ItemData same in inventory.GetAllItems().Where(i => Same(i, item)).ToList())
                    {
                        int take = Mathf.Min(amount - result, same.m_stack);
                        if (take > 0 && inventory.RemoveItem(same, take)) result += take;
                    }
                }
            }
            ZPackage answer = new ZPackage();
            answer.Write(id);
            answer.Write(result);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, Done, answer);
        }

        private static void Answered(long sender, ZPackage package)
        {
            int id = package.ReadInt();
            ChestWatch.Answer(id, package.ReadInt());
        }
    }
}
