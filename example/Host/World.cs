/*
 * The host's part: points BepInEx's paths at a folder, builds a small world (the player with an
 * inventory, a chest near a workbench, a smelter, a fire, a cooking station, items and recipes in
 * ObjectDB, the inventory window and the console), loads the plug-in through the Chainloader and
 * ticks frames.
 */
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using SortByQoL;
using UnityEngine;

namespace Host
{
    public sealed class World
    {
        public Player Player;
        public Container Chest;
        public Container FarChest;
        public Piece Wall;
        public CraftingStation Workbench;
        public Smelter Smelter;
        public Fireplace Fire;
        public CookingStation Spit;
        public InventoryGui Gui;
        public Console Console;
        public SortByQoLPlugin Plugin;

        public static ItemDrop Item(string name, ItemDrop.ItemData.ItemType type, int maxStack)
        {
            var go = new GameObject(name);
            var drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
            drop.m_itemData.m_shared.m_itemType = type;
            drop.m_itemData.m_shared.m_maxStackSize = maxStack;
            drop.m_itemData.m_dropPrefab = go;
            // Missing art: a blank picture.
            drop.m_itemData.m_shared.m_icons = new[] { Sprite.Create(new Texture2D(1, 1), new Rect(0f, 0f, 1f, 1f), Vector2.zero) };
            ZNetScene.instance.m_prefabs.Add(go);
            go.SetActive(false);
            ObjectDB.instance.m_items.Add(go);
            return drop;
        }

        private static ItemDrop Weapon(World w, string name, float blunt, ItemDrop material, int amount)
        {
            var item = Item(name, ItemDrop.ItemData.ItemType.OneHandedWeapon, 1);
            item.m_itemData.m_shared.m_damages.m_blunt = blunt;
            item.m_itemData.m_shared.m_useDurability = true;
            item.m_itemData.m_shared.m_skillType = Skills.SkillType.Clubs;
            Known(w, item, material, amount);
            return item;
        }

        /// <summary>A recipe at the workbench that the player knows.</summary>
        private static void Known(World w, ItemDrop item, ItemDrop material, int amount)
        {
            ObjectDB.instance.m_recipes.Add(new Recipe { name = "Recipe_" + item.name, m_item = item, m_craftingStation = w.Workbench,
                m_resources = new[] { new Piece.Requirement { m_resItem = material, m_amount = amount } } });
            w.Player.m_knownRecipes.Add(item.m_itemData.m_shared.m_name);
        }

        private static Container MakeChest(string name, Vector3 position)
        {
            var chest = new GameObject(name);
            chest.transform.position = position;
            chest.AddComponent<ZNetView>();
            return chest.AddComponent<Container>();
        }

        public static ItemDrop.ItemData Stack(ItemDrop prefab, int amount)
        {
            var item = prefab.m_itemData.Clone();
            item.m_stack = amount;
            return item;
        }

        public static void Give(Inventory inventory, ItemDrop prefab, int amount) { inventory.AddItem(Stack(prefab, amount)); }

