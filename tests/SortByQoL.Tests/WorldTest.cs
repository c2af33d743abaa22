using System;
using System.IO;
using Host;

namespace SortByQoL.Tests
{
    /// <summary>Each test gets the host's world in a folder of its own, one frame in.</summary>
    public abstract class WorldTest : IDisposable
    {
        protected readonly World world = World.Start(Path.Combine(Path.GetTempPath(), "sbq-" + Guid.NewGuid().ToString("N")));

        protected WorldTest() { World.Tick(1); }

        public void Dispose() { World.Stop(); }

        /// <summary>A stack of the named item, not yet in any inventory.</summary>
        protected static ItemDrop.ItemData Stack(string prefab, int amount)
            => World.Stack(ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>(), amount);

        protected static int Count(Inventory inventory, string name) => inventory.CountItems("$item_" + name.ToLowerInvariant());
    }
}
