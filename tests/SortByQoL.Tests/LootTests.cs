using System;
using System.IO;
using System.Linq;
using Host;
using SortByQoL.Loot;
using UnityEngine;
using Xunit;

namespace SortByQoL.Tests
{
    /// <summary>The loot filter window with its keys, and the pickup list.</summary>
    public class LootTests : WorldTest
    {
        /// <summary>
        /// Drops three of the prefab's item at the fixed point (1, 0, 0).
        /// </summary>
        private ItemDrop Drop(string prefab)
            => ItemDrop.DropItem(ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData, 3, new Vector3(1f, 0f, 0f), Quaternion.identity);

        [Fact]
        public void AnItemChosenInTheWindowIsLeftLyingUntilTheFilterIsSwitchedOff()
        {
            world.Run("key Tab");
            world.Run("key I");
            World.Tick(30);
            Transform window = world.Gui.m_crafting.Find("SBQ_Loot");
            Assert.True(window.gameObject.activeSelf);
            Pointer first = window.Find("body").Find("grid").GetComponentsInChildren<Pointer>().First();
            first.Left();
            string chosen = LootData.Current.Single();
            // The choice is kept with the character.
            Assert.Contains(chosen, world.Player.m_customData["SortByQoL.loot"]);
            ItemDrop lying = Drop(chosen);
            World.Tick(2);
            // Unity's overloaded == reports a destroyed object as null, so this means the drop was
            // not picked up.
            Assert.True(lying != null);
            world.Run("key LeftControl I");
            Assert.Equal(-1, LootData.Active);
            World.Tick(2);
            Assert.True(lying == null);
            world.Run("key LeftControl I");
            int page = LootData.Active;
            world.Run("key LeftAlt I");
            Assert.Equal((page + 1) % LootData.Most, LootData.Active);
        }

        [Fact]
        public void APickedUpItemShowsOnTheHudList()
        {
            Drop("Wood");
            World.Tick(2);
            Transform list = Hud.instance.m_rootObject.transform.Find("SortByQoL_PickupList");
            // Exactly one active "line" row is expected for the single pickup.
            Assert.Single(list.GetComponentsInChildren<RectTransform>().Where(r => r.name == "line" && r.gameObject.activeSelf));
            // The 23 is the three dropped on top of the wood the player already held.
            Assert.Equal(23, Count(world.Player.m_inventory, "Wood"));
        }
    }
}