        /// <summary>Loads the plug-in (create, Awake; Start follows on the first frame) and builds
        /// the world under folder.</summary>
        public static World Start(string folder)
        {
            BepInEx.Paths.SetRoot(folder);
            before = new System.Collections.Generic.HashSet<GameObject>(Object.FindObjectsOfType<GameObject>());
            var w = new World();
            // The loader runs before the world wakes, so the plug-in sees every object wake.
            w.Plugin = Chainloader.Load<SortByQoLPlugin>();
            new GameObject("ZNet").AddComponent<ZNet>();
            new GameObject("ZNetScene").AddComponent<ZNetScene>();
            new GameObject("ObjectDB").AddComponent<ObjectDB>();
            new GameObject("ZoneSystem").AddComponent<ZoneSystem>();
            new GameObject("Game").AddComponent<Game>();
            new GameObject("EnvMan").AddComponent<EnvMan>();
            w.Console = new GameObject("Console").AddComponent<Console>();
            var wood = Item("Wood", ItemDrop.ItemData.ItemType.Material, 50);
            var stone = Item("Stone", ItemDrop.ItemData.ItemType.Material, 50);
            var copper = Item("CopperOre", ItemDrop.ItemData.ItemType.Material, 50);
            var coal = Item("Coal", ItemDrop.ItemData.ItemType.Material, 50);
            var arrow = Item("ArrowWood", ItemDrop.ItemData.ItemType.Ammo, 100);
            var meat = Item("RawMeat", ItemDrop.ItemData.ItemType.Material, 20);
            var cooked = Item("CookedMeat", ItemDrop.ItemData.ItemType.Consumable, 20);

            w.Workbench = new GameObject("piece_workbench").AddComponent<CraftingStation>();
            w.Workbench.m_name = "$piece_workbench";
            var player = new GameObject("Player");
            player.AddComponent<ZNetView>();
            w.Player = player.AddComponent<Player>();
            w.Player.m_currentStation = w.Workbench;
            // Three clubs of different strength: the first can be made from the bag, the second
            // only with stone from the chest, the third not at all (its ore lies beyond range).
            var club = Weapon(w, "Club", 12f, wood, 6);
            Weapon(w, "Sledge", 25f, stone, 12);
            Weapon(w, "Mace", 40f, copper, 10);
            var helmet = Item("HelmetLeather", ItemDrop.ItemData.ItemType.Helmet, 1);
            helmet.m_itemData.m_shared.m_armor = 2f;
            Known(w, helmet, coal, 2);
            // A wall that takes more stone than the bag holds, so building it needs the chest.
            w.Wall = new GameObject("stone_wall").AddComponent<Piece>();
            w.Wall.m_name = "$piece_stonewall";
            w.Wall.m_resources = new[] { new Piece.Requirement { m_resItem = stone, m_amount = 20 } };
            w.Wall.gameObject.SetActive(false);
            w.Player.m_buildPieces.Add(w.Wall);
            foreach (GameObject known in ObjectDB.instance.m_items)
                w.Player.m_knownMaterial.Add(known.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
            var worn = club.m_itemData.Clone();
            worn.m_durability = 40f;
            w.Player.m_inventory.AddItem(worn, 1, 0, 0);
            w.Player.m_inventory.AddItem(Stack(wood, 20), 20, 0, 1);
            w.Player.m_inventory.AddItem(Stack(stone, 10), 10, 1, 1);
            w.Player.m_inventory.AddItem(Stack(coal, 5), 5, 2, 1);
            w.Player.m_inventory.AddItem(Stack(arrow, 20), 20, 3, 1);
            w.Player.m_inventory.AddItem(Stack(meat, 3), 3, 5, 1);

            w.Chest = MakeChest("piece_chest_wood", new Vector3(2f, 0f, 0f));
            Give(w.Chest.m_inventory, stone, 15);
            Give(w.Chest.m_inventory, copper, 8);
            Give(w.Chest.m_inventory, arrow, 30);
            w.FarChest = MakeChest("piece_chest_far", new Vector3(30f, 0f, 0f));
            Give(w.FarChest.m_inventory, copper, 40);
            Give(w.FarChest.m_inventory, coal, 40);
            w.Player.m_hovering = w.Chest.gameObject;

            var smelter = new GameObject("smelter");
            smelter.transform.position = new Vector3(4f, 0f, 0f);
            smelter.AddComponent<ZNetView>();
            w.Smelter = smelter.AddComponent<Smelter>();
            w.Smelter.m_fuelItem = coal;
            w.Smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = copper, m_to = copper });
            w.Smelter.m_addWoodSwitch = Rect("add_wood", smelter.transform).gameObject.AddComponent<Switch>();
            w.Smelter.m_addOreSwitch = Rect("add_ore", smelter.transform).gameObject.AddComponent<Switch>();

            // A fire that burns wood and a spit with two slots for raw meat, beside the player.
            var fire = new GameObject("fire_pit");
            fire.transform.position = new Vector3(0f, 0f, 2f);
            fire.AddComponent<ZNetView>();
            w.Fire = fire.AddComponent<Fireplace>();
            w.Fire.m_fuelItem = wood;
            var spit = new GameObject("cooking_station");
            spit.transform.position = new Vector3(0f, 0f, 3f);
            spit.AddComponent<ZNetView>();
            w.Spit = spit.AddComponent<CookingStation>();
            w.Spit.m_slots = new[] { Rect("slot0", spit.transform), Rect("slot1", spit.transform) };
            w.Spit.m_conversion.Add(new Smelter.ItemConversion { m_from = meat, m_to = cooked });

