/*
 * The requests that ChestShare sent and that the chests' owners have not answered yet. An answer
 * lands the items in the asking inventory: what a put could not store goes back, what a get took
 * arrives. Tick gives a put's items back when the chest is gone or its owner has changed, as
 * StationShare does for stations.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SortByQoL.Chest
{
    internal static class ChestWatch
    {
        /// <summary>Seconds after sending before Tick looks at the chest's owner.</summary>
        private const float Patience = 10f;

        private sealed class Sent
        {
            internal ZDO Chest;
            internal long Owner;
            internal Inventory Inventory;
            internal ItemDrop.ItemData Item;
            internal int Amount;
            internal Vector2i Pos;
            internal bool Put;
            internal float When;
        }

        private static readonly Dictionary<int, Sent> waiting = new Dictionary<int, Sent>();
        private static int last;

        internal static int Wait(ZDO chest, Inventory inventory, ItemDrop.ItemData item, int amount, Vector2i pos, bool put)
        {
            waiting[++last] = new Sent { Chest = chest, Owner = chest.GetOwner(), Inventory = inventory, Item = item.Clone(),
                Amount = amount, Pos = pos, Put = put, When = Time.unscaledTime };
            return last;
        }

        /// <summary>count is what a put could not store, or what a get took.</summary>
        internal static void Answer(int id, int count)
        {
            if (!waiting.TryGetValue(id, out Sent sent)) return;
            waiting.Remove(id);
            Land(sent, count);
        }

        private static void Land(Sent sent, int count)
        {
            if (count <= 0) return;
            ItemDrop.ItemData item = sent.Item.Clone();
            item.m_stack = count;
            if (!sent.Inventory.AddItem(item, count, sent.Pos.x, sent.Pos.y) && !sent.Inventory.AddItem(item) && Player.m_localPlayer != null)
                ItemDrop.DropItem(item, count, Player.m_localPlayer.transform.position, Quaternion.identity);
        }

        internal static void Tick()
        {
            foreach (KeyValuePair<int, Sent> entry in waiting.ToList())
            {
                Sent sent = entry.Value;
                if (Time.unscaledTime - sent.When < Patience) continue;
                if (ZDOMan.instance.GetZDO(sent.Chest.m_uid) != null && sent.Chest.GetOwner() == sent.Owner) continue;
                waiting.Remove(entry.Key);
                if (sent.Put) Land(sent, sent.Amount);
            }
        }
    }
}
