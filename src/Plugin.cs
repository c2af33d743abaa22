/*
 * Starts the add-on: Awake binds every setting, applies the Harmony patch classes in three groups
 * and counts how many went in, so the settings page can show it. Two groups also decide whether a
 * feature runs at all: the chest filter and the larger stacks stay off unless every patch of their
 * group applied. A prefix on six ZInput queries answers false while the search field is typing.
 * Update drives autofill and the pending requests every frame. OnDestroy removes every patch made
 * under this plugin's Harmony id.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using UnityEngine;

namespace SortByQoL
{
    /// <summary>
    /// Id is also the id of the Harmony instance made in Awake, so UnpatchSelf in OnDestroy removes
    /// the patches made through it.
    /// </summary>
    [BepInPlugin(Id, "SortByQoL", Version)]
    public sealed class SortByQoLPlugin : BaseUnityPlugin
    {
        public const string Id = "welbevik.sortbyqol";
        public const string Version = "1.0.4";

        /// <summary>
        /// Set at the start of Awake; the patch classes and helpers write through it, so it is null
        /// until Awake has run.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;

        /// <summary>
        /// These entries are shared by the rest of the add-on and are set only in Awake and
        /// BindSwitches; reading .Value before that throws on a null entry.
        /// </summary>
        internal static ConfigEntry<bool> AutoRepair;
        internal static ConfigEntry<bool> HighestFirst;
        internal static ConfigEntry<bool> CraftableFirst;
        internal static ConfigEntry<float> NearbyRange;
        internal static ConfigEntry<bool> FilterDrawer;
        internal static ConfigEntry<bool> SearchBox;
        internal static ConfigEntry<bool> RecipePins;
        internal static ConfigEntry<bool> MultiOn;
        internal static ConfigEntry<bool> CraftFromChests;
        internal static ConfigEntry<bool> BuildFromChests;
        internal static ConfigEntry<bool> ButtonsOn;
        internal static ConfigEntry<bool> TrashOn;
        internal static ConfigEntry<bool> ChestFilterOn;
        internal static ConfigEntry<bool> SharedOn;
        internal static ConfigEntry<bool> AutofillOn;
        internal static ConfigEntry<bool> ShiftFill;
        internal static ConfigEntry<bool> FuelBarOn;
        internal static ConfigEntry<bool> LootOn;
        internal static ConfigEntry<float> CraftRange;
        internal static ConfigEntry<float> AutofillRange;
        internal static ConfigEntry<float> AutofillSeconds;
        internal static ConfigEntry<int> StackTimes;
        internal static ConfigEntry<bool> StacksOn;
        internal static ConfigEntry<bool> PickupListOn;
        internal static ConfigEntry<float> PickupListX;
        internal static ConfigEntry<float> PickupListY;
        internal static ConfigEntry<KeyboardShortcut> QuickStackKey;
        internal static ConfigEntry<KeyboardShortcut> RestockKey;
        internal static ConfigEntry<KeyboardShortcut> SortKey;
        internal static ConfigEntry<KeyboardShortcut> TrashKey;
        internal static ConfigEntry<KeyboardShortcut> LootFilterKey;
        internal static ConfigEntry<KeyboardShortcut> LootPageKey;
        internal static ConfigEntry<KeyboardShortcut> LootToggleKey;

        /// <summary>
        /// hooks is the number of patch classes tried, hooked the number that applied, and guarded
        /// the number of ZInput methods that got the typing prefix; all three are only read by
        /// CountContent.
        /// </summary>
        private Harmony harmony;
        private int hooks;
        private int hooked;
        private int guarded;

        private void Awake()
        {
            // Set first, so every failure further down can already be logged.
            Log = Logger;
            ObriNia.ModReport.RegisterCommand();

            // Bind returns the value saved in the config file if there is one, else the default
            // given here.
            AutoRepair = Config.Bind("General",
                "AutoRepair", true,
                "Opening a crafting station repairs every worn item in your " +
                "inventory that this station can repair (the same rule as the " +
                "Repair button, one go, nothing extra to pay).");
            HighestFirst = Config.Bind("General",
                "HighestFirst", true,
                "Inside a group the strongest / highest tier is at the top. " +
                "Off = weakest first.");
            CraftableFirst = Config.Bind("General",
                "CraftableFirst", false,
                "Recipes you can craft right now come first, before the sort " +
                "groups (the vanilla habit). Off = the sort groups come first.");
            // The range is enforced by BepInEx: a value outside it is clamped, so 150 in the file
            // reads as 100.
            NearbyRange = Config.Bind("Inventory", "NearbyRange", 10.0f,
                new ConfigDescription(
                    "How far (metres) Quick Stack and Restock reach for chests " +
                    "when no chest is open. 0 = nearby chests are not used.",
                    new AcceptableValueRange<float>(0f, 100f)));

            // Must run before the SettingChanged handlers and the SharedOn check further down,
            // which use entries it creates.
            BindSwitches();

            QuickStackKey = Config.Bind("Inventory",
                "QuickStackKey", new KeyboardShortcut(KeyCode.P),
                "Moves stackable items to the open chest, else to nearby chests " +
                "that already hold the same item.");
            RestockKey = Config.Bind("Inventory",
                "RestockKey", new KeyboardShortcut(KeyCode.L),
                "Fills up your ammunition and consumables from the open chest, " +
                "else from nearby chests.");
            SortKey = Config.Bind("Inventory",
                "SortKey", new KeyboardShortcut(KeyCode.O),
                "Sorts the open chest, else your inventory (the inventory " +
                "window must be open).");
            TrashKey = Config.Bind("Inventory",
                "TrashKey", new KeyboardShortcut(KeyCode.Delete),
                "Destroys the item you are dragging (after a question).");
            LootFilterKey = Config.Bind("LootFilter",
                "LootFilterKey", new KeyboardShortcut(KeyCode.I),
                "Pulls the loot filter out of the crafting window and puts it back " +
                "(the inventory window must be open).");
            // All three loot keys share I; the page and on/off keys add Left Alt or Left Control
            // as a modifier.
            LootPageKey = Config.Bind("LootFilter",
                "NextPageKey", new KeyboardShortcut(KeyCode.I, KeyCode.LeftAlt),
                "Selects the next page of the loot filter: Page 1, 2, 3, 1.");
            LootToggleKey = Config.Bind("LootFilter",
                "OnOffKey", new KeyboardShortcut(KeyCode.I, KeyCode.LeftControl),
                "Switches the loot filter off, or on again at the page that was selected before.");

            harmony = new Harmony(Id);

            // The ungated patch classes; each failure loses only that one class, the rest still
            // apply.
            Type[] patches = new Type[]
            {
                typeof(ListPatch), typeof(ShowPatch), typeof(HidePatch),
                typeof(Marks.DrawPatch), typeof(Marks.LeftPatch),
                typeof(Marks.RightPatch), typeof(Marks.PadPatch),
                typeof(Marks.TooltipPatch), typeof(Moving.TakeAllPatch),
                typeof(Moving.HoldStackPatch), typeof(Moving.ChestPatch),
                typeof(TrashCan.DragPatch), typeof(TrashCan.HidePatch),
                typeof(Buttons.TickPatch),
                typeof(Buttons.HidePatch), typeof(Buttons.KeyPatch),
                typeof(MultiCraft.RecipePatch), typeof(MultiCraft.CostPatch),
                typeof(MultiCraft.PressPatch), typeof(MultiCraft.DonePatch),
                typeof(MultiCraft.CancelPatch), typeof(MultiCraft.HidePatch),
                typeof(Loot.LootWindow.TickPatch),
                typeof(Loot.LootWindow.HidePatch), typeof(Loot.PickupPatch),
                typeof(ChestFilterPanel.TickPatch),
                typeof(ChestFilterPanel.HidePatch), typeof(FuelBar.HoverPatch),
                typeof(Storage.RecipePatch), typeof(Storage.PiecePatch),
                typeof(Storage.ShownPatch), typeof(Storage.ConsumePatch),
                typeof(Storage.PressPatch), typeof(Storage.CraftGate),
                typeof(Storage.SelectPatch), typeof(Storage.PlaceGate),
                typeof(StationShare.RegisterPatch), typeof(StationFill.Patch),
                typeof(Autofill.SmelterPatch),
                typeof(Autofill.FirePatch), typeof(Autofill.CookPatch),
                typeof(Autofill.ShieldPatch), typeof(Autofill.TickPatch),
                typeof(Autofill.HidePatch), typeof(Marks.HandClickPatch),
                typeof(Marks.ScopeRecipe),
                typeof(Marks.ScopeFirst), typeof(Marks.ScopePiece),
                typeof(Marks.ScopeConsume), typeof(Marks.ScopeShown),
                typeof(Marks.ScopeCraft), typeof(Marks.CountPatch),
                typeof(Marks.RemovePatch), typeof(PickupList.MessagePatch),
                typeof(Stacks.OpenPatch), typeof(Marks.TickPatch),
                typeof(Marks.HidePatch), typeof(Marks.DropPatch)
            };
            // These seven classes switch the larger stacks on or off together.
            Type[] stackPatches = new Type[]
            {
                typeof(Stacks.LoadPatch), typeof(Stacks.ReadPatch),
                typeof(Stacks.WorldPatch), typeof(Stacks.SpawnPatch),
                typeof(Stacks.LeavePatch), typeof(Stacks.NewGamePatch),
                typeof(Stacks.ConnectPatch)
            };
            // These five classes switch the chest filter on or off together.
            Type[] placePatches = new Type[]
            {
                typeof(ChestFilter.AddAtPatch), typeof(ChestFilter.AddAnyPatch),
                typeof(ChestFilter.AddPosPatch), typeof(ChestFilter.LoadPatch),
                typeof(ChestFilter.DropPatch)
            };
            // Counted before patching: 58 + 7 + 5 = 70, so a session where one class fails shows
            // 69 of 70 on the settings page.
            hooks = patches.Length + placePatches.Length + stackPatches.Length;
            foreach (Type p in patches)
            {
                // CreateClassProcessor reads the HarmonyPatch attributes of the class; hooked
                // grows only when Patch returns without throwing.
                try { harmony.CreateClassProcessor(p).Patch(); hooked++; }
                catch (Exception e) { Log.LogError("Patch " + p.Name + " failed: " + e); }
            }
            // A patch that fails must not take the others down with it.
            int filterLoaded = 0;
            foreach (Type p in placePatches)
            {
                try { harmony.CreateClassProcessor(p).Patch(); hooked++; filterLoaded++; }
                catch (Exception e) { Log.LogError("The chest filter is off, patch " + p.Name + " failed: " + e); }
            }
            // The filter is active only with all five patches in; with 4 of 5 it stays off
            // entirely.
            ChestFilter.Active = filterLoaded == placePatches.Length;
            int stackLoaded = 0;
            foreach (Type p in stackPatches)
            {
                try { harmony.CreateClassProcessor(p).Patch(); hooked++; stackLoaded++; }
                catch (Exception e)
                {
                    Log.LogError("Stacks stay as the game has them, patch " + p.Name + " failed: " + e);
                }
            }
            // Same rule for stacks: one of the seven failing leaves Safe false and the game's own
            // stack sizes in place.
            Stacks.Safe = stackLoaded == stackPatches.Length;
            // These handlers fire on every later change of the entry, including a change made
            // while the game runs, so a new multiplier or craft range takes effect without a
            // restart.
            StackTimes.SettingChanged +=
                (sender, args) => Stacks.Changed();
            StacksOn.SettingChanged +=
                (sender, args) => Stacks.Changed();
            CraftRange.SettingChanged +=
                (sender, args) => Storage.Forget();

            // The typing guard: while the search field has keyboard focus a
            // key must not reach the game.
            HarmonyLib.HarmonyMethod guard = new HarmonyLib.HarmonyMethod(
                typeof(TypingBlock), "Block");
            // The three button queries that take a single string.
            foreach (string name in new string[]
            {
                "GetButtonDown", "GetButtonUp", "GetButton"
            })
            {
                // AccessTools.Method returns null when no method with this name and these
                // parameter types exists; Block then warns instead of patching.
                Block(AccessTools.Method(typeof(ZInput), name,
                    new Type[] { typeof(string) }), guard);
            }
            // The three key queries that take a KeyCode and a bool; together with the three above
            // they make the 6 that CountContent reports.
            foreach (string name in new string[]
            {
                "GetKeyDown", "GetKeyUp", "GetKey"
            })
            {
                Block(AccessTools.Method(typeof(ZInput), name,
                    new Type[] { typeof(KeyCode), typeof(bool) }), guard);
            }
            // Read once, here: switching shared chests later has no effect until the next start.
            if (SharedOn.Value)
            {
                Chest.ChestShare.Install(harmony);
            }
            else
            {
                Log.LogInfo("Shared chests are switched off in the settings.");
            }
            Log.LogInfo("SortByQoL " + Version + " loaded.");
            // CountContent is handed over as a delegate, so it reads the counters whenever it is
            // called, not at this point; all patching is done by now.
            ObriNia.HubMod.Register(this, "SortByQoL", Log, CountContent);
            // Kept in its own try and placed last: a failure here leaves every patch above in
            // place.
            try
            {
                HubPart.Register();
            }
            catch (Exception e)
            {
                Log.LogError("The settings page could not be added: " + e);
            }
        }

        /// <summary>
        /// Creates the feature switches, ranges and the stack multiplier; the section name given to
        /// each Bind groups the entries in the config file.
        /// </summary>
        private void BindSwitches()
        {
            FilterDrawer = Config.Bind("Crafting",
                "RecipeFilter", true,
                "The sort and filter tab under the Repair button of a crafting " +
                "station (groups, kinds, biome).");
            SearchBox = Config.Bind("Crafting",
                "RecipeSearch", true,
                "The search field under the recipe list.");
            RecipePins = Config.Bind("Crafting",
                "RecipePins", true,
                "A pin on every recipe line: a pinned recipe stays at the top " +
                "of the list.");
            MultiOn = Config.Bind("Crafting",
                "MultiCraft", true,
                "\"- number +\" beside the Craft button: several crafts one " +
                "after another. Off: the game's own Shift + Craft (x5).");
            CraftFromChests = Config.Bind("Crafting",
                "CraftFromChests", true,
                "Crafting and upgrading take what the inventory lacks from " +
                "chests nearby. In multiplayer this needs shared chests. " +
                "A recipe that takes any one of several ingredients uses the " +
                "inventory only.");
            BuildFromChests = Config.Bind("Crafting",
                "BuildFromChests", true,
                "Building takes what the inventory lacks from chests nearby. " +
                "In multiplayer this needs shared chests.");
            CraftRange = Config.Bind("Crafting",
                "CraftRange", 10.0f,
                new ConfigDescription(
                    "How far (metres) crafting and building reach for chests.",
                    new AcceptableValueRange<float>(0f, 100f)));
            ButtonsOn = Config.Bind("Inventory",
                "InventoryButtons", true,
                "Quick Stack, Store All, Restock, Sort, the S R Q buttons and " +
                "the favourite star. Off: the window as the game has it; the " +
                "keys below still work (set a key to none to switch it off).");
            TrashOn = Config.Bind("Inventory",
                "TrashCan", true,
                "The trash can under the armour figure and its key.");
            ChestFilterOn = Config.Bind("Chests",
                "ChestFilter", true,
                "The accept filter beside the chest window. Off: no filter " +
                "panel, and filters set on chests are not applied on this " +
                "computer.");
            SharedOn = Config.Bind("Chests",
                "SharedChests", true,
                "Several players in one chest. Takes effect after a restart. " +
                "A server that has it on does not let in a player who has it off.");
            AutofillOn = Config.Bind("Chests",
                "Autofill", true,
                "The \"Autofill On / Off\" button of a chest with a station " +
                "nearby. A chest switched on gives the stations every fuel and " +
                "material it holds that they take (fine wood and core wood go " +
                "into the kiln too); ovens and spits get fuel only.");
            // A clamped range: 0.5 in the file reads as 1, 80 as 50.
            AutofillRange = Config.Bind("Chests",
                "AutofillRange", 10.0f,
                new ConfigDescription(
                    "How far (metres) from the chest a station is fed.",
                    new AcceptableValueRange<float>(1f, 50f)));
            AutofillSeconds = Config.Bind("Chests",
                "AutofillSeconds", 5.0f,
                new ConfigDescription(
                    "How often (seconds) a chest feeds the stations.",
                    new AcceptableValueRange<float>(1f, 60f)));
            // An int range: 20 in the file reads as 10, 0 as 1.
            StackTimes = Config.Bind("Stacks",
                "StackMultiplier", 1,
                new ConfigDescription(
                    "Every item that stacks holds this many times the game's " +
                    "number (1 = the game's). The weight of one piece stays. " +
                    "In multiplayer every player needs the mod; a server with " +
                    "the mod sets the number. Without the mod the game cuts a " +
                    "bigger stack down to its own limit.",
                    new AcceptableValueRange<int>(1, 10)));
            ShiftFill = Config.Bind("Stations",
                "ShiftUseFill", true,
                "Shift + Use on a fire, furnace, kiln, windmill, spinning wheel, " +
                "refinery, oven, spit or shield generator puts in from your " +
                "inventory as much as fits.");
            FuelBarOn = Config.Bind("Stations",
                "FuelBar", true,
                "Under the hover text of things with fuel: how long it lasts " +
                "and a bar.");
            LootOn = Config.Bind("LootFilter",
                "LootFilter", true,
                "The loot filter button of the crafting window; items on the " +
                "chosen page are not picked up by walking over them.");
            StacksOn = Config.Bind("Stacks",
                "LargerStacks", true,
                "Stacks hold StackMultiplier times the game's number.");
            PickupListOn = Config.Bind("PickupList",
                "PickupList", true,
                "Picked-up items are listed on the screen for a while.");
            PickupListX = Config.Bind("PickupList",
                "PickupListX", 0f,
                "How far right of its place the pickup list stands.");
            PickupListY = Config.Bind("PickupList",
                "PickupListY", 0f,
                "How far above its place the pickup list stands.");
        }

        /// <summary>
        /// Runs every frame; autofill has its own try, so its failure does not skip the three ticks
        /// below.
        /// </summary>
        private void Update()
        {
            try { Autofill.Tick(); }
            catch (Exception e)
            {
                ObriNia.LogLimit.Warn(Log, "sbq.autofill",
                    "Autofill failed: " + e);
            }
            // These three share one try: if StationShare.Tick throws, Storage.Tick and
            // ChestWatch.Tick are skipped for that frame and run again on the next.
            try { StationShare.Tick(); Storage.Tick(); Chest.ChestWatch.Tick(); }
            catch (Exception e)
            {
                // Each group warns under its own key.
                ObriNia.LogLimit.Warn(Log, "sbq.pending",
                    "A pending request failed: " + e);
            }
        }

        // The settings page: how many parts of the mod this session set up.
        private void CountContent(ObriNia.HubMod.Table table)
        {
            // Shown as succeeded out of tried.
            table.Count("Patches", hooked, hooks);
            table.Count("Typing guard", guarded, 6);
        }

        /// <summary>
        /// Adds the guard prefix to one input method; a method that was not found or failed to
        /// patch is left as the game has it and is not counted in guarded.
        /// </summary>
        private void Block(System.Reflection.MethodInfo method,
            HarmonyLib.HarmonyMethod block)
        {
            try
            {
                if (method != null)
                {
                    harmony.Patch(method, prefix: block);
                    guarded++;
                }
                else
                {
                    SortByQoLPlugin.Log.LogWarning(
                        "An input method of ZInput was not found, typing in " +
                        "the search field may reach the game.");
                }
            }
            catch (Exception e)
            {
                SortByQoLPlugin.Log.LogError("Patching " +
                    (method != null ? method.Name : "ZInput") + " failed: " + e);
            }
        }

        /// <summary>
        /// Start runs after Awake and before this component's first Update.
        /// </summary>
        private void Start()
        {
            ObriNia.Compat.Report(Log, "SortByQoL");
        }

        private void OnDestroy()
        {
            // The null check covers an Awake that threw before the Harmony instance was made.
            if (harmony != null) harmony.UnpatchSelf();
        }
    }

    internal static class TypingBlock
    {
        /// <summary>
        /// A Harmony prefix: returning false skips the original and the caller gets __result false,
        /// so every button or key reads as not pressed while Drawer.Typing is true; returning true
        /// lets the game's method run untouched.
        /// </summary>
        internal static bool Block(ref bool __result)
        {
            if (!Drawer.Typing) return true;
            __result = false;
            return false;
        }
    }

    /// <summary>
    /// The postfix runs after the game has built the recipe list and hands the built list to
    /// RecipeList.Apply.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
    internal static class ListPatch
    {
        private static void Postfix(InventoryGui __instance)
        {
            // An exception is logged and swallowed, so the list stays as the game built it.
            try
            {
                RecipeList.Apply(__instance);
            }
            catch (Exception e)
            {
                SortByQoLPlugin.Log.LogError(
                    "Sorting the recipes failed: " + e);
            }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "Show")]
    internal static class ShowPatch
    {
        /// <summary>
        /// Two separate tries: a failure building the drawer does not stop the repair, and the
        /// other way round.
        /// </summary>
        private static void Postfix(InventoryGui __instance)
        {
            try
            {
                Drawer.Ensure(__instance);
            }
            catch (Exception e)
            {
                SortByQoLPlugin.Log.LogError(
                    "Building the sort drawer failed: " + e);
            }
            try
            {
                Repairs.Run(__instance);
            }
            catch (Exception e)
            {
                SortByQoLPlugin.Log.LogError(
                    "Repairing at the station failed: " + e);
            }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "Hide")]
    internal static class HidePatch
    {
        /// <summary>
        /// Runs on every Hide of the inventory window, whether or not the drawer was built.
        /// </summary>
        private static void Postfix()
        {
            Drawer.Close();
        }
    }
}
