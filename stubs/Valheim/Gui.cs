// Stand-in for the game's inventory and crafting window, its grids and the HUD: plain state that
// the host sets and the plug-in reads; each method that the plug-in patches is a real method,
// called where the game would call it. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class UIInputHandler : MonoBehaviour
{
}

public class UIGroupHandler : MonoBehaviour
{
    public bool IsActive => isActiveAndEnabled;
}

public class UITooltip : MonoBehaviour
{
    public GameObject m_tooltipPrefab;
    public string m_text = "";
    public string m_topic = "";
    public static void HideTooltip() { }
}

/// <summary>One row of the recipe list: the recipe, the item it upgrades, whether it can be made
/// now, and the row's object.</summary>
public struct RecipeDataPair
{
    public Recipe Recipe { get; set; }
    public ItemDrop.ItemData ItemData { get; set; }
    public GameObject InterfaceElement { get; set; }
    public bool CanCraft { get; set; }
    public int Variant { get; set; }
}

public class SplitDialog : MonoBehaviour
{
    public Slider m_splitSlider;
    public TMP_Text m_splitAmount;
    public TMP_Text m_splitIconName;
    public Button m_splitOkButton;
    public Image m_splitIcon;
    public event Action SplitAccepted;
    public event Action SplitCanceled;

    public void UpdateIcon(Sprite icon, string name) { if (m_splitIcon != null) m_splitIcon.sprite = icon; m_splitIconName.text = name; }
    /// <summary>The host presses OK or Cancel.</summary>
    public void OnOk() { SplitAccepted?.Invoke(); }
    public void OnCancel() { SplitCanceled?.Invoke(); }
}

