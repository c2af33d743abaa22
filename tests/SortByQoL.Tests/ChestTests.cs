using System;
using System.IO;
using System.Linq;
using Host;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace SortByQoL.Tests
{
    /// <summary>The chest's accept filter and chests that another peer owns.</summary>
    public class ChestTests : WorldTest
    {
        private Inventory Bag => world.Player.m_inventory;
        private Inventory Box => world.Chest.m_inventory;

        private void Row(int row)
        {
            world.Gui.m_container.Find("SortByQoL_ChestFilter").Find("row" + row).GetComponent<Button>().onClick.Invoke();
            World.Tick(1);
        }

        [Fact]
        public void AFilterOfOneItemLetsOnlyThatItemIn()
        {
            world.Run("key E");
            World.Tick(1);
            // Rows: on/off, then ArrowWood, CopperOre and Stone.
            Row(3);
            Row(0);
            world.Run("key P");
            Assert.Equal(0, Count(Bag, "Stone"));
            Assert.Equal(20, Count(Bag, "ArrowWood"));
            Assert.False(Box.AddItem(Stack("Wood", 1)));
            Row(0);
            world.Run("key P");
            Assert.Equal(0, Count(Bag, "ArrowWood"));
            world.Run("key Escape");
            Transform panel = world.Gui.m_container.Find("SortByQoL_ChestFilter");
            Assert.True(panel == null || !panel.gameObject.activeSelf);
        }

        [Fact]
        public void MovesIntoAndOutOfAChestThatAnotherPeerOwnsGoThroughItsOwner()
        {
            ZNet.instance.OnNewConnection(new ZNetPeer { m_uid = 2 });
            world.Chest.m_nview.GetZDO().SetOwner(2);
            // Quick stack hands the stone to the owner, who keeps the chest.
            world.Run("key P");
            Assert.Equal(0, Count(Bag, "Stone"));
            Assert.Equal(25, Count(Box, "Stone"));
            Assert.Equal(2, world.Chest.m_nview.GetZDO().GetOwner());
            // Crafting the sledge from the chest's stone asks the owner to hand the chest over.
            world.Run("key Tab");
            world.Gui.SetRecipe(1);
            world.Gui.m_craftButton.onClick.Invoke();
            World.Tick(2);
            Assert.Equal(1, Count(Bag, "Sledge"));
            Assert.Equal(13, Count(Box, "Stone"));
            Assert.Equal(1, world.Chest.m_nview.GetZDO().GetOwner());
            // A worn sledge stored in the owner's chest arrives as it left; the station does not repair it.
            SortByQoLPlugin.AutoRepair.Value = false;
            ItemDrop.ItemData worn = Stack("Sledge", 1);
            worn.m_durability = 30f;
            worn.m_crafterName = "Ann";
            worn.m_customData["rune"] = "fire";
            worn.m_worldLevel = 2;
            Bag.AddItem(worn, 1, 7, 3);
            world.Chest.m_nview.GetZDO().SetOwner(2);
            world.Run("key Escape");
            world.Run("key E");
            world.Gui.m_container.Find("SBQ_StoreAll").GetComponent<Button>().onClick.Invoke();
            ItemDrop.ItemData stored = Box.GetAllItems().Single(i => i.m_crafterName == "Ann");
            Assert.Equal((30f, "fire", 2), (stored.m_durability, stored.m_customData["rune"], stored.m_worldLevel));
            // The game's take all asks the owner, who hands the chest over.
            world.Gui.m_takeAllButton.OnPointerClick(null);
            Assert.Empty(Box.GetAllItems());
            Assert.Equal(1, world.Chest.m_nview.GetZDO().GetOwner());
        }
    }
}
