/*
 * Sorts craftable items into display groups (armor, weapons, ammo, tools, components, other) and
 * into kinds within each group, counts them for a recipe list, and builds float-array sort keys.
 * EntryComparer compares those keys slot by slot and falls back to the localized name. A material
 * that a smelter or cooking station turns into gear is ranked as that gear, using a map built once
 * from the scene's prefabs. Food lists get their own key from food values and an ingredient-based
 * biome tier, cached per recipe. It also reports the highest main-resource tier among known
 * recipes, cached for two seconds, and gives biome display names.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace SortByQoL;

internal static class Rank
{
    /// <summary>
    /// Build and FirstGroup step from Armor to Other by incrementing, so these members must stay in
    /// this order and contiguous, with None before Armor. The int values also index Model's arrays
    /// and form the group slot of ItemKey.
    /// </summary>
    internal enum Group { None, Armor, Weapon, Ammo, Tools, Components, Other }

    /// <summary>
    /// Indexed by ArmorKind: 0 Helmet, 1 Chest, 2 Legs, 3 Hands, 4 Shoulder, 5 Utility. Every other
    /// armor type falls to 6, labelled Trinkets.
    /// </summary>
    private static readonly string[] ArmorLabels = { "Helmets", "Chests", "Legs", "Gloves", "Capes", "Belts", "Trinkets" };
    /// <summary>
    /// Indexed by WeaponKind. Slots 10 and 12 are null because WeaponKind never returns them.
    /// Shields take slot 11, and any unlisted skill takes slot 13.
    /// </summary>
    private static readonly string[] WeaponLabels =
        { "Swords", "Knives", "Spears", "Polearms", "Axes", "Clubs", "Fists", "Bows", "Crossbows", "Staffs", null, "Shields", null, "Other" };
    /// <summary>
    /// Indexed by ToolKind, 0 to 5. "Axes" here is the woodcutting kind.
    /// </summary>
    private static readonly string[] ToolLabels = { "Pickaxes", "Axes", "Farming", "Fishing", "Light", "Other" };
    /// <summary>
    /// Indexed by AmmoKind. Slot 2 holds bombs, which are weapon-typed items picked out by IsBomb.
    /// </summary>
    private static readonly string[] AmmoLabels = { "Arrows", "Bolts", "Bombs", "Other" };

    /// <summary>
    /// None, and any value outside the enum, gives an empty string.
    /// </summary>
    internal static string GroupLabel(Group g) => g switch
    {
        Group.Armor => "Armor",
        Group.Weapon => "Weapons",
        Group.Ammo => "Ammunition",
        Group.Tools => "Tools",
        Group.Components => "Components",
        Group.Other => "Other",
        _ => "",
    };

    /// <summary>
    /// Components, Other and None have no kinds, so they get null here and -1 from KindOf. The
    /// returned arrays are the shared static ones, so writing into them changes them for every
    /// caller.
    /// </summary>
    internal static string[] KindLabels(Group g) => g switch
    {
        Group.Armor => ArmorLabels,
        Group.Weapon => WeaponLabels,
        Group.Ammo => AmmoLabels,
        Group.Tools => ToolLabels,
        _ => null,
    };

    // --- what kind of thing an item is ---

    private static bool WeaponType(ItemDrop.ItemData.SharedData sh) => sh.m_itemType switch
    {
        ItemDrop.ItemData.ItemType.OneHandedWeapon
        or ItemDrop.ItemData.ItemType.Bow
        or ItemDrop.ItemData.ItemType.Shield
        or ItemDrop.ItemData.ItemType.TwoHandedWeapon
        or ItemDrop.ItemData.ItemType.Attach_Atgeir
        or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft => true,
        _ => false,
    };

    private static bool AmmoType(ItemDrop.ItemData.SharedData sh) =>
        sh.m_itemType is ItemDrop.ItemData.ItemType.Ammo or ItemDrop.ItemData.ItemType.AmmoNonEquipable;

    /// <summary>
    /// The is-pattern binds before &amp;&amp;, so this means a one- or two-handed weapon whose
    /// skill is None. Such items are moved out of Weapons and into Ammo.
    /// </summary>
    private static bool IsBomb(ItemDrop.ItemData.SharedData sh) =>
        sh.m_itemType is ItemDrop.ItemData.ItemType.OneHandedWeapon
        or ItemDrop.ItemData.ItemType.TwoHandedWeapon
        && sh.m_skillType == Skills.SkillType.None;

    private static bool ArmorType(ItemDrop.ItemData.SharedData sh) => sh.m_itemType switch
    {
        ItemDrop.ItemData.ItemType.Helmet
        or ItemDrop.ItemData.ItemType.Chest
        or ItemDrop.ItemData.ItemType.Legs
        or ItemDrop.ItemData.ItemType.Shoulder
        or ItemDrop.ItemData.ItemType.Hands
        or ItemDrop.ItemData.ItemType.Utility
        or ItemDrop.ItemData.ItemType.Trinket => true,
        _ => false,
    };

    private static bool ToolSkill(Skills.SkillType s) =>
        s is Skills.SkillType.Pickaxes
        or Skills.SkillType.WoodCutting
        or Skills.SkillType.Farming
        or Skills.SkillType.Fishing;

    /// <summary>
    /// Covers Tool and Torch items, plus weapon-typed items other than shields that use a tool
    /// skill, such as a two-handed item with the Pickaxes skill. These are kept out of the Weapons
    /// group.
    /// </summary>
    private static bool ToolOnly(ItemDrop.ItemData.SharedData sh) =>
        sh.m_itemType is ItemDrop.ItemData.ItemType.Tool or ItemDrop.ItemData.ItemType.Torch
        || (WeaponType(sh) && sh.m_itemType != ItemDrop.ItemData.ItemType.Shield && ToolSkill(sh.m_skillType));

    private static bool IsTool(ItemDrop.ItemData.SharedData sh)
    {
        if (ToolOnly(sh)) return true;
        // An item like this can still pass the Weapon test, since Axes is not a tool skill. A
        // battle axe with chop damage therefore counts in both Weapons and Tools.
        return sh.m_itemType is ItemDrop.ItemData.ItemType.OneHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeapon
            && (sh.m_damages.m_chop > 0f || sh.m_damages.m_pickaxe > 0f);
    }

    /// <summary>
    /// Groups overlap, and Build counts an item in each group it matches. Other is whatever no
    /// armor, weapon, ammo, tool or material test claims, and None matches every item.
    /// </summary>
    internal static bool InGroup(ItemDrop.ItemData.SharedData sh, Group g) => g switch
    {
        Group.Armor => ArmorType(sh),
        Group.Weapon => WeaponType(sh) && !ToolOnly(sh) && !IsBomb(sh),
        Group.Ammo => AmmoType(sh) || IsBomb(sh),
        Group.Tools => IsTool(sh),
        Group.Components => sh.m_itemType == ItemDrop.ItemData.ItemType.Material,
        Group.Other => !ArmorType(sh) && !WeaponType(sh) && !AmmoType(sh) && !IsTool(sh)
            && sh.m_itemType != ItemDrop.ItemData.ItemType.Material,
        _ => true,
    };

    // --- what kind it is within the group ---

    private static int WeaponKind(ItemDrop.ItemData.SharedData sh)
    {
        // Shields are tested before the skill switch, so a shield goes to kind 11 whatever its
        // skill.
        if (sh.m_itemType == ItemDrop.ItemData.ItemType.Shield) return 11;
        // Skills not listed here, tool skills included, map to 13, the "Other" slot.
        return sh.m_skillType switch
        {
            Skills.SkillType.Swords => 0,
            Skills.SkillType.Knives => 1,
            Skills.SkillType.Spears => 2,
            Skills.SkillType.Polearms => 3,
            Skills.SkillType.Axes => 4,
            Skills.SkillType.Clubs => 5,
            Skills.SkillType.Unarmed => 6,
            Skills.SkillType.Bows => 7,
            Skills.SkillType.Crossbows => 8,
            Skills.SkillType.ElementalMagic or Skills.SkillType.BloodMagic => 9,
            _ => 13,
        };
    }

    private static int AmmoKind(ItemDrop.ItemData.SharedData sh)
    {
        // Bombs are weapon-typed with no skill, so they are checked first. Otherwise the skill
        // decides: Bows gives arrows and Crossbows gives bolts.
        if (IsBomb(sh)) return 2;
        if (sh.m_skillType == Skills.SkillType.Bows) return 0;
        if (sh.m_skillType == Skills.SkillType.Crossbows) return 1;
        return 3;
    }

    private static int ArmorKind(ItemDrop.ItemData.SharedData sh) => sh.m_itemType switch
    {
        ItemDrop.ItemData.ItemType.Helmet => 0,
        ItemDrop.ItemData.ItemType.Chest => 1,
        ItemDrop.ItemData.ItemType.Legs => 2,
        ItemDrop.ItemData.ItemType.Hands => 3,
        ItemDrop.ItemData.ItemType.Shoulder => 4,
        ItemDrop.ItemData.ItemType.Utility => 5,
        _ => 6,
    };

    /// <summary>
    /// The checks run in order. An item with pickaxe damage and the WoodCutting skill is kind 0. A
    /// torch with a tool skill takes that skill's kind rather than 4.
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

    // Which kind, a group maps back into its own kind list. -1 for the flat groups.
    internal static int KindOf(ItemDrop.ItemData.SharedData sh, Group g) => g switch
    {
        Group.Armor => ArmorKind(sh),
        Group.Weapon => WeaponKind(sh),
        Group.Ammo => AmmoKind(sh),
        Group.Tools => ToolKind(sh),
        _ => -1,
    };

    /// <summary>
    /// For tools, the chop plus pickaxe damage is used when it is positive, otherwise the total
    /// damage. For example, chop 30 and pickaxe 0 gives 30. Groups without a strength get 0, so
    /// they order by kind and then by name.
    /// </summary>
    private static float Strength(ItemDrop.ItemData.SharedData sh, Group g) => g switch
    {
        Group.Armor => sh.m_armor,
        Group.Tools => sh.m_damages.m_chop + sh.m_damages.m_pickaxe is var t && t > 0f ? t : sh.m_damages.GetTotalDamage(),
        Group.Weapon or Group.Ammo => sh.m_damages.GetTotalDamage(),
        _ => 0f,
    };

    /// <summary>
    /// Unity's bool test on m_item treats a destroyed item as missing. A null recipe or a missing
    /// item gives null.
    /// </summary>
    internal static ItemDrop.ItemData.SharedData Shared(Recipe r) =>
        r != null && r.m_item ? r.m_item.m_itemData.m_shared : null;

    // A material counts as what a smelter or cooking station turns it into, when that is gear.
    internal static ItemDrop.ItemData.SharedData Placed(Recipe r)
    {
        var sh = Shared(r);
        // Non-materials, and null, are returned unchanged.
        if (sh == null || sh.m_itemType != ItemDrop.ItemData.ItemType.Material) return sh;
        // If the map can't be built yet, or has no entry for this prefab name, the material is
        // ranked as itself.
        return Finished() is { } map && map.TryGetValue(r.m_item.name, out var done) ? done : sh;
    }

    /// <summary>
    /// Built once and never rebuilt; stays null until a ZNetScene exists.
    /// </summary>
    private static Dictionary<string, ItemDrop.ItemData.SharedData> finished;

    private static Dictionary<string, ItemDrop.ItemData.SharedData> Finished()
    {
        if (finished != null) return finished;
        // Returns null without caching while there is no scene, so a later call tries again.
        if (ZNetScene.instance == null) return null;

        var map = new Dictionary<string, ItemDrop.ItemData.SharedData>();
        foreach (var prefab in ZNetScene.instance.m_prefabs)
        {
            if (!prefab) continue;

            // Reads the conversion tables of every smelter and cooking station prefab in the
            // scene.
            if (prefab.GetComponent<Smelter>() is { m_conversion: { } table })
                foreach (var c in table) if (c != null) Becomes(map, c.m_from, c.m_to);

            if (prefab.GetComponent<CookingStation>() is { m_conversion: { } food })
                foreach (var c in food) if (c != null) Becomes(map, c.m_from, c.m_to);
        }

        finished = map;
        return finished;
    }

    /// <summary>
    /// Only gear outputs are stored, so ore that becomes a bar (a material) stays under Components.
    /// A later conversion with the same input overwrites an earlier one.
    /// </summary>
    private static void Becomes(Dictionary<string, ItemDrop.ItemData.SharedData> map, ItemDrop from, ItemDrop to)
    {
        if (!from || !to) return;
        var sh = to.m_itemData.m_shared;
        if (ArmorType(sh) || WeaponType(sh) || AmmoType(sh) || IsTool(sh))
            map[from.name] = sh;
    }

    // --- tallies ---

    internal static Model Build(IEnumerable<Recipe> recipes)
    {
        // Each recipe is counted once in every group it matches, so group totals can add up to
        // more than the number of recipes.
        var m = new Model();
        foreach (var r in recipes)
        {
            var sh = Placed(r);
            if (sh == null) continue;
            // Starts at Armor, so None is never tallied.
            for (var g = Group.Armor; g <= Group.Other; g++)
            {
                if (!InGroup(sh, g)) continue;
                m.Total[(int)g]++;
                var k = KindOf(sh, g);
                // Kind indices outside 0 to 15, including the -1 of the flat groups, are not
                // counted.
                if (k >= 0 && k < 16) m.Kinds[(int)g][k]++;
            }
        }
        return m;
    }

    // A list counts as food when at least two in five of its items feed.
    internal static bool IsFoodList(IEnumerable<Recipe> recipes)
    {
        // Recipes with no item count on neither side. For 10 items, 4 feeding gives 20 >= 20, so
        // it is a food list; 3 feeding gives 15 < 20, so it is not. An empty list is never a food
        // list.
        int items = 0, food = 0;
        foreach (var r in recipes)
        {
            var sh = Shared(r);
            if (sh == null) continue;
            items++;
            if (sh.m_food > 0f || sh.m_foodStamina > 0f || sh.m_foodEitr > 0f) food++;
        }
        return items > 0 && food * 5 >= items * 2;
    }

    // --- sort keys ---

    internal static float[] GroupKey(Recipe r, bool can, Group g)
    {
        // Key slots are: lead (1 puts uncraftable items after craftable ones when CraftableFirst
        // is on), kind, then signed strength. Zeros pad the key to six slots, because
        // EntryComparer reads b's key at each index of a's. dir of -1 negates strength so that
        // ascending order shows the highest first.
        var sh = Placed(r);
        var dir = SortByQoLPlugin.HighestFirst.Value ? -1f : 1f;
        var lead = SortByQoLPlugin.CraftableFirst.Value && !can ? 1f : 0f;
        // A recipe with no item gets kind 99, after every real kind.
        if (sh == null) return new float[] { lead, 99, 0, 0, 0, 0 };
        // The flat groups have no kind list, so the raw item-type value orders them instead.
        var kind = g is Group.Components or Group.Other ? (int)sh.m_itemType : KindOf(sh, g);
        return new float[] { lead, kind, dir * Strength(sh, g), 0, 0, 0 };
    }

    /// <summary>
    /// Returns the earliest matching group in enum order, so an item that is in both Weapons and
    /// Tools ranks as a weapon.
    /// </summary>
    private static Group FirstGroup(ItemDrop.ItemData.SharedData sh)
    {
        for (var g = Group.Armor; g <= Group.Other; g++)
            if (InGroup(sh, g)) return g;
        return Group.Other;
    }

    /// <summary>
    /// mode 1 ranks by stamina, 2 by health (m_food), 3 by eitr, and any other value by biome tier.
    /// </summary>
    internal static float[] FoodKey(Recipe r, bool can, int mode)
    {
        var sh = Shared(r);
        var dir = SortByQoLPlugin.HighestFirst.Value ? -1f : 1f;
        var lead = SortByQoLPlugin.CraftableFirst.Value && !can ? 1f : 0f;
        // A missing item takes the same second slot as non-food, after every feeding item.
        if (sh == null) return new float[] { lead, 1, 0, 0, 0, 0 };

        var food = sh.m_food;
        var stam = sh.m_foodStamina;
        var eitr = sh.m_foodEitr;
        var valued = food > 0f || stam > 0f || eitr > 0f;

        // Biome tier is the default; the other modes fall back on it next.
        var tier = BiomeTier(r);
        var main = mode switch { 3 => eitr, 2 => food, 1 => stam, _ => tier };

        // The second slot puts feeding items before non-feeding ones. After the main value come
        // tier, station level and total food value. With HighestFirst, tier 3 becomes -3 and sorts
        // before tier 1 at -1.
        return new float[] { lead, valued ? 0 : 1, dir * main, dir * tier, dir * r.m_minStationLevel, dir * (food + stam + eitr) };
    }

    internal static string DisplayName(Recipe r)
    {
        var sh = Shared(r);
        // The name is the last tie-breaker in EntryComparer; a missing item gives an empty name.
        return sh == null ? "" : Localization.instance.Localize(sh.m_name);
    }

    // Without a chosen group, items sort by their first group, then kind, then strength.
    internal static float[] ItemKey(Recipe r, bool can)
    {
        // Key slots are lead, group, kind, signed strength and two zeros. The group slot comes
        // before kind, so raw item-type kinds only compare within the same group.
        var sh = Placed(r);
        var dir = SortByQoLPlugin.HighestFirst.Value ? -1f : 1f;
        var lead = SortByQoLPlugin.CraftableFirst.Value && !can ? 1f : 0f;
        if (sh == null) return new float[] { lead, 99, 0, 0, 0, 0 };

        var g = FirstGroup(sh);
        var kind = g is Group.Components or Group.Other ? (int)sh.m_itemType : KindOf(sh, g);
        return new float[] { lead, (int)g, kind, dir * Strength(sh, g), 0, 0 };
    }

    // --- biome tiers, from the recipe's ingredients ---

    private static readonly string[] TierLists =
    {
        "Wood Stone Flint Resin LeatherScraps DeerHide Feathers BoneFragments Coal RoundLog HardAntler "
            + "Dandelion Raspberry Honey Mushroom RawMeat CookedMeat NeckTail CookedDeerMeat DeerMeat BoarMeat "
            + "Fish1 Fish2 FishRaw TrophyDeer TrophyBoar TrophyNeck TrophyGreydwarf",
        "FineWood Copper Tin Bronze TrollHide ElderBark Blueberries Carrot Thistle GreydwarfEye AncientSeed "
            + "SurtlingCore ChickenEgg BjornHide BjornPaw CookedBjornMeat BjornMeat CuredSquirrelHamstring "
            + "Ruby AmberPearl Guck Amber TrophyBjorn TrophyGreydwarfShaman TrophySkeleton TrophyTroll "
            + "TrophyFrostTroll SpiceForests",
        "Iron Chain Root Entrails Bloodbag Ooze Turnip WitheredBone SerpentMeat SerpentMeatCooked SerpentScale "
            + "Chitin GiantBloodSack FishCooked Fish3 Fish4_cave Fish5 Fish6 FreshSeaweed TrophyLeech "
            + "TrophySurtling TrophyAbomination TrophySerpent TrophyDraugr SpiceOceans",
        "Silver WolfPelt WolfFang WolfMeat CookedWolfMeat WolfClaw WolfHairBundle DragonTear Obsidian Crystal "
            + "FreezeGland Onion YmirRemains UndeadBjornRibcage Fish7 Fish8 TrophyWolf TrophyFenring "
            + "TrophyHatchling TrophySGolem TrophyCultist TrophyDraugrElite SpiceMountains",
        "BlackMetal LinenThread Flax Barley BarleyFlour Cloudberry LoxMeat CookedLoxMeat LoxPelt Needle Tar "
            + "Bread BreadDough LoxPie Fish9 Fish10 TrophyGoblin TrophyGoblinBrute TrophyLox SpicePlains",
        "Eitr Carapace YggdrasilWood Sap MushroomJotunPuffs MushroomMagecap Mandible BugMeat CookedBugMeat "
            + "HareMeat MisthareSupreme RoyalJelly ScaleHide Wisp BlackMarble BlackCore CeramicPlate "
            + "DvergrKeyFragment YggdrasilPorridge ChickenMeat Fish11 TrophySeeker TrophyGjall TrophyTick "
            + "SpiceMistlands",
        "FlametalNew Vineberry Fiddleheadfern AsksvinMeat CookedAsksvinMeat VoltureMeat VoltureEgg "
            + "MushroomSmokePuff AskHide AskBladder CharredBone Grausten MorgenSinew MorgenHeart "
            + "SulfurStone Blackwood ProustitePowder GemstoneRed GemstoneBlue GemstoneGreen BonemawSerpentTooth "
            + "FaderEmber MoltenCore ScorchingMedley CelestialFeather Voidplasm Ectoplasm TrophyMorgen "
            + "TrophyCharredMelee TrophyFallenValkyrie SpiceAshlands",
        "Gold Frostwood MooseMeat CookedMooseMeat MooseHide MooseSinew ElakingHairBundle SealBlubber SealHide "
            + "Oat OatFlour OatMilk Poteitr Kale Lingonberry Ice NornThread BarkaBranch MoleClaws CrownJewel "
            + "Fish12 TrophyMoose SpiceDeepNorth",
    };

    /// <summary>
    /// Static field initializers run in textual order. This must stay below TierLists, or
    /// BuildTiers would see it unset.
    /// </summary>
    internal static readonly Dictionary<string, int> Tiers = BuildTiers();

    private static Dictionary<string, int> BuildTiers()
    {
        // Matching ignores case. Each tier number is the entry's position in TierLists, 0 to 7,
        // which lines up with BiomeKeys.
        var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var tier = 0; tier < TierLists.Length; tier++)
            foreach (var prefab in TierLists[tier].Split(' '))
                if (prefab.Length > 0) map[prefab] = tier;
        return map;
    }

    /// <summary>
    /// Gives -1 for null or for a name in no tier list.
    /// </summary>
    internal static int IngredientTier(string prefab) =>
        prefab != null && Tiers.TryGetValue(prefab, out var t) ? t : -1;

    // Or-one costs the cheapest ingredient, anything else the costliest.
    private static readonly Dictionary<Recipe, int> tierCache = new();

    internal static int BiomeTier(Recipe r)
    {
        if (tierCache.TryGetValue(r, out var cached)) return cached;

        int tier = -1;
        if (r.m_resources != null)
        {
            foreach (var req in r.m_resources)
            {
                var t = req != null && req.m_resItem ? IngredientTier(req.m_resItem.name) : -1;
                if (t < 0) continue;
                // Unlisted ingredients are ignored. With Wood (0) and Iron (2) the tier is 2, or 0
                // when any one ingredient suffices.
                tier = tier < 0 ? t : r.m_requireOnlyOneIngredient ? Math.Min(tier, t) : Math.Max(tier, t);
            }
        }
        // Basics and anything not listed above fall back to the station.
        if (tier < 0) tier = Mathf.Clamp(r.m_minStationLevel - 1, 0, 7);

        tierCache[r] = tier;
        return tier;
    }

    /// <summary>
    /// Values match positions in TierLists. Tier 0 has no entry, so knowing only basic recipes
    /// gives 0.
    /// </summary>
    private static readonly Dictionary<string, int> MainResource = new(StringComparer.OrdinalIgnoreCase)
    {
        { "Bronze", 1 }, { "Copper", 1 }, { "Tin", 1 },
        { "Iron", 2 },
        { "Silver", 3 },
        { "BlackMetal", 4 },
        { "Carapace", 5 }, { "Eitr", 5 }, { "YggdrasilWood", 5 },
        { "FlametalNew", 6 },
        { "Gold", 7 }, { "Frostwood", 7 }, { "MooseHide", 7 }, { "NornThread", 7 },
    };

    private static Player unlockedFor;
    /// <summary>
    /// Starts at -10 so the two-second check can't pass before the first real computation.
    /// </summary>
    private static float unlockedAt = -10f;
    private static int unlocked;

    // The highest tier among the main resources of the recipes the player knows,
    // kept for two seconds.
    internal static int HighestUnlocked(Player player)
    {
        // With no player or object database the result is 0, and it is not cached.
        if (player == null || ObjectDB.instance == null) return 0;
        // The cached value is reused only for the same player reference within two seconds; any
        // other player recomputes at once.
        if (player == unlockedFor && Time.time - unlockedAt < 2f) return unlocked;

        int high = 0;
        foreach (var r in ObjectDB.instance.m_recipes)
        {
            if (r == null || !r.m_item || r.m_resources == null) continue;
            // Knowledge is checked by the item's shared name token, not its prefab name.
            if (!player.IsRecipeKnown(r.m_item.m_itemData.m_shared.m_name)) continue;
            foreach (var req in r.m_resources)
                if (req != null && req.m_resItem && MainResource.TryGetValue(req.m_resItem.name, out var t) && t > high)
                    high = t;
        }

        unlockedFor = player;
        unlockedAt = Time.time;
        unlocked = high;
        return high;
    }

    // --- biome names, from the game's own localization ---

    private static readonly string[] BiomeKeys = { "meadows", "blackforest", "swamp", "mountain", "plains", "mistlands", "ashlands", "deepnorth" };
    /// <summary>
    /// Aligned by index with BiomeKeys and used when localization gives nothing usable.
    /// </summary>
    private static readonly string[] BiomeFallback = { "Meadows", "Black Forest", "Swamp", "Mountains", "Plains", "Mistlands", "Ashlands", "Deep North" };

    internal static string BiomeName(int tier)
    {
        if (tier < 0 || tier >= BiomeKeys.Length) return "";
        var s = Localization.instance != null ? Localization.instance.Localize("$biome_" + BiomeKeys[tier]) : "";
        // A result that is empty or still holds "biome_" counts as untranslated, so the fallback
        // name is used. A tier out of range gives an empty string.
        return !string.IsNullOrEmpty(s) && !s.Contains("biome_") ? s : BiomeFallback[tier];
    }

    /// <summary>
    /// The first differing key slot decides. Keys that are equal in every slot fall back to the
    /// display name, ignoring case in the current culture. Every key builder returns six slots, and
    /// keys being compared must be the same length.
    /// </summary>
    internal sealed class EntryComparer : IComparer<Entry>
    {
        public int Compare(Entry a, Entry b)
        {
            for (var i = 0; i < a.Key.Length; i++)
            {
                var d = a.Key[i].CompareTo(b.Key[i]);
                if (d != 0) return d;
            }
            return string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase);
        }
    }
}
