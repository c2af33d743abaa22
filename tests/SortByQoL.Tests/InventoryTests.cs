/*
 * Tests of the inventory window with the chest beside the player opened by the constructor: the
 * transfer buttons and keys, the mark menu, equipment slots left alone when a quick slot plug-in
 * is loaded, and the trash can. Buttons are found by name under the game's panels and invoked
 * directly; grid cells are clicked through the game's own left-down handler. The counts rest on
 * the bag holding 10 stone and 5 coal and the two-row chest holding 15 stone.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Host;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace EquipmentAndQuickSlots
{
    /// <summary>The slot question that Eqqs asks: cells (1,1) and (1,3) are slots.</summary>
    public static class Slots
    {
        /// <summary>
        /// Stands in for the type Eqqs looks up once the quick slot plug-in is loaded; only the two
        /// listed cells answer true.
        /// </summary>
        public static bool IsGridPositionASlot(Vector2i pos) => pos.x == 1 && (pos.y == 1 || pos.y == 3);
    }
}

namespace SortByQoL.Tests
{
    /// <summary>
    /// The plug-in id alone makes Eqqs treat the quick slot plug-in as present; the class has no
    /// behaviour.
    /// </summary>
    [BepInPlugin("example.mods.equipmentandquickslots", "Equipment and Quick Slots", "1.0.0")]
    public class QuickSlotsPlugin : BaseUnityPlugin { }

    /// <summary>The inventory's buttons, keys, marks and trash can, with the chest beside the player open.</summary>
    public class InventoryTests : WorldTest
    {
        public InventoryTests()
        {
            // Every test starts with the chest open and one frame run, so the container panel and
            // its buttons exist.
            world.Run("key E");
            World.Tick(1);
        }

        private Inventory Bag => world.Player.m_inventory;
        private Inventory Box => world.Chest.m_inventory;

        private void Press(string button) => world.Gui.m_container.Find(button).GetComponent<Button>().onClick.Invoke();

        /// <summary>
        /// Simulates a left press on one grid cell, picking up or choosing the item in it as the
        /// game would.
        /// </summary>
        private void ClickSlot(InventoryGrid grid, int x, int y) => grid.OnLeftDown(grid.GetElement(x, y).GetComponent<UIInputHandler>());

        [Fact]
        public void TheButtonsAndKeysMoveWhatEachPromises()
        {
            world.Run("key L");
            Assert.Equal(50, Count(Bag, "ArrowWood"));
            world.Run("key P");
            Assert.Equal(0, Count(Bag, "Stone"));
            // Quick stack moves the bag's 10 stone onto the chest's 15; the coal is expected to
            // stay in the bag.
            Assert.Equal(25, Count(Box, "Stone"));
            Assert.Equal(5, Count(Bag, "Coal"));
            Press("SBQ_StoreAll");
            // Row 0, the hotbar, keeps the club.
            Assert.Equal(new[] { "$item_club" }, Bag.GetAllItems().Select(i => i.m_shared.m_name));
            // Sorting fills the chest from its bottom row.
            world.Run("key O");
            // The chest has two rows (see the fill loop in the next test), so y = 1 is its bottom
            // row, and all five of its cells are expected filled.
            Assert.Equal(new[] { 0, 1, 2, 3, 4 }, Box.GetAllItems().Where(i => i.m_gridPos.y == 1).Select(i => i.m_gridPos.x).OrderBy(x => x));
            world.Gui.m_takeAllButton.onClick.Invoke();
            Assert.Empty(Box.GetAllItems());
        }

        [Fact]
        public void QuickStackIntoAFullChestLosesNothing()
        {
            // Every empty cell of the five by two chest gets 50 wood, leaving no free cell for the
            // stone.
            for (int x = 0; x < 5; x++)
                for (int y = 0; y < 2; y++)
                    if (Box.GetItemAt(x, y) == null) Box.AddItem(Stack("Wood", 50), 50, x, y);
            Bag.AddItem(Stack("Stone", 40), 40, 4, 1);
            world.Run("key P");
            // 10 in the bag, 15 in the chest and 40 added make 65 before and after, wherever they
            // end up.
            Assert.Equal(65, Count(Bag, "Stone") + Count(Box, "Stone"));
        }

        [Fact]
        public void AMarkedItemStaysThroughQuickStackUntilUnmarked()
        {
            // The star toggles marking; the cell click then opens the mark menu, whose first row
            // marks the stone at (1,1).
            world.Gui.m_player.Find("SBQ_Star").GetComponent<Button>().onClick.Invoke();
            ClickSlot(world.Gui.m_playerGrid, 1, 1);
            world.Gui.m_inventoryRoot.Find("SBQ_MarkMenu").Find("panel").Find("row0").GetComponent<Button>().onClick.Invoke();
            world.Run("key P");
            // The marked stack stays: all 10 stone remain in the bag.
            Assert.Equal(10, Count(Bag, "Stone"));
            ClickSlot(world.Gui.m_playerGrid, 1, 1);
            world.Gui.m_inventoryRoot.Find("SBQ_MarkMenu").Find("panel").Find("row0").GetComponent<Button>().onClick.Invoke();
            // Unmarks the stone, then switches marking off again before the second quick stack.
            world.Gui.m_player.Find("SBQ_Star").GetComponent<Button>().onClick.Invoke();
            world.Run("key P");
            Assert.Equal(0, Count(Bag, "Stone"));
        }

        [Fact]
        public void TheMarkMenuClosesWithTheWindow()
        {
            world.Gui.m_player.Find("SBQ_Star").GetComponent<Button>().onClick.Invoke();
            ClickSlot(world.Gui.m_playerGrid, 1, 1);
            world.Run("key Escape");
            Assert.False(world.Gui.m_inventoryRoot.Find("SBQ_MarkMenu").gameObject.activeSelf);
        }

        [Fact]
        public void EquipmentSlotsAreLeftAloneByQuickStackAndSort()
        {
            Chainloader.Load<QuickSlotsPlugin>();
            // Clears Eqqs's cached lookup so it finds the plug-in just loaded; the finally clause
            // clears it again for later worlds.
            ForgetSlots();
            try
            {
                world.Run("key P");
                // The stone lies in the slot cell (1,1), so quick stack leaves all 10 of it
                // behind.
                Assert.Equal(10, Count(Bag, "Stone"));
                // Sort fills the bottom row from the left, past the empty slot cell.
                world.Gui.m_player.Find("SBQ_MiniSort").GetComponent<Button>().onClick.Invoke();
                Assert.NotNull(Bag.GetItemAt(0, 3));
                Assert.Null(Bag.GetItemAt(1, 3));
            }
            finally { ForgetSlots(); }
        }

        /// <summary>Eqqs looks the plug-in up once a process; each world of the tests starts it again.</summary>
        private static void ForgetSlots()
        {
            // Private static fields set by reflection; the names must match Eqqs's own or these
            // calls throw.
            typeof(Eqqs).GetField("looked", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            typeof(Eqqs).GetField("isSlot", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        [Fact]
        public void TheTrashCanAndTheDeleteKeyDestroyTheHeldItem()
        {
            // Picks up the stone stack at (1,1) so the trash can has a held item to destroy.
            ClickSlot(world.Gui.m_playerGrid, 1, 1);
            world.Gui.m_player.Find("SBQ_Trash").Find("SBQ_TrashButton").GetComponent<Button>().onClick.Invoke();
            // A frame passes so the confirmation dialog exists before Confirm looks for it.
            World.Tick(1);
            Confirm();
            Assert.Equal(0, Count(Bag, "Stone"));
            // The question was a copy: the game's own dialog keeps its slider.
            Assert.True(world.Gui.m_splitDialog.m_splitSlider.gameObject.activeSelf);
            ClickSlot(world.Gui.m_playerGrid, 2, 1);
            // The coal at (2,1) is held, then the Delete key asks to destroy it.
            world.Run("key Delete");
            Confirm();
            Assert.Equal(0, Count(Bag, "Coal"));
        }

        private void Confirm()
        {
            // The confirmation is the one SplitDialog that is not the game's own; Single throws
            // unless there is exactly one such copy.
            SplitDialog asked = UnityEngine.Object.FindObjectsOfType<SplitDialog>().Single(d => d != world.Gui.m_splitDialog);
            asked.OnOk();
        }
    }
}
