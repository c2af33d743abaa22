// Stand-in for the game's characters and the local player: plain state that the plug-in reads and
// sets, with the game's requirement checks over the player's inventory; messages shown to the
// player are kept so that the host can print them.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public class Character : MonoBehaviour
{
    public ZNetView m_nview;
    public string m_name = "";

    protected virtual void Awake() { m_nview = GetComponent<ZNetView>(); }
    /// <summary>
    /// This check and the three below always give false in this stub, unlike the game, which
    /// reports death, cutscenes, attacks and dodges from the character's state.
    /// </summary>
    public virtual bool IsDead() => false;
    public bool InCutscene() => false;
    public bool InAttack() => false;
    public bool InDodge() => false;
    public virtual bool IsTeleporting() => false;
    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowPickupMessage(ItemDrop.ItemData item, int amount)
    {
        Message(MessageHud.MessageType.TopLeft, "$msg_added " + item.m_shared.m_name, amount, item.GetIcon());
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
}

public class Humanoid : Character
{
    public Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomArmor = new GameObject[0];
    public GameObject[] m_randomShield = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    public RandomItem[] m_randomItems = new RandomItem[0];
    public ItemDrop m_unarmedWeapon;

    public class ItemSet { public string m_name = ""; public GameObject[] m_items = new GameObject[0]; }
    public class RandomItem { public GameObject m_prefab; public float m_chance = 0.5f; }
    public ItemDrop.ItemData m_rightItem;

    public Inventory GetInventory() => m_inventory;

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        item.m_equipped = false;
        if (m_rightItem == item) m_rightItem = null;
    }

    /// <summary>
    /// Always succeeds and takes the right hand in this stub, whatever the item; the game picks the
    /// slot from the item's type and can refuse the item.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        item.m_equipped = true;
        m_rightItem = item;
        return true;
    }

    /// <summary>Drops part or all of a stack at the character's feet.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (amount == 0 || item.m_shared.m_questItem) return false;
        amount = Mathf.Min(amount, item.m_stack);
        UnequipItem(item);
        ItemDrop.DropItem(item, amount, transform.position + transform.forward, Quaternion.identity);
        inventory.RemoveItem(item, amount);
        return true;
    }
}

public class Player : Humanoid
{
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public HashSet<string> m_knownRecipes = new HashSet<string>();
    public Dictionary<string, int> m_knownStations = new Dictionary<string, int>();
    public float m_autoPickupRange = 2f;
    public bool m_noPlacementCost;
    public CraftingStation m_currentStation;
    public GameObject m_hovering;
    public Piece m_placementPiece;
    public List<Piece> m_buildPieces = new List<Piece>();
    public Vector2Int m_selectedPiece;
    public bool m_placeMode;
    public bool m_teleporting;
    public bool m_craftTab = true;
    public long m_playerID = 1;
    public HashSet<string> m_knownMaterial = new HashSet<string>();

