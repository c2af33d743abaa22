/*
 * Puts copies of the game's take-all button into a column beside the open container and adds small
 * squares to the player panel, then handles the keyboard and gamepad keys. A Harmony postfix on
 * InventoryGui.Update calls Tick each frame while the inventory is visible. Tick builds the
 * buttons once for each InventoryGui instance, then switches the layout whenever the buttons
 * setting changes. A postfix on Player.Update reads the keys for the local player only. All of
 * this shares static state: the button references and the take-all's original width and position.
 * Build must record that width and position before moving anything, so that LayOut can put the
 * take-all back later.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace SortByQoL
{
  // The buttons, placed so they echo the game's own. They are never disabled, so they stay readable at
  // full strength, and a press that has nothing to do simply does nothing.
  internal static class Buttons
  {
    // The size of the small squares beside the player's inventory.
    private const float Mini = 38f;

    /// <summary>
    /// The InventoryGui the buttons were made for. When Tick sees a different instance, it builds a
    /// new set for that one.
    /// </summary>
    private static InventoryGui builtFor;
    private static Button quickStack;
    private static Button storeAll;
    private static Button restock;
    private static Button sort;
    private static Button miniSort;
    private static Button miniRestock;
    private static Button miniStack;
    private static Button star;
    private static TMP_Text starText;
    /// <summary>
    /// The take-all's width and position as the game had them, captured once in Build. LayOut
    /// restores them when the buttons are switched off.
    /// </summary>
    private static float takeWidth;
    private static Vector3 takePlace;
    /// <summary>
    /// Where the take-all sits in the column while the buttons are on.
    /// </summary>
    private static Vector3 columnTake;
    /// <summary>
    /// Whether the buttons-on arrangement is currently applied. Tick compares it with the setting,
    /// so LayOut runs only on a change and not every frame.
    /// </summary>
    private static bool laidOut;

    // Every button is a copy of the game's own take-all.
    internal static Button Copy(InventoryGui gui, Transform parent, string name, string label, Action click)
    {
      // Instantiating the take-all gives the copy its look, anchors and label child for free.
      Button button = Object.Instantiate(gui.m_takeAllButton, parent);
      button.name = name;

      // The copy carries the game's own gamepad guide, which would leave a hint on the copy that
      // belongs to the original button.
      UIGamePad pad = button.GetComponent<UIGamePad>();
      if (pad != null)
      {
        if (pad.m_hint != null && pad.m_hint.transform.IsChildOf(button.transform))
          Object.Destroy(pad.m_hint);
        // DestroyImmediate removes the component at once, rather than at the end of the frame.
        Object.DestroyImmediate(pad);
      }

      // A fresh event drops the click listeners copied from the take-all, so a press runs only the
      // given action.
      button.onClick = new Button.ButtonClickedEvent();
      button.onClick.AddListener(() => click());
      // A label too wide for the button must shrink to fit it, not run into the button beside it.
      var description = button.GetComponentInChildren<TMP_Text>(true);
      if (description != null)
      {
        // The current size becomes the ceiling, so auto-sizing can only shrink the text, down to
        // 9.
        description.fontSizeMax = description.fontSize;
        description.fontSizeMin = 9f;
        description.enableAutoSizing = true;
        description.text = label;
      }
      return button;
    }

    // The player side's squares. parent is m_player, so they fade and disappear with that panel. The
    // label is stretched to fill the square, so it sits in the middle instead of riding the bottom edge.
    private static Button Small(InventoryGui gui, string name, string label, Action click)
    {
      Button button = Copy(gui, gui.m_player, name, label, click);
      RectTransform copy = (RectTransform)button.transform;
      // Fixed, equal both ways.
      copy.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, Mini);
      copy.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mini);

      var description = button.GetComponentInChildren<TMP_Text>(true);
      if (description != null)
      {
        RectTransform text = description.rectTransform;
        text.anchorMin = Vector2.zero;
        text.anchorMax = Vector2.one;
        text.offsetMin = text.offsetMax = Vector2.zero;
      }
      return button;
    }

    private static void Build(InventoryGui gui)
    {
      builtFor = gui;
      RectTransform pattern = (RectTransform)gui.m_takeAllButton.transform;
      takeWidth = pattern.sizeDelta.x;
      takePlace = pattern.localPosition;

      // Shrunk to 90% for the column. For example, a width of 200 becomes 180; LayOut makes the
      // same change and undoes it.
      pattern.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, takeWidth * 0.9f);
      Transform parent = pattern.parent;

      // Quick Stack acts only while a container is open. The other three hand their Moving methods
      // over directly.
      quickStack = Copy(gui, parent, "SBQ_QuickStack", Texts.QuickStack, () =>
      {
        if (gui.m_currentContainer != null)
          Moving.QuickStack(gui.m_currentContainer);
      });
      storeAll = Copy(gui, parent, "SBQ_StoreAll", Texts.StoreAll, Moving.StoreAll);
      restock = Copy(gui, parent, "SBQ_Restock", Texts.Restock, Moving.Restock);
      sort = Copy(gui, parent, "SBQ_Sort", Texts.Sort, Moving.SortChest);

      // Quick Stack heads a column; the game's take-all and the other three line up under it.
      float pitch = pattern.sizeDelta.y + 8f;
      Vector3 quickPlace = takePlace + new Vector3(440f + takeWidth * 0.05f + takeWidth - 1f, 0f);
      quickStack.transform.localPosition = quickPlace;
      pattern.localPosition = columnTake = quickPlace - new Vector3(0f, pitch);
      // Build has just applied the buttons-on arrangement. Tick therefore calls LayOut afterwards
      // only if the setting is off.
      laidOut = true;
      storeAll.transform.localPosition = quickPlace - new Vector3(0f, 2 * pitch);
      restock.transform.localPosition = quickPlace - new Vector3(0f, 3 * pitch);
      sort.transform.localPosition = quickPlace - new Vector3(0f, 4 * pitch);

      miniSort = Small(gui, "SBQ_MiniSort", "S", Moving.SortPlayer);
      miniRestock = Small(gui, "SBQ_MiniRestock", "R", Moving.Restock);
      miniStack = Small(gui, "SBQ_MiniStack", "Q", () => Moving.QuickStack(null));
      // The star's label is tinted once here; Tick only swaps its glyph.
      star = Small(gui, "SBQ_Star", "☆", () => Marks.Toggled = !Marks.Toggled);
      starText = star.GetComponentInChildren<TMP_Text>(true);
      if (starText != null)
        starText.color = Marks.StarColor;

      // The trash can is built for the same InventoryGui, at the same moment as the buttons.
      TrashCan.Build(gui);
    }

    private static void Show(Component c, bool on)
    {
      // Null-tolerant. It calls SetActive only on a real change, since Tick calls it every frame.
      if (c != null && c.gameObject.activeSelf != on)
        c.gameObject.SetActive(on);
    }

    // Buttons on: the take-all moves into the column and the game's stack-all is hidden. Buttons off:
    // everything goes back to where the game had it.
    private static void LayOut(InventoryGui gui, bool on)
    {
      laidOut = on;
      RectTransform pattern = (RectTransform)gui.m_takeAllButton.transform;
      pattern.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, on ? takeWidth * 0.9f : takeWidth);
      pattern.localPosition = on ? columnTake : takePlace;
      // miniRestock and miniStack are left out of this list because Tick decides them every frame.
      // They only need hiding here when everything goes off.
      foreach (Button button in new[] { quickStack, storeAll, restock, sort, miniSort, star })
        Show(button, on);
      if (!on)
      {
        Show(miniRestock, false);
        Show(miniStack, false);
        Marks.Toggled = false;
      }
      if (gui.m_stackAllButton != null)
        Show(gui.m_stackAllButton, !on);
    }

    // Builds on first sight, follows the settings, and places the player side's squares every frame.
    private static void Tick(InventoryGui gui)
    {
      if (gui.m_takeAllButton == null || gui.m_player == null)
        return;
      // The first visible frame, or a new InventoryGui, builds everything before the layout and
      // placement below use it.
      if (builtFor != gui)
        Build(gui);

      // The trash can follows its own setting, even while the buttons are off.
      TrashCan.Visible(SortByQoLPlugin.TrashOn.Value);

      bool on = SortByQoLPlugin.ButtonsOn.Value;
      if (on != laidOut)
        LayOut(gui, on);
      if (!on)
        return;

      // The player-side restock and quick-stack squares appear only when no container is open, the
      // range is above zero and Moving reports nearby use as allowed.
      bool helping = gui.m_currentContainer == null && SortByQoLPlugin.NearbyRange.Value > 0f
                     && Moving.NearbyAllowed;
      Show(miniRestock, helping);
      Show(miniStack, helping);

      // LayOut hid it once; it is hidden again here on every frame while the buttons are on.
      if (gui.m_stackAllButton != null)
        Show(gui.m_stackAllButton, false);

      // Riding the weight readout, so the squares follow it wherever it sits.
      Transform weight = gui.m_player.Find("Weight");
      if (weight != null)
      {
        // The squares are spaced 40 apart: 38 wide each (Mini) plus a 2-unit gap, at offsets 1, 41
        // and 81.
        miniSort.transform.localPosition = weight.localPosition + new Vector3(1f, -56f);
        miniRestock.transform.localPosition = weight.localPosition + new Vector3(41f, -56f);
        miniStack.transform.localPosition = weight.localPosition + new Vector3(81f, -56f);
      }
      Transform armor = gui.m_player.Find("Armor");
      if (armor != null)
        star.transform.localPosition = armor.localPosition + new Vector3(1f, 70f);

      // The glyph shows the toggle's state: filled when on, hollow when off.
      if (starText != null)
        starText.text = Marks.Toggled ? "★" : "☆";
    }

    // The keys stand back whenever the game is busy with something else.
    private static bool Busy(Player player)
    {
      // Any one of these true blocks every key in Keys.
      return player.IsDead()
             || player.InCutscene()
             || player.IsTeleporting()
             || player.InPlaceMode()
             || ZNetScene.instance == null
             || InventoryGui.instance == null
             || Minimap.IsOpen()
             || Menu.IsVisible()
             || Console.IsVisible()
             || StoreGui.IsVisible()
             || TextInput.IsVisible()
             || Drawer.Typing
             || (Chat.instance != null && Chat.instance.HasFocus())
             || (ZNet.instance != null && ZNet.instance.InPasswordDialog())
             || TextViewer.instance != null && TextViewer.instance.IsVisible();
    }

    // A missing main key means unbound, never a press of the first key in the enum.
    private static bool Pressed(ConfigEntry<KeyboardShortcut> entry)
    {
      KeyboardShortcut shortcut = entry.Value;
      // Every listed modifier must be held as well. If one is missing, the press does not count.
      if (shortcut.MainKey == KeyCode.None || !ZInput.GetKeyDown(shortcut.MainKey, true))
        return false;
      foreach (KeyCode modifier in shortcut.Modifiers)
        if (!ZInput.GetKey(modifier, true))
          return false;
      return true;
    }

    private static void Keys()
    {
      bool open = InventoryGui.IsVisible();
      if (ZInput.IsGamepadActive())
      {
        // The pad's buttons only act while the inventory is open.
        if (!open)
          return;
        // An else-if chain, so at most one pad action runs per frame. The top of the chain wins if
        // two buttons go down together.
        if (ZInput.GetButtonDown("JoyBack"))
          Moving.Sort();
        else if (ZInput.GetButtonDown("JoyRStick"))
          Moving.StoreAll();
        else if (ZInput.GetButtonDown("JoyDPadDown"))
          Moving.QuickStack(null);
        else if (ZInput.GetButtonDown("JoyDPadUp"))
          Moving.Restock();
        else if (ZInput.GetButtonDown("JoyDPadLeft"))
          Marks.Toggled = !Marks.Toggled;
        else if (ZInput.GetButtonDown("JoyDPadRight"))
          TrashCan.Use(false);
        return;
      }

      // Quick stack and restock work with the inventory closed; sort and trash need it open. Only
      // one action runs per frame, in this order.
      if (Pressed(SortByQoLPlugin.QuickStackKey))
        Moving.QuickStack(null);
      else if (Pressed(SortByQoLPlugin.RestockKey))
        Moving.Restock();
      else if (open && Pressed(SortByQoLPlugin.SortKey))
        Moving.Sort();
      else if (open && Pressed(SortByQoLPlugin.TrashKey))
        TrashCan.Use(true);
    }

    // The loot window's keys work outside the inventory too, but stand back for a menu, the console,
    // a text box, typed text or a focused chat.
    private static void LootKeys(Player player)
    {
      // The page key takes precedence. The toggle key is read only when page was not pressed.
      bool page = Pressed(SortByQoLPlugin.LootPageKey);
      bool toggle = !page && Pressed(SortByQoLPlugin.LootToggleKey);
      if (!page && !toggle)
        return;
      // A shorter list than Busy, so the loot keys still work with, for example, the map open.
      if (!SortByQoLPlugin.LootOn.Value || player.IsDead() || player.InCutscene() || Menu.IsVisible()
          || Console.IsVisible() || TextInput.IsVisible() || Drawer.Typing
          || (Chat.instance != null && Chat.instance.HasFocus())
          || (ZNet.instance != null && ZNet.instance.InPasswordDialog()))
        return;
      if (page)
        Loot.LootData.Next();
      else
        Loot.LootData.Toggle();
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Update))]
    internal static class TickPatch
    {
      private static bool told;

      private static void Postfix(InventoryGui __instance)
      {
        if (!InventoryGui.IsVisible())
          return;
        try
        {
          Tick(__instance);
        }
        catch (Exception e)
        {
          // Only the first failure is logged, so a fault that repeats every frame does not flood
          // the log. Later failures are swallowed.
          if (!told)
          {
            told = true;
            SortByQoLPlugin.Log.LogError("The inventory buttons failed: " + e);
          }
        }
      }
    }

    // The star does not follow the panel into its next opening.
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
    internal static class HidePatch
    {
      private static void Postfix()
      {
        Marks.Toggled = false;
      }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    internal static class KeyPatch
    {
      /// <summary>
      /// LootKeys runs before the Busy check because it applies its own narrower gate.
      /// </summary>
      private static void Postfix(Player __instance)
      {
        if (__instance != Player.m_localPlayer)
          return;
        LootKeys(__instance);
        if (Busy(__instance))
          return;
        Keys();
      }
    }
  }
}