public class InventoryElement : MonoBehaviour
{
    public Image m_icon;
    public Image m_queued;
    public Vector2i m_pos;
}

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move, Drop }
    public Inventory m_inventory;
    public UIGroupHandler m_uiGroup;
    public Vector2i m_selected;
    public readonly List<InventoryElement> m_elements = new List<InventoryElement>();
    public GameObject m_elementPrefab;

    public Inventory GetInventory() => m_inventory;
    public Vector2i GetButtonPos(GameObject go)
    {
        InventoryElement element = m_elements.FirstOrDefault(e => e.gameObject == go);
        return element != null ? element.m_pos : new Vector2i(-1, -1);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }

    /// <summary>Makes one element per slot the first time, each answering clicks.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        // Elements are made once and their icons are never set, while the game refreshes each
        // slot's icon and stack on every call.
        if (m_elements.Count > 0) return;
        for (int y = 0; y < m_inventory.GetHeight(); y++)
            for (int x = 0; x < m_inventory.GetWidth(); x++)
            {
                GameObject go = new GameObject("Element", typeof(RectTransform));
                go.transform.SetParent(transform, false);
                go.AddComponent<UIInputHandler>();
                InventoryElement element = go.AddComponent<InventoryElement>();
                element.m_pos = new Vector2i(x, y);
                element.m_icon = new GameObject("icon", typeof(RectTransform)).AddComponent<Image>();
                element.m_icon.transform.SetParent(go.transform, false);
                element.m_queued = new GameObject("queued", typeof(RectTransform)).AddComponent<Image>();
                element.m_queued.transform.SetParent(go.transform, false);
                m_elements.Add(element);
            }
    }

    /// <summary>The element of a slot, for the host's clicks.</summary>
    public InventoryElement GetElement(int x, int y) => m_elements.FirstOrDefault(e => e.m_pos.x == x && e.m_pos.y == y);

    /// <summary>A click on a slot picks its item up or puts the held one down there.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnLeftDown(UIInputHandler clickHandler)
    {
        Vector2i pos = GetButtonPos(clickHandler.gameObject);
        InventoryGui.instance.OnSelectedItem(this, m_inventory.GetItemAt(pos.x, pos.y), pos, Modifier.Select);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnRightDown(UIInputHandler element) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGamepad()
    {
        if (ZInput.GetButtonDown("JoyButtonA")) OnLeftDown(null);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
        => m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public Container m_currentContainer;
    public GameObject m_dragGo;
    public ItemDrop.ItemData m_dragItem;
    public Inventory m_dragInventory;
    public int m_dragAmount = 1;
    public List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();
    public float m_recipeListBaseSize = 64f;
    public float m_recipeListSpace = 30f;
    public RectTransform m_recipeListRoot;
    public RectTransform m_container;
    public RectTransform m_player;
    public RectTransform m_crafting;
    public RectTransform m_inventoryRoot;
    public RectTransform m_craftProgressPanel;
    public Button m_craftButton;
    public Button m_takeAllButton;
    public Button m_stackAllButton;
    public SplitDialog m_splitDialog;
    public Animator m_animator;
    public TextMeshProUGUI m_recipeDecription;
    public TextMeshProUGUI m_recipeName;
    public RecipeDataPair m_selectedRecipe;
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;
    public int m_craftVariant;
    public int m_selectedVariant;
    public float m_craftTimer = -1f;
    public bool m_multiCrafting;
    public int m_multiCraftAmount = 1;
    private bool visible;
    private bool craftTab = true;

    private void Awake() { instance = this; }

    public static bool IsVisible() => instance != null && instance.visible;
    public bool InCraftTab() => craftTab;

    /// <summary>Lists the known recipes that the player's station, or the bare hands, can make.</summary>
    public void UpdateCraftingPanel(bool focusView = false)
    {
        Player player = Player.m_localPlayer;
        CraftingStation station = player.GetCurrentCraftingStation();
        // Only whether the name is known and the station's name count here, while the game also
        // checks the station's level.
        UpdateRecipeList(ObjectDB.instance.m_recipes.Where(r => r.m_enabled && r.m_item != null && player.IsRecipeKnown(r.m_item.m_itemData.m_shared.m_name)
            && (r.m_craftingStation == null || station != null && r.m_craftingStation.m_name == station.m_name)).ToList());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        Player player = Player.m_localPlayer;
        // Tab opens the window at the player's station and closes it again; Escape closes it.
        if (visible && (ZInput.GetKeyDown(KeyCode.Tab) || ZInput.GetKeyDown(KeyCode.Escape))) Hide();
        else if (!visible && player != null && ZInput.GetKeyDown(KeyCode.Tab)) Show(null);
        if (!visible || player == null) return;
        UpdateContainer(player);
        UpdateRecipe(player, Time.deltaTime);
        UpdateItemDrag();
        m_playerGrid?.UpdateInventory(player.GetInventory(), player, m_dragItem);
        if (m_currentContainer != null) m_containerGrid?.UpdateInventory(m_currentContainer.GetInventory(), player, m_dragItem);
    }

    /// <summary>Opens the window, with the container when one is given, and lists the recipes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1)
    {
        m_currentContainer = container;
        container?.SetInUse(true);
        visible = true;
        m_animator?.SetBool("visible", true);
        m_container.gameObject.SetActive(container != null);
        UpdateCraftingPanel();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        m_currentContainer?.SetInUse(false);
        m_currentContainer = null;
        visible = false;
        m_animator?.SetBool("visible", false);
        m_craftTimer = -1f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateContainer(Player player) { }

    /// <summary>Makes one row per recipe under the list root; a row knows whether the player can make it now.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRecipeList(List<Recipe> recipes)
    {
        foreach (RecipeDataPair old in m_availableRecipes) Destroy(old.InterfaceElement);
        m_availableRecipes.Clear();
        Player player = Player.m_localPlayer;
        foreach (Recipe recipe in recipes)
        {
            GameObject element = new GameObject("RecipeElement", typeof(RectTransform));
            element.transform.SetParent(m_recipeListRoot, false);
            new GameObject("QualityLevel", typeof(TextMeshProUGUI)).transform.SetParent(element.transform, false);
            m_availableRecipes.Add(new RecipeDataPair { Recipe = recipe, InterfaceElement = element, CanCraft = player.HaveRequirements(recipe, false, 1) });
        }
        if (m_selectedRecipe.Recipe == null || !m_availableRecipes.Any(r => r.Recipe == m_selectedRecipe.Recipe))
            m_selectedRecipe = m_availableRecipes.FirstOrDefault();
    }

    /// <summary>The host picks a row of the recipe list.</summary>
    public void SetRecipe(int index) { m_selectedRecipe = m_availableRecipes[index]; }

    /// <summary>Shows the selected recipe's cost, the craft button while no craft is under way and
    /// the progress panel while one is, and runs the craft once its timer is up.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRecipe(Player player, float dt)
    {
        if (m_selectedRecipe.Recipe == null) return;
        SetupRequirementList(m_selectedRecipe.ItemData != null ? m_selectedRecipe.ItemData.m_quality + 1 : 1, player, true, m_multiCraftAmount);
        m_craftButton.gameObject.SetActive(m_craftTimer < 0f);
        m_craftProgressPanel.gameObject.SetActive(m_craftTimer >= 0f);
        if (m_craftTimer < 0f) return;
        // The craft ends on the first update after the press, while in the game the timer runs
        // until the craft's duration has passed.
        m_craftTimer += dt;
        DoCrafting(player);
        m_craftTimer = -1f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateItemDrag() { }

    public readonly List<Transform> m_requirementElements = new List<Transform>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupRequirementList(int quality, Player player, bool allowedQuality, int amount)
    {
        Piece.Requirement[] needs = m_selectedRecipe.Recipe.m_resources;
        while (m_requirementElements.Count < needs.Length)
        {
            Transform element = new GameObject("RequirementElement", typeof(RectTransform)).transform;
            new GameObject("res_amount", typeof(TextMeshProUGUI)).transform.SetParent(element, false);
            m_requirementElements.Add(element);
        }
        for (int i = 0; i < needs.Length; i++) SetupRequirement(m_requirementElements[i], needs[i], player, true, quality, amount);
    }

    /// <summary>Writes the requirement's amount into its element, red when the bag misses it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier = 1)
    {
        if (req.m_resItem == null) return false;
        TMP_Text amount = elementRoot.Find("res_amount").GetComponent<TMP_Text>();
        int need = req.GetAmount(quality) * craftMultiplier;
        amount.text = need.ToString();
        amount.color = player.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name) < need ? Color.red : Color.white;
        return true;
    }

    /// <summary>Starts crafting the selected recipe when the player can make it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCraftPressed()
    {
        Player player = Player.m_localPlayer;
        Recipe recipe = m_selectedRecipe.Recipe;
        if (recipe == null || !player.HaveRequirements(recipe, false, 1, m_multiCrafting ? m_multiCraftAmount : 1)) return;
        m_craftRecipe = recipe;
        m_craftUpgradeItem = m_selectedRecipe.ItemData;
        m_craftVariant = m_selectedVariant;
        m_craftTimer = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCraftCancelPressed() { m_craftTimer = -1f; }

    /// <summary>Takes the materials and puts the made item into the bag.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
        int times = m_multiCrafting ? m_multiCraftAmount : 1;
        if (m_craftRecipe == null || !player.HaveRequirements(m_craftRecipe, false, 1, times)) return;
        player.ConsumeResources(m_craftRecipe.m_resources, 1, -1, times);
        player.GetInventory().AddItem(m_craftRecipe.m_item.gameObject.name, m_craftRecipe.m_amount * times, 1, m_craftVariant, player.GetPlayerID(), player.m_name);
        UpdateCraftingPanel();
    }

    /// <summary>Asks the open container's owner for all of its items.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTakeAll()
    {
        if (Player.m_localPlayer == null || Player.m_localPlayer.IsTeleporting() || m_currentContainer == null) return;
        SetupDragItem(null, null, 1);
        m_currentContainer.TakeAll(Player.m_localPlayer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        if (m_dragItem == null) { if (item != null) SetupDragItem(item, grid.GetInventory(), item.m_stack); return; }
        if (grid.DropItem(m_dragInventory, m_dragItem, m_dragAmount, pos)) SetupDragItem(null, null, 1);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDropOutside() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanRepair(ItemDrop.ItemData item) => item.m_shared.m_canBeReparied;

    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        m_dragItem = item; m_dragInventory = inventory; m_dragAmount = amount;
        if (m_dragGo != null) Destroy(m_dragGo);
        m_dragGo = item != null ? new GameObject("drag_item") : null;
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;
    public TextMeshProUGUI m_hoverName;

    private void Awake() { instance = this; }

    private void Update() { if (Player.m_localPlayer != null) UpdateCrosshair(Player.m_localPlayer, 0f); }

    /// <summary>Names what the player looks at.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
        GameObject hover = player.GetHoverObject();
        if (m_hoverName != null) m_hoverName.text = hover != null ? Utils.GetPrefabName(hover) : "";
    }
}
