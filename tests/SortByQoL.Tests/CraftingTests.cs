/*
 * Tests that open the workbench of the host's world and check the crafting panel's additions:
 * durability repair on opening, the drawer's category chips and search field, recipe order and
 * pinning, batch crafting, and taking materials from nearby chests. Each test presses keys or
 * invokes buttons through the host, then ticks frames so the plug-in's per-frame work runs before
 * the asserts. The stone counts rest on the world's layout: 25 stone in all, split between the
 * player's bag and the near chest, while the copper ore lies only in the far chest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Host;
using UnityEngine;
using Xunit;

namespace SortByQoL.Tests
{
    /// <summary>The crafting panel's features, at the workbench of the host's world.</summary>
    public class CraftingTests : WorldTest
    {
        /// <summary>
        /// Drops the first seven characters of each recipe's name, so the asserts compare bare item
        /// names such as Club, in the order the panel currently shows.
        /// </summary>
        private List<string> Listed() => world.Gui.m_availableRecipes.Select(r => r.Recipe.name.Substring(7)).ToList();

        /// <summary>
        /// Invokes the chip's onClick directly, with no frame ticked, so callers read Listed() at
        /// once.
        /// </summary>
        private void Click(string chip)
            => world.Gui.m_crafting.Find("SortByQoL_Drawer").Find(chip).GetComponent<UnityEngine.UI.Button>().onClick.Invoke();

        [Fact]
        public void OpeningTheStationRepairsTheWornClub()
        {
            world.Run("key Tab");
            // AutoRepair is left at its default here; ChestTests turns it off to keep a stored
            // sledge worn.
            Assert.Equal(100f, world.Player.m_inventory.GetItemAt(0, 0).m_durability);
        }

        [Fact]
        public void RecipesListStrongestFirstAndCraftableFirstWhenAsked()
        {
            world.Run("key Tab");
            Click("All");
            Click("Weapons");
            // The near chest holds no copper ore, so the mace cannot be crafted; once
            // CraftableFirst is set and the panel rebuilt, it drops to the end while the two
            // craftable weapons keep their order.
            Assert.Equal(new[] { "Mace", "Sledge", "Club" }, Listed());
            SortByQoLPlugin.CraftableFirst.Value = true;
            world.Gui.UpdateCraftingPanel();
            Assert.Equal(new[] { "Sledge", "Club", "Mace" }, Listed());
        }

        private int Stone() => Count(world.Player.m_inventory, "Stone") + Count(world.Chest.m_inventory, "Stone");

        [Fact]
        public void TheFilterAndTheSearchNarrowTheListWhileTypedKeysStayOutOfTheGame()
        {
            world.Run("key Tab");
            Click("All");
            // All four recipes the world offers are listed when no category narrows them; the
            // second All click later restores that full list.
            Assert.Equal(4, Listed().Count);
            Click("Weapons");
            Assert.DoesNotContain("HelmetLeather", Listed());
            Click("All");
            var field = world.Gui.m_crafting.Find("SortByQoL_Drawer").Find("search").GetComponent<TMPro.TMP_InputField>();
            field.ActivateInputField();
            // One frame lets the field's activation take hold before text is set, which matters
            // for the key test that follows.
            World.Tick(1);
            field.text = "sle";
            Assert.Equal(new[] { "Sledge" }, Listed());
            // The quick stack key, typed into the search, does not stack.
            world.Run("key P");
            // The chest starts with 15 of the 25 stone, so an unchanged 15 shows the P typed into
            // the focused field never reached quick stack.
            Assert.Equal(15, Count(world.Chest.m_inventory, "Stone"));
            field.transform.Find("clear").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            Assert.Equal(4, Listed().Count);
            field.DeactivateInputField();
            // The field loses focus and two frames pass before Tab, so Tab counts as a game key
            // again; the drawer is then expected not to report UnderWindow.
            World.Tick(2);
            world.Run("key Tab");
            Assert.False(Drawer.UnderWindow);
        }

        [Fact]
        public void APinnedRecipeStandsFirst()
        {
            world.Run("key Tab");
            Click("All");
            // Index 2 holds the mace's card here; after its pin the mace stands first.
            world.Gui.m_availableRecipes[2].InterfaceElement.transform.Find("SBQ_Pin").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            Assert.Equal("Mace", Listed()[0]);
            // Index 0 now holds the mace, so this click acts on its pin again; the list is then
            // expected to start with Club.
            world.Gui.m_availableRecipes[0].InterfaceElement.transform.Find("SBQ_Pin").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            Assert.Equal("Club", Listed()[0]);
            // A card that shows another recipe since pins the one it shows.
            Recipe helmet = world.Gui.m_availableRecipes[Listed().IndexOf("HelmetLeather")].Recipe;
            GameObject card = world.Gui.m_availableRecipes[Listed().IndexOf("Sledge")].InterfaceElement;
            // Decorating the sledge's card with the helmet's recipe stands in for a card reused by
            // the game for another row; the pin must follow the recipe last given, not the one the
            // card was built for.
            Pins.Decorate(new Entry { Element = card, Recipe = helmet });
            card.transform.Find("SBQ_Pin").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            Assert.True(Pins.Has(helmet));
        }

        [Fact]
        public void MultiCraftMakesTheChosenCountButNoMoreThanTheMaterialsAllow()
        {
            world.Run("key Tab");
            Click("All");
            world.Gui.SetRecipe(0);
            World.Tick(1);
            var more = world.Gui.m_craftButton.transform.parent.Find("SBQ_More").GetComponent<UnityEngine.UI.Button>();
            // Three clicks raise the count from one to four.
            for (int i = 0; i < 3; i++) more.onClick.Invoke();
            World.Tick(1);
            world.Gui.m_craftButton.onClick.Invoke();
            // Ten frames give the batch time to run every craft before the counts are read.
            World.Tick(10);
            // Four asked for, 20 wood at 6 each: three made.
            Assert.Equal(1 + 3, Count(world.Player.m_inventory, "Club"));
            // 20 wood less three crafts of 6 each: 20 - 18 = 2 left.
            Assert.Equal(2, Count(world.Player.m_inventory, "Wood"));
            // After the batch the craft button is back: a click makes a helmet.
            world.Gui.SetRecipe(Listed().IndexOf("HelmetLeather"));
            World.Tick(1);
            // Clicks through OnPointerClick rather than onClick, the path a real pointer takes.
            world.Gui.m_craftButton.OnPointerClick(null);
            World.Tick(2);
            Assert.Equal(1, Count(world.Player.m_inventory, "HelmetLeather"));
            // With the feature off, the game's own amount is the player's to change.
            SortByQoLPlugin.MultiOn.Value = false;
            World.Tick(1);
            world.Gui.m_multiCraftAmount = 3;
            World.Tick(1);
            // A value set by hand that survives a frame shows the plug-in no longer overwrites the
            // game's amount.
            Assert.Equal(3, world.Gui.m_multiCraftAmount);
        }

        [Fact]
        public void CraftingTakesStoneFromTheNearChestButNotOreFromTheFarOne()
        {
            world.Run("key Tab");
            Click("All");
            world.Gui.SetRecipe(1);
            world.Gui.m_craftButton.onClick.Invoke();
            World.Tick(2);
            Assert.Equal(1, Count(world.Player.m_inventory, "Sledge"));
            // The sledge costs 12 of the 25 stone; with only 10 in the bag, the rest must come
            // from the near chest.
            Assert.Equal(25 - 12, Stone());
            world.Gui.SetRecipe(2);
            world.Gui.m_craftButton.onClick.Invoke();
            World.Tick(2);
            Assert.Equal(0, Count(world.Player.m_inventory, "Mace"));
            // The far chest's 40 ore are untouched and no mace is made, so the far chest lies
            // beyond the crafting reach.
            Assert.Equal(40, Count(world.FarChest.m_inventory, "CopperOre"));
        }

        [Fact]
        public void BuildingTakesStoneFromTheNearChest()
        {
            World.Tick(1);
            world.Player.m_placeMode = true;
            world.Player.m_placementPiece = world.Wall;
            world.Run("key Mouse0");
            // The wall costs 20 stone; the bag's 10 are not enough, so at least 10 come from the
            // near chest, leaving 5 in all.
            Assert.Equal(25 - 20, Stone());
            // Exactly one piece in the scene: the wall was placed once.
            Assert.Single(UnityEngine.Object.FindObjectsOfType<Piece>());
        }
    }
}
