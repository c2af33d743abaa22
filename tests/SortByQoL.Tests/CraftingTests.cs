using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Host;
using UnityEngine;
using Xunit;

namespace SortByQoL.Tests
{
    /// <summary>The crafting panel's jobs, at the workbench of the host's world.</summary>
    public class CraftingTests : IDisposable
    {
        private readonly World world = World.Start(Path.Combine(Path.GetTempPath(), "sbq-craft-" + Guid.NewGuid().ToString("N")));

        public CraftingTests() { World.Tick(1); }

        public void Dispose() { World.Stop(); }

        private List<string> Listed() => world.Gui.m_availableRecipes.Select(r => r.Recipe.name.Substring(7)).ToList();

        private void Click(string chip)
            => world.Gui.m_crafting.Find("SortByQoL_Drawer").Find(chip).GetComponent<UnityEngine.UI.Button>().onClick.Invoke();

        [Fact]
        public void OpeningTheStationRepairsTheWornClub()
        {
            world.Run("key Tab");
            Assert.Equal(100f, world.Player.m_inventory.GetItemAt(0, 0).m_durability);
        }

        [Fact]
        public void RecipesListStrongestFirstAndCraftableFirstWhenAsked()
        {
            world.Run("key Tab");
            Click("All");
            Click("Weapons");
            Assert.Equal(new[] { "Mace", "Sledge", "Club" }, Listed());
            SortByQoLPlugin.CraftableFirst.Value = true;
            world.Gui.UpdateCraftingPanel();
            Assert.Equal(new[] { "Sledge", "Club", "Mace" }, Listed());
        }
    }
}
