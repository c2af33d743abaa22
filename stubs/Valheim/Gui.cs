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

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateGui(Player player, ItemDrop.ItemData dragItem) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnLeftDown(UIInputHandler clickHandler) { }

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
    public void UpdateCraftingPanel(bool focusView = false) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1) { m_currentContainer = container; visible = true; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide() { m_currentContainer = null; visible = false; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateContainer(Player player) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRecipeList(List<Recipe> recipes) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRecipe(Player player, float dt) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateItemDrag() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupRequirementList(int quality, Player player, bool allowedQuality) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality) => true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCraftPressed() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCraftCancelPressed() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTakeAll() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDropOutside() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanRepair(ItemDrop.ItemData item) => item.m_shared.m_canBeReparied;

    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        m_dragItem = item; m_dragInventory = inventory; m_dragAmount = amount;
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;
    public TextMeshProUGUI m_hoverName;

    private void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCrosshair(Player player, float bowDrawPercentage) { }
}
