/*
 * Runs the smelter, fire pit and cooking station in the host world. A chest switched on with its
 * SBQ_Autofill button loads ore into the smelter over several seconds. Shift+E on a station fills
 * it from the player's inventory, and hovering shows a fuel bar. Stack sizes follow StackTimes
 * until a server sends its own multiplier over the SortByQoL_Stack RPC.
 */
using System;
using System.IO;
using Host;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace SortByQoL.Tests
{
    /// <summary>The smelter beside the chest, and stack sizes.</summary>
    public class StationTests : WorldTest
    {
        [Fact]
        public void AChestSwitchedOnFeedsTheSmelterInRangeEveryFewSeconds()
        {
            world.Run("key E");
            World.Tick(1);
            world.Gui.m_container.Find("SBQ_Autofill").GetComponent<Button>().onClick.Invoke();
            world.Run("key Escape");
            Engine.Tick(2f);
            // After two seconds nothing has moved. Six more one-second ticks then bring the queue
            // to 8, so feeding waits for an interval.
            Assert.Equal(0, world.Smelter.GetQueueSize());
            for (int i = 0; i < 6; i++) Engine.Tick(1f);
            Assert.Equal(8, world.Smelter.GetQueueSize());
            Assert.Equal(0, Count(world.Chest.m_inventory, "CopperOre"));
            // The coal lies in the far chest alone.
            Assert.Equal(0f, world.Smelter.GetFuel());
            // Only coal in the far chest counts as out of range: the fuel stays 0 and all 40 coal
            // remain there.
            Assert.Equal(40, Count(world.FarChest.m_inventory, "Coal"));
        }

        [Fact]
        public void ShiftUseFillsTheSmelterAndHoveringShowsItsFuel()
        {
            world.Player.m_hovering = world.Smelter.m_addWoodSwitch.gameObject;
            world.Run("key LeftShift E");
            // The player's 5 coal split into 3 in the smelter and 2 left.
            Assert.Equal(3f, world.Smelter.GetFuel());
            Assert.Equal(2, Count(world.Player.m_inventory, "Coal"));
            World.Tick(1);
            Assert.True(Hud.instance.m_hoverName.transform.Find("SBQ_FuelBar").gameObject.activeSelf);
            Assert.Contains("Lasts: ", Hud.instance.m_hoverName.text);
            world.Run("look fire_pit");
            world.Run("key LeftShift E");
            // The tuple checks the fire's fuel and the remaining wood in one assert.
            Assert.Equal((10f, 10), (world.Fire.GetFuel(), Count(world.Player.m_inventory, "Wood")));
            world.Run("look cooking_station");
            world.Run("key LeftShift E");
            Assert.Equal(1, Count(world.Player.m_inventory, "RawMeat"));
        }

        [Fact]
        public void StacksGrowByTheMultiplierUnlessTheServerSetsItsOwn()
        {
            SortByQoLPlugin.StackTimes.Value = 3;
            Assert.True(world.Player.m_inventory.AddItem(Stack("Wood", 130), 130, 0, 1));
            Assert.Equal(150, world.Player.m_inventory.GetItemAt(0, 1).m_stack);
            // Turning this instance into a client makes it accept the value a connected server
            // sends.
            ZNet.instance.m_isServer = false;
            var server = new ZNetPeer();
            ZNet.instance.OnNewConnection(server);
            server.m_rpc.Invoke("SortByQoL_Stack", 2);
            // At multiplier 3 the limit was 150, so the base is 50, and the server's 2 makes it 50
            // × 2 = 100.
            Assert.Equal(100, world.Player.m_inventory.GetItemAt(0, 1).m_shared.m_maxStackSize);
            Assert.True(Stacks.ServerSet);
        }
    }
}
