/*
 * Classifies crafting recipes into six groups (armor, weapons, ammunition, tools, components,
 * other) and a numbered kind within each group. It turns each recipe into a six-float sort key,
 * which EntryComparer compares slot by slot before falling back to the display name. A material
 * that a smelter or cooking station turns into equipment is judged as that equipment, using a map
 * built once from the scene's prefabs. Build counts recipes per group and kind and records a
 * fallback icon for each kind; the label and icon arrays use the same kind numbers the kind
 * methods return. Food is ranked by biome tier, read from fixed ingredient lists, and
 * HighestUnlocked measures the player's progress from the key materials in known recipes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace SortByQoL
{
    internal static class Rank
    {
        /// <summary>
        /// Maps a material's prefab name to the shared data of the equipment it converts into; it
        /// stays null until Finished runs with a scene loaded, and is then kept.
        /// </summary>
        private static Dictionary<string, ItemDrop.ItemData.SharedData> finished;
        /// <summary>
        /// Cache for HighestUnlocked: the player it was last computed for, with the result in
        /// unlocked and the time in unlockedAt.
        /// </summary>
        private static Player unlockedFor;
        private static int unlocked;

        /// <summary>
        /// The numeric values matter. Build, FirstGroup and the model arrays use 1 to 6 as group
        /// indices, and this order, Armor first, decides which group ItemKey ranks an item under
        /// when it fits several.
        /// </summary>
        internal enum Group { None, Armor, Weapon, Ammo, Tools, Components, Other }

        /// <summary>
        /// Indexed by the numbers ArmorKind, WeaponKind, ToolKind and AmmoKind return. Null slots
        /// are kind numbers without a label: WeaponKind uses 11 for shields and 13 for the rest,
        /// which leaves 10 and 12 empty.
        /// </summary>
        private static readonly string[] ArmorLabels = { "Helmets", "Chests", "Legs", "Gloves", "Capes", "Belts", "Trinkets" };
        private static readonly string[] WeaponLabels = { "Swords", "Knives", "Spears", "Polearms", "Axes", "Clubs", "Fists", "Bows", "Crossbows", "Staffs", null, "Shields", null, "Other" };
        private static readonly string[] ToolLabels = { "Pickaxes", "Axes", "Farming", "Fishing", "Light", "Other" };
        private static readonly string[] AmmoLabels = { "Arrows", "Bolts", "Bombs", "Other" };

        /// <summary>
        /// Prefab names whose first icon stands for each kind, parallel to the label arrays; a null
        /// entry makes KindIcon use the icon Build recorded instead.
        /// </summary>
        private static readonly string[] ArmorIcons =
            { "HelmetBronze", "ArmorBronzeChest", "ArmorBronzeLegs", null, "CapeTrollHide", "BeltStrength", "TrinketBronzeHealth" };
        private static readonly string[] WeaponIcons =
            { "SwordBronze", "KnifeCopper", "SpearBronze", "AtgeirBronze", "AxeBronze", "MaceBronze", "FistFenrirClaw", "BowFineWood", "CrossbowArbalest", "StaffFireball", null, "ShieldBronzeBuckler", null, null };
        private static readonly string[] AmmoIcons = { "ArrowBronze", "BoltBone", "BombOoze", null };
        private static readonly string[] ToolIcons = { "PickaxeBronze", "AxeBronze", "Cultivator", "FishingRod", "Torch", null };

        internal static string GroupLabel(Group g)
        {
            switch (g)
            {
                case Group.Armor: return "Armor";
                case Group.Weapon: return "Weapons";
                case Group.Ammo: return "Ammunition";
                case Group.Tools: return "Tools";
                case Group.Components: return "Components";
                case Group.Other: return "Other";
                default: return "";
            }
        }

        /// <summary>
        /// Components and Other have no kinds, so callers get null and no per-kind split for them.
        /// </summary>
        internal static string[] KindLabels(Group g)
        {
            switch (g)
            {
                case Group.Armor: return ArmorLabels;
                case Group.Weapon: return WeaponLabels;
                case Group.Ammo: return AmmoLabels;
                case Group.Tools: return ToolLabels;
                default: return null;
            }
        }

        private static bool WeaponType(ItemDrop.ItemData.SharedData sh)
        {
            switch (sh.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return true;
                default: return false;
            }
        }

        private static bool AmmoType(ItemDrop.ItemData.SharedData sh)
        {
            return sh.m_itemType == ItemDrop.ItemData.ItemType.Ammo
                || sh.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable;
        }

        /// <summary>
        /// A one- or two-handed weapon with no skill counts as a bomb, which moves it out of
        /// weapons and into ammunition.
        /// </summary>
        private static bool IsBomb(ItemDrop.ItemData.SharedData sh)
        {
            return (sh.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon
                    || sh.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon)
                && sh.m_skillType == Skills.SkillType.None;
        }

        private static bool ArmorType(ItemDrop.ItemData.SharedData sh)
        {
            switch (sh.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Hands:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.Trinket:
                    return true;
                default: return false;
            }
        }

        /// <summary>
        /// Weapons trained by these skills count as profession tools in ToolOnly, not as weapons.
        /// </summary>
        private static bool ToolSkill(Skills.SkillType s)
        {
            return s == Skills.SkillType.Pickaxes
                || s == Skills.SkillType.WoodCutting
                || s == Skills.SkillType.Farming
                || s == Skills.SkillType.Fishing;
        }

        // an item built for a profession (never a weapon, armor or material)
        private static bool ToolOnly(ItemDrop.ItemData.SharedData sh)
        {
            // Torches and tool items always qualify; a weapon qualifies only with a profession
            // skill, and a shield never does.
            switch (sh.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Tool:
                case ItemDrop.ItemData.ItemType.Torch:
                    return true;
            }
            return WeaponType(sh)
                && sh.m_itemType != ItemDrop.ItemData.ItemType.Shield
                && ToolSkill(sh.m_skillType);
        }

        // anything that works a resource: the profession tools, plus the weapons that can chop or mine
        private static bool IsTool(ItemDrop.ItemData.SharedData sh)
        {
            if (ToolOnly(sh))
                return true;
            // A weapon can be both weapon and tool. An axe trained with the Axes skill but with
            // chop damage passes here and also passes the Weapon test in InGroup, so Build counts
            // it in both groups.
            switch (sh.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                    return sh.m_damages.m_chop > 0f || sh.m_damages.m_pickaxe > 0f;
                default: return false;
            }
        }

        internal static bool InGroup(ItemDrop.ItemData.SharedData sh, Group g)
        {
            // Groups overlap: a recipe is tested against each group on its own, Other takes only
            // what armor, weapon, ammo, tool and material tests all reject, and None admits
            // everything.
            bool bomb = IsBomb(sh);
            switch (g)
            {
                case Group.Armor: return ArmorType(sh);
                // Profession tools and bombs are kept out of weapons; bombs are placed in
                // ammunition instead.
                case Group.Weapon: return WeaponType(sh) && !ToolOnly(sh) && !bomb;
                case Group.Ammo: return AmmoType(sh) || bomb;
                case Group.Tools: return IsTool(sh);
                case Group.Components: return sh.m_itemType == ItemDrop.ItemData.ItemType.Material;
                case Group.Other:
                    return !ArmorType(sh) && !WeaponType(sh) && !AmmoType(sh)
                        && !IsTool(sh) && sh.m_itemType != ItemDrop.ItemData.ItemType.Material;
                default: return true;
            }
        }

        /// <summary>
        /// Shields are checked before the skill, so any skill a shield carries is ignored. Both
        /// magic skills share kind 9, and any other skill falls to 13, the Other label.
        /// </summary>
        private static int WeaponKind(ItemDrop.ItemData.SharedData sh)
        {
            if (sh.m_itemType == ItemDrop.ItemData.ItemType.Shield)
                return 11;
            switch (sh.m_skillType)
            {
                case Skills.SkillType.Swords: return 0;
                case Skills.SkillType.Knives: return 1;
                case Skills.SkillType.Spears: return 2;
                case Skills.SkillType.Polearms: return 3;
                case Skills.SkillType.Axes: return 4;
                case Skills.SkillType.Clubs: return 5;
                case Skills.SkillType.Unarmed: return 6;
                case Skills.SkillType.Bows: return 7;
                case Skills.SkillType.Crossbows: return 8;
                case Skills.SkillType.BloodMagic:
                case Skills.SkillType.ElementalMagic: return 9;
                default: return 13;
            }
        }

        /// <summary>
        /// The bomb test comes first because a bomb has no skill. Otherwise the skill picks the
        /// kind; for example, Crossbows gives 1, Bolts.
        /// </summary>
        private static int AmmoKind(ItemDrop.ItemData.SharedData sh)
        {
            if (IsBomb(sh))
                return 2;
            if (sh.m_skillType == Skills.SkillType.Bows)
                return 0;
            if (sh.m_skillType == Skills.SkillType.Crossbows)
                return 1;
            return 3;
        }

        /// <summary>
        /// Any armor type not listed here, such as Trinket, falls through to 6.
        /// </summary>
        private static int ArmorKind(ItemDrop.ItemData.SharedData sh)
        {
            switch (sh.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Helmet: return 0;
                case ItemDrop.ItemData.ItemType.Chest: return 1;
                case ItemDrop.ItemData.ItemType.Legs: return 2;
                case ItemDrop.ItemData.ItemType.Hands: return 3;
                case ItemDrop.ItemData.ItemType.Shoulder: return 4;
                case ItemDrop.ItemData.ItemType.Utility: return 5;
                default: return 6;
            }
        }

        /// <summary>
        /// Damage is checked alongside the skill, so a weapon with pickaxe damage is a pickaxe and
        /// one with only chop damage is an axe. Order matters: an item with both kinds of damage
        /// gives 0.
        /// </summary>
        private static int ToolKind(ItemDrop.ItemData.SharedData sh)
        {
            var d = sh.m_damages;
            if (sh.m_skillType == Skills.SkillType.Pickaxes || d.m_pickaxe > 0f) return 0;
            if (sh.m_skillType == Skills.SkillType.WoodCutting || d.m_chop > 0f) return 1;
            if (sh.m_skillType == Skills.SkillType.Farming) return 2;
            if (sh.m_skillType == Skills.SkillType.Fishing) return 3;
            if (sh.m_itemType == ItemDrop.ItemData.ItemType.Torch) return 4;
            return 5;
        }

        /// <summary>
        /// -1 for Components, Other and None tells Build to count the recipe in the group total
        /// only.
        /// </summary>
        internal static int KindOf(ItemDrop.ItemData.SharedData sh, Group g)
        {
            switch (g)
            {
                case Group.Armor: return ArmorKind(sh);
                case Group.Weapon: return WeaponKind(sh);
                case Group.Ammo: return AmmoKind(sh);
                case Group.Tools: return ToolKind(sh);
                default: return -1;
            }
        }

        /// <summary>
        /// Tools rank by chop plus pickaxe damage; for example, chop 20 and pickaxe 0 gives 20. A
        /// tool with neither falls back to its total damage. Components and Other always get 0, so
        /// their names decide the order.
        /// </summary>
        private static float Strength(ItemDrop.ItemData.SharedData sh, Group g)
        {
            switch (g)
            {
                case Group.Armor: return sh.m_armor;
                case Group.Tools:
                    var hits = sh.m_damages.m_chop + sh.m_damages.m_pickaxe;
                    return hits > 0f ? hits : sh.m_damages.GetTotalDamage();
                case Group.Weapon:
                case Group.Ammo: return sh.m_damages.GetTotalDamage();
                default: return 0f;
            }
        }

        /// <summary>
        /// Null when the recipe or its output item is missing; every key method treats that as an
        /// entry it cannot rank.
        /// </summary>
        internal static ItemDrop.ItemData.SharedData Shared(Recipe r)
        {
            return r != null && r.m_item != null ? r.m_item.m_itemData.m_shared : null;
        }

        // For a material, the equipment it turns into at a station, if any;
        // otherwise the recipe's own item.
        internal static ItemDrop.ItemData.SharedData Placed(Recipe r)
        {
            var sh = Shared(r);
            if (sh == null || sh.m_itemType != ItemDrop.ItemData.ItemType.Material)
                return sh;
            // Finished returns null before a scene exists, so in that case a material is judged as
            // itself.
            var map = Finished();
            return map != null && map.TryGetValue(r.m_item.name, out var done) ? done : sh;
        }

        // Everything that changes into something else at smelters and cooking stations.
        private static Dictionary<string, ItemDrop.ItemData.SharedData> Finished()
        {
            // A call before ZNetScene exists returns null without caching anything, so a later
            // call builds the map; once built, it is reused.
            if (finished != null)
                return finished;
            if (ZNetScene.instance == null)
                return null;
            var map = new Dictionary<string, ItemDrop.ItemData.SharedData>();
            foreach (var go in ZNetScene.instance.m_prefabs)
            {
                if (go == null)
                    continue;
                var smelter = go.GetComponent<Smelter>();
                if (smelter != null && smelter.m_conversion != null)
                    foreach (var c in smelter.m_conversion)
                        if (c != null)
                            Becomes(map, c.m_from, c.m_to);
                var station = go.GetComponent<CookingStation>();
                if (station != null && station.m_conversion != null)
                    foreach (var c in station.m_conversion)
                        if (c != null)
                            Becomes(map, c.m_from, c.m_to);
            }
            finished = map;
            return finished;
        }

        /// <summary>
        /// Only outputs that are armor, weapons, ammunition or tools are recorded. If two stations
        /// convert the same input, the prefab scanned last wins.
        /// </summary>
        private static void Becomes(Dictionary<string, ItemDrop.ItemData.SharedData> map, ItemDrop from, ItemDrop to)
        {
            if (from == null || to == null)
                return;
            var sh = to.m_itemData.m_shared;
            if (ArmorType(sh) || WeaponType(sh) || AmmoType(sh) || IsTool(sh))
                map[from.name] = sh;
        }

        /// <summary>
        /// A recipe is counted in every group it fits, so the group totals can add up to more than
        /// the number of recipes.
        /// </summary>
        internal static Model Build(IEnumerable<Recipe> recipes)
        {
            var model = new Model();
            foreach (var r in recipes)
            {
                var sh = Placed(r);
                if (sh == null)
                    continue;
                for (int i = 1; i <= 6; i++)
                {
                    if (!InGroup(sh, (Group)i))
                        continue;
                    model.Total[i]++;
                    int kind = KindOf(sh, (Group)i);
                    // A kind outside 0 to 15 still counts toward its group total but gets no
                    // per-kind count or icon.
                    if (kind < 0 || kind >= 16)
                        continue;
                    model.Kinds[i][kind]++;
                    // The first recipe of each kind supplies that kind's fallback picture.
                    if (model.Pictures[i][kind] == null)
                        model.Pictures[i][kind] = Icon(sh);
                }
            }
            return model;
        }

        private static Sprite Icon(ItemDrop.ItemData.SharedData sh)
        {
            return sh != null && sh.m_icons != null && sh.m_icons.Length > 0 ? sh.m_icons[0] : null;
        }

        /// <summary>
        /// A named representative prefab is preferred, so the picture does not depend on list
        /// order. If the name is null, the prefab or its icon is missing, or ObjectDB is not ready,
        /// the first icon Build saw for the kind is used, and that may itself be null.
        /// </summary>
        internal static Sprite KindIcon(Model model, Group g, int kind)
        {
            var names = g == Group.Tools ? ToolIcons
                : g == Group.Ammo ? AmmoIcons
                : g == Group.Weapon ? WeaponIcons
                : g == Group.Armor ? ArmorIcons : null;
            if (names != null && kind < names.Length && names[kind] != null && ObjectDB.instance != null)
            {
                var prefab = ObjectDB.instance.GetItemPrefab(names[kind]);
                var item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                var icon = item != null ? Icon(item.m_itemData.m_shared) : null;
                if (icon != null)
                    return icon;
            }
            return model.Pictures[(int)g][kind];
        }

        /// <summary>
        /// A list counts as food when at least two fifths of its resolvable recipes restore health,
        /// stamina or eitr: 4 of 10 gives 20 &gt;= 20 and is food, 3 of 10 gives 15 &lt; 20 and is
        /// not. Recipes without an item are left out of both counts, and an empty list is never
        /// food.
        /// </summary>
        internal static bool IsFoodList(IEnumerable<Recipe> recipes)
        {
            int food = 0, total = 0;
            foreach (var r in recipes)
            {
                var sh = Shared(r);
                if (sh == null)
                    continue;
                total++;
                if (sh.m_food > 0f || sh.m_foodStamina > 0f || sh.m_foodEitr > 0f)
                    food++;
            }
            return total > 0 && food * 5 >= total * 2;
        }

        // Most quality first or less first, with what can be made on top.
        internal static float[] GroupKey(Recipe r, bool can, Group g)
        {
            // The slots are craftability, kind and signed strength, then three zeros so every key
            // has six slots. dir flips the sign so that ascending order puts the strongest first
            // when HighestFirst is on; for example, 40 and 60 become -40 and -60, so 60 comes
            // first.
            var sh = Placed(r);
            float dir = SortByQoLPlugin.HighestFirst.Value ? -1f : 1f;
            // With CraftableFirst on, uncraftable recipes get 1 in the first slot and sink below
            // every craftable one, whatever their strength.
            float unmade = SortByQoLPlugin.CraftableFirst.Value && !can ? 1f : 0f;
            // Kind 99 puts an entry without an item after every real kind within its craftability
            // class.
            if (sh == null)
                return new[] { unmade, 99f, 0f, 0f, 0f, 0f };
            // Components and Other have no kind numbers, so the item type's enum value keeps items
            // of the same type together.
            float kind = g == Group.Components || g == Group.Other
                ? (float)sh.m_itemType : KindOf(sh, g);
            return new[] { unmade, kind, dir * Strength(sh, g), 0f, 0f, 0f };
        }

        /// <summary>
        /// Used when no group is selected. The slots are craftability, the item's first group, its
        /// kind and its signed strength, so the list runs from armor through weapons, ammunition,
        /// tools and components to other.
        /// </summary>
        internal static float[] ItemKey(Recipe r, bool can)
        {
            var sh = Placed(r);
            float dir = SortByQoLPlugin.HighestFirst.Value ? -1f : 1f;
            float unmade = SortByQoLPlugin.CraftableFirst.Value && !can ? 1f : 0f;
            if (sh == null)
                return new[] { unmade, 99f, 0f, 0f, 0f, 0f };
            Group g = FirstGroup(sh);
            float kind = g == Group.Components || g == Group.Other
                ? (float)sh.m_itemType : KindOf(sh, g);
            return new[] { unmade, (int)g, kind, dir * Strength(sh, g), 0f, 0f };
        }

        /// <summary>
        /// An item that fits several groups ranks under the lowest-numbered one; for example, an
        /// axe with chop damage ranks under Weapon rather than Tools.
        /// </summary>
        private static Group FirstGroup(ItemDrop.ItemData.SharedData sh)
        {
            for (int i = 1; i <= 6; i++)
                if (InGroup(sh, (Group)i))
                    return (Group)i;
            return Group.Other;
        }

        /// <summary>
        /// mode picks the first ranking value: 3 for eitr, 2 for health, 1 for stamina, anything
        /// else for biome tier. Ties fall to tier, then station level, then the sum of all three
        /// food values, each signed by dir. Non-food recipes get 1 in the second slot and sink
        /// below all food.
        /// </summary>
        internal static float[] FoodKey(Recipe r, bool can, int mode)
        {
            var sh = Shared(r);
            float dir = SortByQoLPlugin.HighestFirst.Value ? -1f : 1f;
            float unmade = SortByQoLPlugin.CraftableFirst.Value && !can ? 1f : 0f;
            if (sh == null)
                return new[] { unmade, 1f, 0f, 0f, 0f, 0f };
            float food = sh.m_food;
            float stamina = sh.m_foodStamina;
            float eitr = sh.m_foodEitr;
            bool isFood = food > 0f || stamina > 0f || eitr > 0f;
            float tier = BiomeTier(r);
            float value = mode == 3 ? eitr : mode == 2 ? food : mode == 1 ? stamina : tier;
            return new[] { unmade, isFood ? 0f : 1f, dir * value,
                dir * tier, dir * r.m_minStationLevel, dir * (food + stamina + eitr) };
        }

        /// <summary>
        /// Supplies the final tie-break; a recipe without an item gets an empty name and sorts
        /// first among otherwise equal entries.
        /// </summary>
        internal static string DisplayName(Recipe r)
        {
            var sh = Shared(r);
            return sh != null ? Localization.instance.Localize(sh.m_name) : "";
        }

        // The biome line an ingredient is listed in, or -1 if it is not listed.
        internal static int IngredientTier(string prefab)
        {
            return prefab != null && Tiers.TryGetValue(prefab, out int t) ? t : -1;
        }

        /// <summary>
        /// Takes the highest tier among the listed ingredients, or the lowest when any one
        /// ingredient suffices: tiers 0 and 2 give 2, or 0 with m_requireOnlyOneIngredient. With no
        /// listed ingredient the station level stands in, so level 3 gives tier 2 and level 0
        /// clamps to 0. The result is cached per Recipe object, and nothing here clears that cache.
        /// </summary>
        internal static int BiomeTier(Recipe r)
        {
            if (tierCache.TryGetValue(r, out int cached))
                return cached;
            int tier = -1;
            if (r.m_resources != null)
                foreach (var req in r.m_resources)
                {
                    int t = req != null && req.m_resItem != null ? IngredientTier(req.m_resItem.name) : -1;
                    if (t >= 0)
                        tier = tier < 0 ? t : r.m_requireOnlyOneIngredient
                            ? Math.Min(tier, t) : Math.Max(tier, t);
                }
            if (tier < 0)
                tier = Mathf.Clamp(r.m_minStationLevel - 1, 0, 7);
            tierCache[r] = tier;
            return tier;
        }

        /// <summary>
        /// Returns the highest MainResource tier among the ingredients of any recipe the player
        /// knows, or 0 if there are none; for example, knowing one recipe that needs Iron gives 2.
        /// The scan over every recipe is reused for the same player for two seconds.
        /// </summary>
        internal static int HighestUnlocked(Player player)
        {
            if (player == null || ObjectDB.instance == null)
                return 0;
            // unlockedAt starts at -10, so the first call never takes the cached value.
            if (player == unlockedFor && Time.time - unlockedAt < 2f)
                return unlocked;
            int ceiling = 0;
            foreach (var r in ObjectDB.instance.m_recipes)
            {
                if (r == null || r.m_item == null || r.m_resources == null)
                    continue;
                if (!player.IsRecipeKnown(r.m_item.m_itemData.m_shared.m_name))
                    continue;
                foreach (var req in r.m_resources)
                {
                    int t;
                    if (req != null && req.m_resItem != null
                        && MainResource.TryGetValue(req.m_resItem.name, out t) && t > ceiling)
                        ceiling = t;
                }
            }
            unlockedFor = player;
            unlockedAt = Time.time;
            unlocked = ceiling;
            return ceiling;
        }

        /// <summary>
        /// Maps each space-separated word to the index of its line, ignoring case; a name listed on
        /// two lines keeps the later line's index.
        /// </summary>
        private static Dictionary<string, int> BuildTiers()
        {
            var tiers = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < TierLists.Length; i++)
                foreach (var word in TierLists[i].Split(' '))
                    if (word.Length > 0)
                        tiers[word] = i;
            return tiers;
        }

        // Ingredients by biome, one line per biome from the first onward.
        private static readonly string[] TierLists = {
            "Wood Stone Flint Resin LeatherScraps DeerHide Feathers BoneFragments Coal RoundLog HardAntler " +
            "Dandelion Raspberry Honey Mushroom RawMeat CookedMeat NeckTail CookedDeerMeat DeerMeat BoarMeat " +
            "Fish1 Fish2 FishRaw TrophyDeer TrophyBoar TrophyNeck TrophyGreydwarf IT_MeadowsCore IT_MeadowsShard",
            "FineWood Copper Tin Bronze TrollHide ElderBark Blueberries Carrot Thistle GreydwarfEye " +
            "AncientSeed SurtlingCore ChickenEgg BjornHide BjornPaw CookedBjornMeat BjornMeat CuredSquirrelHamstring " +
            "Ruby AmberPearl Guck Amber TrophyBjorn TrophyGreydwarfShaman TrophySkeleton TrophyTroll " +
            "TrophyFrostTroll SpiceForests IT_BlackForestCore IT_BlackForestShard",
            "Iron Chain Root Entrails Bloodbag Ooze Turnip WitheredBone SerpentMeat SerpentMeatCooked " +
            "SerpentScale Chitin GiantBloodSack FishCooked Fish3 Fish4_cave Fish5 Fish6 FreshSeaweed " +
            "TrophyLeech TrophySurtling TrophyAbomination TrophySerpent TrophyDraugr SpiceOceans " +
            "IT_SwampCore IT_SwampShard",
            "Silver WolfPelt WolfFang WolfMeat CookedWolfMeat WolfClaw WolfHairBundle DragonTear Obsidian " +
            "Crystal FreezeGland Onion YmirRemains UndeadBjornRibcage Fish7 Fish8 TrophyWolf TrophyFenring " +
            "TrophyHatchling TrophySGolem TrophyCultist TrophyDraugrElite SpiceMountains " +
            "IT_MountainsCore IT_MountainsShard",
            "BlackMetal LinenThread Flax Barley BarleyFlour Cloudberry LoxMeat CookedLoxMeat LoxPelt Needle Tar " +
            "Bread BreadDough LoxPie Fish9 Fish10 TrophyGoblin TrophyGoblinBrute TrophyLox SpicePlains " +
            "IT_PlainsCore IT_PlainsShard",
            "Eitr Carapace YggdrasilWood Sap MushroomJotunPuffs MushroomMagecap Mandible BugMeat CookedBugMeat " +
            "HareMeat MisthareSupreme RoyalJelly ScaleHide Wisp BlackMarble BlackCore CeramicPlate DvergrKeyFragment " +
            "YggdrasilPorridge ChickenMeat Fish11 TrophySeeker TrophyGjall TrophyTick SpiceMistlands " +
            "IT_MistlandsCore IT_MistlandsShard",
            "FlametalNew Vineberry Fiddleheadfern AsksvinMeat CookedAsksvinMeat VoltureMeat VoltureEgg " +
            "MushroomSmokePuff AskHide AskBladder CharredBone Grausten MorgenSinew MorgenHeart SulfurStone " +
            "Blackwood ProustitePowder GemstoneRed GemstoneBlue GemstoneGreen BonemawSerpentTooth FaderEmber " +
            "MoltenCore ScorchingMedley CelestialFeather Voidplasm Ectoplasm " +
            "TrophyMorgen TrophyCharredMelee TrophyFallenValkyrie SpiceAshlands IT_AshlandsCore IT_AshlandsShard",
            "Gold Frostwood MooseMeat CookedMooseMeat MooseHide MooseSinew ElakingHairBundle SealBlubber " +
            "SealHide Oat OatFlour OatMilk Poteitr Kale Lingonberry Ice NornThread BarkaBranch MoleClaws " +
            "CrownJewel Fish12 TrophyMoose SpiceDeepNorth" };

        /// <summary>
        /// Static fields initialize in textual order, so TierLists must stay declared above this
        /// line, or BuildTiers would read a null array.
        /// </summary>
        private static readonly Dictionary<string, int> Tiers = BuildTiers();
        private static readonly Dictionary<Recipe, int> tierCache = new Dictionary<Recipe, int>();

        // The key materials that mark how far a player has progressed, by biome.
        private static readonly Dictionary<string, int> MainResource = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { "Bronze", 1 }, { "Copper", 1 }, { "Tin", 1 }, { "Iron", 2 }, { "Silver", 3 },
            { "BlackMetal", 4 }, { "Carapace", 5 }, { "Eitr", 5 }, { "YggdrasilWood", 5 },
            { "FlametalNew", 6 }, { "Gold", 7 }, { "Frostwood", 7 }, { "MooseHide", 7 }, { "NornThread", 7 }
        };

        private static float unlockedAt = -10f;

        /// <summary>
        /// Localization keys and fallback names per tier, indexed 0 to 7 in the same order as
        /// TierLists.
        /// </summary>
        private static readonly string[] BiomeKeys = {
            "meadows", "blackforest", "swamp", "mountain", "plains", "mistlands", "ashlands", "deepnorth" };
        private static readonly string[] BiomeFallback = {
            "Meadows", "Black Forest", "Swamp", "Mountains", "Plains", "Mistlands", "Ashlands", "Deep North" };
        /// <summary>
        /// The translated name is used unless localization is absent or gives an empty string or an
        /// untranslated token still containing biome_, in which case the fixed fallback is used.
        /// Tiers outside 0 to 7 give an empty string.
        /// </summary>
        internal static string BiomeName(int tier)
        {
            if (tier < 0 || tier >= BiomeKeys.Length)
                return "";
            var text = Localization.instance != null
                ? Localization.instance.Localize("$biome_" + BiomeKeys[tier]) : "";
            return !string.IsNullOrEmpty(text) && !text.Contains("biome_") ? text : BiomeFallback[tier];
        }

        /// <summary>
        /// Loops over a's key length, so both keys must be the same length; every key method meets
        /// this by returning six values. Equal keys fall back to the display name, ignoring case.
        /// </summary>
        internal sealed class EntryComparer : IComparer<Entry>
        {
            public int Compare(Entry a, Entry b)
            {
                for (int i = 0; i < a.Key.Length; i++)
                {
                    int c = a.Key[i].CompareTo(b.Key[i]);
                    if (c != 0)
                        return c;
                }
                return string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase);
            }
        }
    }
}