            var gui = new GameObject("InventoryGui");
            w.Gui = gui.AddComponent<InventoryGui>();
            w.Gui.m_animator = gui.AddComponent<Animator>();
            w.Gui.m_crafting = Rect("Crafting", gui.transform);
            w.Gui.m_container = Rect("Container", gui.transform);
            w.Gui.m_player = Rect("Player", gui.transform);
            w.Gui.m_recipeListRoot = Rect("RecipeList", w.Gui.m_crafting);
            w.Gui.m_inventoryRoot = Rect("Root", gui.transform);
            w.Gui.m_craftProgressPanel = Rect("Progress", w.Gui.m_crafting);
            w.Gui.m_recipeDecription = Rect("Description", w.Gui.m_crafting).gameObject.AddComponent<TMPro.TextMeshProUGUI>();
            w.Gui.m_craftButton = Button("Craft", Rect("CraftBar", w.Gui.m_crafting));
            w.Gui.m_craftButton.onClick.AddListener(w.Gui.OnCraftPressed);
            w.Gui.m_takeAllButton = Button("TakeAll", w.Gui.m_container);
            w.Gui.m_stackAllButton = Button("StackAll", w.Gui.m_container);
            w.Gui.m_playerGrid = Grid("PlayerGrid", w.Gui.m_player, w.Player.m_inventory);
            w.Gui.m_containerGrid = Grid("ContainerGrid", w.Gui.m_container, w.Chest.m_inventory);
            w.Gui.m_takeAllButton.onClick.AddListener(w.Gui.OnTakeAll);
            var armor = Rect("Armor", w.Gui.m_player);
            Text("ac_text", armor, "Armor");
            Rect("armor_icon", armor).gameObject.AddComponent<UnityEngine.UI.Image>();
            var split = w.Gui.m_splitDialog = Rect("Split", gui.transform).gameObject.AddComponent<SplitDialog>();
            Text("heading", split.transform, "Split stack");
            split.m_splitSlider = Rect("slider", split.transform).gameObject.AddComponent<UnityEngine.UI.Slider>();
            split.m_splitAmount = Text("amount", split.transform, "");
            split.m_splitIconName = Text("name", split.transform, "");
            split.m_splitIcon = Rect("icon", split.transform).gameObject.AddComponent<UnityEngine.UI.Image>();
            split.m_splitOkButton = Button("OK", split.transform);
            split.gameObject.SetActive(false);
            var hud = new GameObject("Hud").AddComponent<Hud>();
            hud.m_rootObject = new GameObject("HudRoot", typeof(RectTransform));
            hud.m_hoverName = Text("HoverName", hud.m_rootObject.transform, "") as TMPro.TextMeshProUGUI;

            return w;
        }

        private static UnityEngine.UI.Button Button(string name, Transform parent)
        {
            var button = Rect(name, parent).gameObject.AddComponent<UnityEngine.UI.Button>();
            Text("Text", button.transform, name);
            return button;
        }

        private static TMPro.TMP_Text Text(string name, Transform parent, string text)
        {
            var label = Rect(name, parent).gameObject.AddComponent<TMPro.TextMeshProUGUI>();
            label.text = text;
            return label;
        }

        private static InventoryGrid Grid(string name, Transform parent, Inventory inventory)
        {
            var grid = Rect(name, parent).gameObject.AddComponent<InventoryGrid>();
            grid.m_uiGroup = grid.gameObject.AddComponent<UIGroupHandler>();
            grid.m_inventory = inventory;
            return grid;
        }

        private static RectTransform Rect(string name, Transform parent)
        {
            var rt = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            return rt;
        }

        /// <summary>Runs one line of the host's input: `key KeyCode` presses that key for one
        /// frame, `look name` turns the player to the object of that name, any other line runs in
        /// the game's console.</summary>
        public void Run(string line)
        {
            if (line.StartsWith("look ")) Player.m_hovering = GameObject.Find(line.Substring(5));
            else if (line.StartsWith("key "))
            {
                // `key LeftShift E` holds the first keys while the last one is pressed.
                KeyCode[] keys = line.Substring(4).Split(' ', System.StringSplitOptions.RemoveEmptyEntries).Select(k => System.Enum.Parse<KeyCode>(k)).ToArray();
                foreach (KeyCode key in keys) Input.Press(key);
                Engine.Tick();
            }
            else Console.TryRunCommand(line);
        }

        public static void Tick(int frames)
        {
            for (int i = 0; i < frames; i++) Engine.Tick();
        }

        private static System.Collections.Generic.HashSet<GameObject> before;

        /// <summary>Unloads the plug-in and takes the world down again.</summary>
        public static void Stop()
        {
            Chainloader.Unload();
            foreach (GameObject go in Object.FindObjectsOfType<GameObject>())
                if (!before.Contains(go) && go.transform.parent == null) Object.DestroyImmediate(go);
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            string folder = args.Length > 0 ? args[0] : Path.Combine(Directory.GetCurrentDirectory(), "world");
            World world = World.Start(folder);
            World.Tick(3);
            string line;
            while ((line = System.Console.In.ReadLine()) != null)
            {
                if (line.Trim().Length > 0) world.Run(line.Trim());
                World.Tick(1);
            }
            int patched = Patched();
            World.Stop();
            System.Console.WriteLine("[Host] " + Engine.Frame + " frames ticked; patched game methods: " + patched
                + " before the stop, " + Patched() + " after it.");
        }

        /// <summary>The game methods that still carry a patch of any plug-in.</summary>
        public static int Patched() => HarmonyLib.Harmony.GetAllPatchedMethods().Count(m => HarmonyLib.Harmony.GetPatchInfo(m).Owners.Count > 0);
    }
}
