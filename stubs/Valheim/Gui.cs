// Stand-in for the game's inventory and crafting window, its grids and the HUD: plain state that
// the host sets and the plug-in reads; each method that the plug-in patches is a real method,
// called where the game would call it. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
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
}

public class InventoryElement
{
}

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move, Drop }
    public Inventory m_inventory;
    public UIGroupHandler m_uiGroup;
    public Vector2i m_selected;
    public readonly List<InventoryElement> m_elements = new List<InventoryElement>();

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
    public List<KeyValuePair<Recipe, ItemDrop.ItemData>> m_availableRecipes = new List<KeyValuePair<Recipe, ItemDrop.ItemData>>();
    public float m_recipeListBaseSize = 64f;

    private void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1) { m_currentContainer = container; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide() { m_currentContainer = null; }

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

    private void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCrosshair(Player player, float bowDrawPercentage) { }
}