    /// <summary>Every message shown to this player, oldest first.</summary>
    public readonly List<string> Messages = new List<string>();

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        if (m_localPlayer == null) m_localPlayer = this;
    }

    private void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        Messages.Add(msg);
        Debug.Log("[" + type + "] " + msg + (amount > 0 ? " x" + amount : ""));
    }

    public long GetPlayerID() => m_playerID;
    public bool NoCostCheat() => m_noPlacementCost;
    public override bool IsTeleporting() => m_teleporting;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public GameObject GetHoverObject() => m_hovering;
    public bool InPlaceMode() => m_placeMode;
    public bool InCraftTab() => m_craftTab;
    public Piece GetSelectedPiece() => m_placementPiece;
    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);
    /// <summary>
    /// Empty here, where the game recomputes the weight the player carries.
    /// </summary>
    public void UpdateTotalWeight() { }
    public void RemoveEquipAction(ItemDrop.ItemData item) { }
    public void DoInteractAnimation(GameObject target) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned(bool spawnValkyrie) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (m_localPlayer != this) return;
        // E uses what the player looks at; with Shift held it is the alternate use.
        if (ZInput.GetKeyDown(KeyCode.E)) Interact(GetHoverObject(), false, ZInput.GetKey(KeyCode.LeftShift));
        // A click in build mode places the selected piece.
        if (m_placeMode && Input.GetMouseButtonDown(0)) TryPlacePiece(m_placementPiece);
        AutoPickup(Time.deltaTime);
    }

    /// <summary>Picks up the items lying within reach that are marked for auto pickup.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AutoPickup(float dt)
    {
        foreach (ItemDrop drop in ItemDrop.s_instances.ToList())
        {
            if (!drop.m_autoPickup || !drop.gameObject.activeInHierarchy) continue;
            if (Vector3.Distance(drop.transform.position, transform.position) > m_autoPickupRange) continue;
            int amount = drop.m_itemData.m_stack;
            if (!m_inventory.AddItem(drop.m_itemData)) continue;
            ShowPickupMessage(drop.m_itemData, amount);
            Destroy(drop.gameObject);
        }
    }

    /// <summary>Uses what the player points at.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool Interact(GameObject go, bool hold, bool alt)
    {
        if (go == null) return false;
        Interactable target = go.GetComponentInParent<Interactable>();
        return target != null && target.Interact(this, hold, alt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetSelectedPiece(Vector2Int p)
    {
        m_selectedPiece = p;
        m_placementPiece = p.x >= 0 && p.x < m_buildPieces.Count ? m_buildPieces[p.x] : null;
    }

    /// <summary>Places the selected piece when its requirements are met, paying for it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TryPlacePiece(Piece piece)
    {
        if (piece == null || !HaveRequirements(piece, RequirementMode.CanBuild)) return false;
        if (!NoCostCheat()) ConsumeResources(piece.m_resources, 0, -1, 1);
        Instantiate(piece.gameObject, transform.position + transform.forward, Quaternion.identity).SetActive(true);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (piece.m_craftingStation != null && mode != RequirementMode.IsKnown
            && !CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position)) return false;
        if (NoCostCheat()) return true;
        foreach (Piece.Requirement need in piece.m_resources)
        {
            if (need.m_resItem == null || need.m_amount <= 0) continue;
            int have = m_inventory.CountItems(need.m_resItem.m_itemData.m_shared.m_name);
            if (mode == RequirementMode.IsKnown ? have == 0 : mode == RequirementMode.CanAlmostBuild ? have == 0 : have < need.m_amount) return false;
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        // Only the current station's name is compared here; the game also needs the station's
        // level to reach the recipe's minimum station level.
        if (recipe.m_craftingStation != null && (m_currentStation == null || m_currentStation.m_name != recipe.m_craftingStation.m_name)) return false;
        return NoCostCheat() || HaveRequirementItems(recipe, discover, qualityLevel, amount);
    }

    public bool IsKnownMaterial(string name) => m_knownMaterial.Contains(name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount = 1)
    {
        foreach (Piece.Requirement need in piece.m_resources)
        {
            if (need.m_resItem == null) continue;
            int want = need.GetAmount(qualityLevel) * amount;
            int have = m_inventory.CountItems(need.m_resItem.m_itemData.m_shared.m_name);
            if (discover ? have == 0 && want > 0 : have < want)
            {
                if (!piece.m_requireOnlyOneIngredient) return false;
                continue;
            }
            if (piece.m_requireOnlyOneIngredient) return true;
        }
        return !piece.m_requireOnlyOneIngredient;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData GetFirstRequiredItem(Inventory inventory, Recipe recipe, int qualityLevel, out int amount, out int extraAmount, int craftMultiplier = 1)
    {
        foreach (Piece.Requirement need in recipe.m_resources)
        {
            if (need.m_resItem == null) continue;
            amount = need.GetAmount(qualityLevel) * craftMultiplier;
            extraAmount = need.m_extraAmountOnlyOneIngredient;
            ItemDrop.ItemData item = inventory.GetItem(need.m_resItem.m_itemData.m_shared.m_name);
            if (item != null && inventory.CountItems(item.m_shared.m_name) >= amount) return item;
        }
        amount = 0;
        extraAmount = 0;
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement need in requirements)
        {
            if (need.m_resItem == null) continue;
            int amount = need.GetAmount(qualityLevel) * multiplier;
            if (amount > 0) m_inventory.RemoveItem(need.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality);
        }
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Localization
{
    public static Localization instance { get; set; } = new Localization();
    private string language = "English";

    public string GetSelectedLanguage() => language;
    /// <summary>
    /// Only the name is stored here; the game also loads that language's translations.
    /// </summary>
    public void SetLanguage(string name) { language = name; }
    /// <summary>
    /// Only a leading $ is dropped in this stub, so "$msg_added Wood" becomes "msg_added Wood"; the
    /// game replaces each $ token in the text with its translation in the selected language.
    /// </summary>
    public string Localize(string text) => text != null && text.StartsWith("$") ? text.Substring(1) : text;
}
