/*
 * Starts the host world in a fresh folder and checks that the plugin wrote its BepInEx config
 * file. A recipe-list refresh must add the SortByQoL_Drawer. After the world stops, no patches may
 * remain.
 */
using System.Collections.Generic;
using System.IO;
using Host;
using Xunit;

namespace SortByQoL.Tests
{
    public class StartTests
    {
        [Fact]
        public void PluginLoadsThroughTheChainloaderAndPatchesTheGame()
        {
            string folder = Path.Combine(Path.GetTempPath(), "sbq-start-" + System.Guid.NewGuid().ToString("N"));
            World world = World.Start(folder);
            try
            {
                World.Tick(2);
                Assert.True(File.Exists(Path.Combine(folder, "BepInEx", "config", SortByQoLPlugin.Id + ".cfg")));
                // Even an empty recipe list must trigger the drawer.
                world.Gui.UpdateRecipeList(new List<Recipe>());
                Assert.NotNull(world.Gui.m_crafting.Find("SortByQoL_Drawer"));
            }
            finally { World.Stop(); }
            // OnDestroy removed every patch.
            Assert.Equal(0, Program.Patched());
        }
    }
}
