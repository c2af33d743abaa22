/*
 * Builds, on demand, the cached list of items the loot filter shows, from the live object
 * database, localization and scene. Every public accessor calls Build, which rebuilds only when
 * the database instance, its item count or the language has changed. Each accepted item prefab
 * gets a cloned item data, a localized name, a category from TypeOf and an earliest tier from
 * TierFinder, and is stored in byName. Made and Found, later widened by FindCopies with container
 * and trader goods, collect every obtainable prefab name. Creature copies and same-name, same-icon
 * duplicates are then dropped from the auto-pickup list, which is sorted by tier, category and
 * name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SortByQoL.Loot
{
    // The items of the game the loot filter can show, each with its name, icon, category and the
    // earliest tier it can be had at.
    internal static class Catalog
    {
        /// <summary>
        /// Tier given to every item whose computed tier is negative or 8 or more. It is the largest
        /// tier value, so these items sort after all known tiers.
        /// </summary>
        internal const int Unknown = 8;

        // The categories the items are sorted into.
        internal const int Weapons = 0, Armor = 1, Ammo = 2, Tools = 3, Food = 4, Materials = 5, Trophies = 6, Other = 7;

        /// <summary>
        /// Build compares this field and the next two against the current database, item count and
        /// language. A database whose contents change without changing its count is not noticed.
        /// </summary>
        private static ObjectDB builtFrom;
        private static int builtCount;
        private static string builtLanguage;
        /// <summary>
        /// The sorted list of auto-pickup items, with exclusions, copies and duplicates removed.
        /// byName keeps every accepted prefab by its prefab name, including items that are not
        /// auto-picked-up and copies.
        /// </summary>
        private static readonly List<CatalogItem> items = new List<CatalogItem>();
        private static readonly Dictionary<string, CatalogItem> byName = new Dictionary<string, CatalogItem>();

        // Things in the object database that are not items you could hold, left out of the list.
        private static readonly HashSet<string> Hidden = new HashSet<string>
        {
            "CapeTest", "SwordCheat", "SledgeCheat", "PlayerUnarmed"
        };

        // Items that only exist as creature gear or as a copy of an obtainable item with the same name.
        private static readonly HashSet<string> copies = new HashSet<string>();

        // The items picked up by themselves, built on first use and again when the object database,
        // its size or the language changes.
        internal static List<CatalogItem> Items { get { Build(); return items; } }

        /// <summary>
        /// Every catalogued item that is not a copy, whether or not it is picked up automatically
        /// or excluded. The items come in dictionary order and are not sorted.
        /// </summary>
        internal static IEnumerable<CatalogItem> All
        {
            get { Build(); return byName.Values.Where(item => !copies.Contains(item.Prefab)); }
        }

        /// <summary>
        /// Looks the item up by prefab name in byName, so it also finds copies and items missing
        /// from Items. It returns null for an unknown name, or when Build could not run yet. The
        /// name must not be null, because Dictionary lookups throw on a null key.
        /// </summary>
        internal static CatalogItem Find(string prefab)
        {
            Build();
            CatalogItem item;
            return byName.TryGetValue(prefab, out item) ? item : null;
        }

        // Contract scrolls and quest items of the trader mod are left out, bar its sea packages and
        // barrels.
        internal static bool Excluded(string prefab)
        {
            // A null or empty name is never excluded. Contract scrolls are excluded by prefix
            // alone, even when no object database exists yet.
            if (string.IsNullOrEmpty(prefab)) return false;
            if (prefab.StartsWith("ImmersiveTrader_ContractScroll", StringComparison.Ordinal)) return true;
            // Any other name without the IT_ prefix, the two sea items, and every IT_ name while
            // the database is missing are kept. Only the remaining IT_ items are checked against
            // their quest flag.
            if (!prefab.StartsWith("IT_", StringComparison.Ordinal) || prefab == "IT_SeaPackage"
                || prefab == "IT_SeaBarrel" || ObjectDB.instance == null) return false;
            var prefabObject = ObjectDB.instance.GetItemPrefab(prefab);
            var descriptor = prefabObject != null ? prefabObject.GetComponent<ItemDrop>() : null;
            return descriptor != null && descriptor.m_itemData.m_shared.m_questItem;
        }

        /// <summary>
        /// An item qualifies only with a shared data, a name and a first icon. Hidden prefabs and
        /// HealthUpgrade_ or StaminaUpgrade_ prefabs are refused before the final test.
        /// </summary>
        private static bool PickedUp(GameObject prefab, ItemDrop drop)
        {
            var sh = drop.m_itemData.m_shared;
            if (sh == null || string.IsNullOrEmpty(sh.m_name) || sh.m_icons == null || sh.m_icons.Length == 0 || sh.m_icons[0] == null)
                return false;
            if (Hidden.Contains(prefab.name) || prefab.name.StartsWith("HealthUpgrade_") || prefab.name.StartsWith("StaminaUpgrade_"))
                return false;
            // Either a name to translate or an object with a rigidbody that can lie in the world.
            return sh.m_name.Contains("$") || prefab.GetComponent<Rigidbody>() != null;
        }

        /// <summary>
        /// Each call either returns at once or replaces items, byName and copies completely. The
        /// sets from Made and Found must be gathered before FindCopies, which reads and extends
        /// them.
        /// </summary>
        private static void Build()
        {
            var db = ObjectDB.instance;
            // While the game is not loaded, the lists are left as they were, which is empty on
            // first use.
            if (db == null || Localization.instance == null || ZNetScene.instance == null) return;
            var language = Localization.instance.GetSelectedLanguage();
            // The check also requires a non-empty list, so a build that accepts no auto-pickup
            // items is attempted again on every access.
            if (db == builtFrom && builtCount == db.m_items.Count && language == builtLanguage && items.Count > 0) return;
            builtFrom = db;
            builtCount = db.m_items.Count;
            builtLanguage = language;
            items.Clear();
            byName.Clear();
            // The tier finder indexes all recipes and station conversions once per build, then
            // answers per item through its own cache.
            var tier = new TierFinder(db);
            var made = Made(db);
            var found = Found();
            foreach (var prefab in db.m_items)
            {
                // When two database entries share a prefab name, the first one wins.
                if (prefab == null || byName.ContainsKey(prefab.name)) continue;
                var drop = prefab.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null || !PickedUp(prefab, drop)) continue;
                try
                {
                    // Data holds the clone instead of the prefab's own item data.
                    var data = drop.m_itemData.Clone();
                    // The copy points back at the prefab it was taken from.
                    data.m_dropPrefab = prefab;
                    var name = Localization.instance.Localize(data.m_shared.m_name);
                    var item = new CatalogItem
                    {
                        Prefab = prefab.name,
                        Object = prefab,
                        Data = data,
                        Icon = data.m_shared.m_icons[0],
                        Name = name,
                        Search = name.ToLowerInvariant(),
                        Type = TypeOf(data.m_shared)
                    };
                    var earliest = tier.Of(prefab.name);
                    // For example, a computed tier of 3 stays 3, while -1 (unknown) and 9 both
                    // become Unknown.
                    item.Tier = earliest >= 0 && earliest < Unknown ? earliest : Unknown;
                    // Every accepted prefab goes into byName, so FindCopies and All see items that
                    // are not picked up automatically as well.
                    byName[prefab.name] = item;
                    if (drop.m_autoPickup && !Excluded(prefab.name)) items.Add(item);
                }
                catch (Exception e)
                {
                    // An item that cannot be copied or localized is left out on its own rather than
                    // emptying the whole filter.
                    SortByQoLPlugin.Log.LogWarning($"The item {prefab.name} is left out of the loot filter: {e.Message}");
                }
            }
            // FindCopies needs byName to be complete, because an item's name is compared with the
            // names of all obtainable items.
            FindCopies(made, found);
            items.RemoveAll(item => copies.Contains(item.Prefab));
            var seen = new HashSet<string>();
            // The key is the untranslated shared name joined with the icon's instance id. The
            // first entry in database order is kept, because the sort runs afterwards. For
            // example, two prefabs with the same name token and the same icon leave only the
            // earlier one.
            items.RemoveAll(item => !seen.Add(item.Data.m_shared.m_name + "|" + (item.Icon != null ? item.Icon.GetInstanceID() : 0)));
            // The list is ordered by tier ascending, so Unknown comes last, then by category from
            // Weapons up to Other. Ties are broken by localized name, ignoring case in the current
            // culture.
            items.Sort((a, b) =>
            {
                var c = a.Tier.CompareTo(b.Tier);
                if (c == 0) c = a.Type.CompareTo(b.Type);
                return c != 0 ? c : string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase);
            });
            SortByQoLPlugin.Log.LogInfo($"Loot filter: {items.Count} items picked up by themselves (of {byName.Count}), " +
                $"{items.Count(i => i.Tier == Unknown)} without a known biome, {copies.Count} creature copies left out.");
        }

        // Items that no recipe, station, drop, container or trader yields, but that creatures carry or
        // that share their name with an obtainable item, count as copies.
        private static void FindCopies(HashSet<string> made, HashSet<string> found)
        {
            // Copies are recomputed on each build. The found set passed in is widened here with
            // container and trader items, and it is the same set that Found returned.
            copies.Clear();
            var gear = new HashSet<string>();
            // What creatures other than the player carry: default items, random gear and sets, and
            // their unarmed weapon. Container contents and trader goods count as obtainable.
            Action<GameObject> add = go => { if (go != null) gear.Add(go.name); };
            foreach (var prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null) continue;
                // The search includes inactive children, so containers nested in disabled parts of
                // a prefab also count.
                var container = prefab.GetComponentInChildren<Container>(true);
                if (container != null && container.m_defaultItems != null && container.m_defaultItems.m_drops != null)
                    foreach (var drop in container.m_defaultItems.m_drops)
                        if (drop.m_item != null) found.Add(drop.m_item.name);
                var trader = prefab.GetComponent<Trader>();
                if (trader != null && trader.m_items != null)
                    foreach (var sell in trader.m_items)
                        if (sell != null && sell.m_prefab != null) found.Add(sell.m_prefab.gameObject.name);
                var human = prefab.GetComponent<Humanoid>();
                // Only humanoids that are not the player add creature gear, so the player's own
                // default and unarmed items are never treated as creature gear.
                if (human == null || prefab.GetComponent<Player>() != null) continue;
                if (human.m_defaultItems != null) foreach (var item in human.m_defaultItems) add(item);
                if (human.m_randomWeapon != null) foreach (var item in human.m_randomWeapon) add(item);
                if (human.m_randomArmor != null) foreach (var item in human.m_randomArmor) add(item);
                if (human.m_randomShield != null) foreach (var item in human.m_randomShield) add(item);
                if (human.m_randomSets != null)
                    foreach (var set in human.m_randomSets)
                        if (set != null && set.m_items != null) foreach (var item in set.m_items) add(item);
                if (human.m_randomItems != null)
                    foreach (var item in human.m_randomItems) if (item != null) add(item.m_prefab);
                if (human.m_unarmedWeapon != null) add(human.m_unarmedWeapon.gameObject);
            }
            bool can(string prefab) => made.Contains(prefab) || found.Contains(prefab);
            // Localized names of all obtainable items, used to catch unobtainable twins that
            // creatures do not carry.
            var named = new HashSet<string>(byName.Values.Where(i => can(i.Prefab)).Select(i => i.Name));
            foreach (var item in byName.Values)
            {
                // An item is a copy only if it cannot be made or found itself, and it is either
                // carried by a creature or shares its localized name with an obtainable item. For
                // example, a sword no recipe makes, whose name matches a craftable sword, is a
                // copy. An unobtainable item with a unique name that no creature carries is kept.
                if (can(item.Prefab) || !(gear.Contains(item.Prefab) || named.Contains(item.Name))) continue;
                copies.Add(item.Prefab);
            }
        }

        // What crafting, smelting, cooking and fermenting can make.
        private static HashSet<string> Made(ObjectDB db)
        {
            // Only outputs are collected: recipe results and the results of smelter, cooking
            // station and fermenter conversions.
            var made = new HashSet<string>();
            foreach (var recipe in db.m_recipes)
                if (recipe != null && recipe.m_item != null) made.Add(recipe.m_item.name);
            foreach (var prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null) continue;
                var smelter = prefab.GetComponent<Smelter>();
                if (smelter != null && smelter.m_conversion != null)
                    foreach (var conversion in smelter.m_conversion)
                        if (conversion != null && conversion.m_to != null) made.Add(conversion.m_to.name);
                var cooking = prefab.GetComponent<CookingStation>();
                if (cooking != null && cooking.m_conversion != null)
                    foreach (var conversion in cooking.m_conversion)
                        if (conversion != null && conversion.m_to != null) made.Add(conversion.m_to.name);
                var fermenter = prefab.GetComponent<Fermenter>();
                if (fermenter != null && fermenter.m_conversion != null)
                    foreach (var conversion in fermenter.m_conversion)
                        if (conversion != null && conversion.m_to != null) made.Add(conversion.m_to.name);
            }
            return made;
        }

        // Everything the world drops: creatures, breakables, trees, logs, rocks, pickables, hives, sap
        // collectors and fish.
        private static HashSet<string> Found()
        {
            // Helpers for plain prefabs, item drops and drop tables, each ignoring nulls, so every
            // source below adds names the same way.
            var found = new HashSet<string>();
            Action<GameObject> add = go => { if (go != null) found.Add(go.name); };
            Action<ItemDrop> addItem = drop => { if (drop != null) found.Add(drop.gameObject.name); };
            Action<DropTable> addDrops = drops =>
            {
                if (drops != null && drops.m_drops != null) foreach (var line in drops.m_drops) add(line.m_item);
            };
            foreach (var prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null) continue;
                var animal = prefab.GetComponent<CharacterDrop>();
                // Creature drops go in directly by prefab name.
                if (animal != null && animal.m_drops != null) foreach (var drop in animal.m_drops) if (drop != null) add(drop.m_prefab);
                var breaks = prefab.GetComponent<DropOnDestroyed>();
                if (breaks != null) addDrops(breaks.m_dropWhenDestroyed);
                var tree = prefab.GetComponent<TreeBase>();
                if (tree != null) addDrops(tree.m_dropWhenDestroyed);
                var log = prefab.GetComponent<TreeLog>();
                if (log != null) addDrops(log.m_dropWhenDestroyed);
                var ore = prefab.GetComponent<MineRock>();
                if (ore != null) addDrops(ore.m_dropItems);
                var mountain = prefab.GetComponent<MineRock5>();
                if (mountain != null) addDrops(mountain.m_dropItems);
                var pickable = prefab.GetComponent<Pickable>();
                // A pickable adds both its main item and its extra drops.
                if (pickable != null) { add(pickable.m_itemPrefab); addDrops(pickable.m_extraDrops); }
                var pick = prefab.GetComponent<PickableItem>();
                if (pick != null)
                {
                    addItem(pick.m_itemPrefab);
                    if (pick.m_randomItemPrefabs != null)
                        foreach (var drop in pick.m_randomItemPrefabs) addItem(drop.m_itemPrefab);
                }
                var beehive = prefab.GetComponent<Beehive>();
                if (beehive != null) addItem(beehive.m_honeyItem);
                var sap = prefab.GetComponent<SapCollector>();
                if (sap != null) addItem(sap.m_spawnItem);
                var fishing = prefab.GetComponent<Fish>();
                if (fishing != null) addDrops(fishing.m_extraDrops);
            }
            return found;
        }

        // Works out the tier of an item from its recipes and station conversions, based on the
        // ingredient tiers the ranking knows.
        private sealed class TierFinder
        {
            /// <summary>
            /// Maps a result prefab name to the recipes that produce it.
            /// </summary>
            private readonly Dictionary<string, List<Recipe>> makes = new Dictionary<string, List<Recipe>>();
            /// <summary>
            /// Maps an ingredient name to the recipes that consume it. A recipe is listed once per
            /// requirement line that names the item.
            /// </summary>
            private readonly Dictionary<string, List<Recipe>> uses = new Dictionary<string, List<Recipe>>();
            /// <summary>
            /// Maps a conversion result to its source. When several conversions give the same
            /// result, the first one seen is kept.
            /// </summary>
            private readonly Dictionary<string, string> from = new Dictionary<string, string>();
            /// <summary>
            /// Caches the results of Made, including -1 for items with no tier.
            /// </summary>
            private readonly Dictionary<string, int> known = new Dictionary<string, int>();
            /// <summary>
            /// Names on the current Made recursion path. Meeting one of them again signals a cycle.
            /// </summary>
            private readonly HashSet<string> busy = new HashSet<string>();

            internal TierFinder(ObjectDB db)
            {
                foreach (var recipe in db.m_recipes)
                {
                    if (recipe == null || recipe.m_item == null || recipe.m_resources == null) continue;
                    Put(makes, recipe.m_item.name, recipe);
                    foreach (var need in recipe.m_resources)
                        if (need != null && need.m_resItem != null) Put(uses, need.m_resItem.name, recipe);
                }
                // Without a scene, tiers come from recipes alone.
                if (ZNetScene.instance == null) return;
                foreach (var prefab in ZNetScene.instance.m_prefabs)
                {
                    if (prefab == null) continue;
                    var smelter = prefab.GetComponent<Smelter>();
                    if (smelter != null && smelter.m_conversion != null)
                        foreach (var conversion in smelter.m_conversion)
                            if (conversion != null) From(conversion.m_from, conversion.m_to);
                    var cooking = prefab.GetComponent<CookingStation>();
                    if (cooking != null && cooking.m_conversion != null)
                        foreach (var conversion in cooking.m_conversion)
                            if (conversion != null) From(conversion.m_from, conversion.m_to);
                    var fermenter = prefab.GetComponent<Fermenter>();
                    if (fermenter != null && fermenter.m_conversion != null)
                        foreach (var conversion in fermenter.m_conversion)
                            if (conversion != null) From(conversion.m_from, conversion.m_to);
                }
            }

            private static void Put(Dictionary<string, List<Recipe>> map, string key, Recipe recipe)
            {
                if (!map.TryGetValue(key, out var list)) map[key] = list = new List<Recipe>();
                list.Add(recipe);
            }

            private void From(ItemDrop source, ItemDrop result)
            {
                if (source != null && result != null && !from.ContainsKey(result.name)) from[result.name] = source.name;
            }

            // The tier the item can be made at, or else the earliest tier among the recipes it goes
            // into, judged by their highest known ingredient tier.
            internal int Of(string prefab)
            {
                // If the item cannot be placed by making it, each recipe that uses it is scored by
                // the highest direct ranking tier among its ingredients, and the lowest score
                // wins. For example, recipe A with ingredient tiers 2 and 4 scores 4, and recipe B
                // with 1 and 3 scores 3, so the result is 3. The result is -1 when nothing is
                // known.
                var tier = Made(prefab);
                if (tier >= 0) return tier;
                if (!uses.TryGetValue(prefab, out var usedIn)) return -1;
                foreach (var recipe in usedIn)
                {
                    var level = -1;
                    foreach (var need in recipe.m_resources)
                        if (need != null && need.m_resItem != null)
                            level = Math.Max(level, Rank.IngredientTier(need.m_resItem.name));
                    if (level >= 0) tier = tier < 0 ? level : Math.Min(tier, level);
                }
                return tier;
            }

            // The earliest tier the item can be made at: a known ingredient tier, the source of a
            // station conversion, or the cheapest recipe. Results are cached, and cycles give -1.
            private int Made(string prefab)
            {
                // A direct ranking tier wins outright and is not cached.
                var ore = Rank.IngredientTier(prefab);
                if (ore >= 0) return ore;
                if (known.TryGetValue(prefab, out var cached)) return cached;
                // Re-entering an item already on the path ends that branch with -1, so circular
                // recipes cannot recurse forever.
                if (!busy.Add(prefab)) return -1;
                var tier = -1;
                // A conversion source is tried first. Recipes are consulted only if the source
                // gives no tier.
                if (from.TryGetValue(prefab, out var source)) tier = Made(source);
                if (tier < 0 && makes.TryGetValue(prefab, out var byRecipes))
                    foreach (var recipe in byRecipes)
                    {
                        var level = -1;
                        foreach (var need in recipe.m_resources)
                        {
                            if (need == null || need.m_resItem == null) continue;
                            var met = Made(need.m_resItem.name);
                            // Ingredients with no tier are ignored. With all ingredients required,
                            // the recipe needs its latest one; with only one required, its
                            // earliest one. For example, ingredients of tiers 1 and 3 give 3
                            // normally and 1 when only one is required. The lowest tier across
                            // recipes is then kept.
                            if (met >= 0) level = level < 0 ? met : recipe.m_requireOnlyOneIngredient ? Math.Min(level, met) : Math.Max(level, met);
                        }
                        if (level >= 0) tier = tier < 0 ? level : Math.Min(tier, level);
                    }
                // The item leaves the path before its result is cached, so later lookups hit the
                // cache instead of the cycle check.
                busy.Remove(prefab);
                known[prefab] = tier;
                return tier;
            }
        }

        // The category the item is sorted under.
        private static int TypeOf(ItemDrop.ItemData.SharedData sh)
        {
            // Order decides ties. Trophy is checked first, then food: fish, consumables or
            // anything with a positive food, stamina or eitr value. Because food is checked before
            // Material, a material with a food value counts as Food. Armor, ammo, weapon and tool
            // groups follow in that order.
            var type = sh.m_itemType;
            if (type == ItemDrop.ItemData.ItemType.Trophy) return Trophies;
            if (type == ItemDrop.ItemData.ItemType.Fish || type == ItemDrop.ItemData.ItemType.Consumable
                || sh.m_food > 0 || sh.m_foodStamina > 0 || sh.m_foodEitr > 0) return Food;
            if (type == ItemDrop.ItemData.ItemType.Material) return Materials;
            if (Rank.InGroup(sh, Rank.Group.Armor)) return Armor;
            if (Rank.InGroup(sh, Rank.Group.Ammo)) return Ammo;
            if (Rank.InGroup(sh, Rank.Group.Weapon)) return Weapons;
            if (Rank.InGroup(sh, Rank.Group.Tools)) return Tools;
            return Other;
        }
    }
}
