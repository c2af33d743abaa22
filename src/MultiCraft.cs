/*
 * Lets the player craft a chosen number of one recipe through the normal Craft button, by hooking
 * the inventory window with Harmony. On each update of the recipe view, the controls are built
 * once per window. If a craft of a running batch has just ended, Craft is pressed again. Last, the
 * stepper is redrawn and the Craft button is narrowed. A player's press starts a batch of count
 * minus one further crafts, and the end of each craft sets a flag that the next update turns into
 * the next press. All state sits in static fields shared by the patches, so only one batch runs at
 * a time, and cancelling, hiding the window or an error ends it.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SortByQoL
{
  // Craft more than one at a time on the normal Craft button. The stepper and
  // the number sit to the right of the Craft button, which is narrowed to make
  // room for them, and the requirement list shows the cost of the chosen number.
  //
  // The first craft is the player's own press; each further one is pressed
  // once the one before it has finished.
  internal static class MultiCraft
  {
    /// <summary>
    /// Upper bound of the count, and what Possible returns when crafting costs nothing.
    /// </summary>
    private const int Most = 99;
    /// <summary>
    /// How far a Shift-click on the stepper moves the count.
    /// </summary>
    private const int Step = 10;
    private const float Side = 36f;   // width of a stepper button, height of each part
    private const float Number = 40f;
    private const float Gap = 4f;
    /// <summary>
    /// Width cut from the Craft button's right edge: the 6 units of spacing used in Draw, then
    /// minus, gap, number, gap and plus, that is 6 + 36 + 4 + 40 + 4 + 36 = 126.
    /// </summary>
    private const float Taken = 126f;

    /// <summary>
    /// Window the controls were made for; a different instance makes the postfix build them again.
    /// </summary>
    private static InventoryGui builtFor;
    /// <summary>
    /// The chosen number, kept between 1 and Most and set back to 1 whenever the recipe changes.
    /// </summary>
    private static int count = 1;
    /// <summary>
    /// Recipe the stepper was last drawn for; batches and cost changes apply only to it.
    /// </summary>
    private static Recipe shown;
    private static Recipe batch;      // the recipe of the running batch
    /// <summary>
    /// Crafts still to be pressed after the current one; zero means no batch is running.
    /// </summary>
    private static int left;
    /// <summary>
    /// Variant of the player's own craft, set again before each further press.
    /// </summary>
    private static int variant;
    /// <summary>
    /// Set by DoCrafting's postfix when a craft of the batch ends, then read and cleared on a later
    /// update.
    /// </summary>
    private static bool finished;
    /// <summary>
    /// True only while Next presses Craft, so PressPatch can tell that press from the player's.
    /// </summary>
    private static bool pressing;
    private static UnityEngine.UI.Button minus;
    private static UnityEngine.UI.Button plus;
    private static TMP_Text number;
    /// <summary>
    /// The Craft button's original offsetMax, put back whenever the button is widened again.
    /// </summary>
    private static Vector2 craftOffset;
    /// <summary>
    /// Whether the Craft button is narrowed now; CostPatch and PressPatch also take it as the sign
    /// that the stepper applies.
    /// </summary>
    private static bool shrunk;

    /// <summary>
    /// Makes minus and plus as copies of a game button and the number as a copy of minus's label,
    /// all under the Craft button's parent so they share its space.
    /// </summary>
    private static void Build(InventoryGui gui)
    {
      builtFor = gui;
      shrunk = false;

      RectTransform craft = (RectTransform)gui.m_craftButton.transform;
      // Read before any narrowing, since shrunk was just reset and Draw narrows from this value.
      craftOffset = craft.offsetMax;
      Transform bar = craft.parent;

      minus = Buttons.Copy(gui, bar, "SBQ_Less", "-", () => Change(gui, -1));
      plus  = Buttons.Copy(gui, bar, "SBQ_More", "+", () => Change(gui, 1));

      // the amount is its own label, not a button
      number = UnityEngine.Object.Instantiate(minus.GetComponentInChildren<TMP_Text>(true).gameObject, bar).GetComponent<TMP_Text>();
      number.name = "SBQ_Count";
      number.alignment = TextAlignmentOptions.Center;
      number.raycastTarget = false;
      number.color = Color.white;

      // Both buttons are Side wide and the number is Number wide; all three are Side tall.
      Size(minus.transform, Side);
      Size(plus.transform, Side);
      Size(number.transform, Number);

      // each glyph fills the button rather than sitting in one corner
      foreach (UnityEngine.UI.Button b in new[] { minus, plus })
      {
        RectTransform glyph = b.GetComponentInChildren<TMP_Text>(true).rectTransform;
        glyph.anchorMin = Vector2.zero;
        glyph.anchorMax = Vector2.one;
        glyph.offsetMin = glyph.offsetMax = Vector2.zero;
      }
    }

    /// <summary>
    /// The left-end pivot lets Draw treat each part's localPosition as its left edge.
    /// </summary>
    private static void Size(Transform transform, float width)
    {
      // centred anchors, with the left end as the pivot
      RectTransform rt = (RectTransform)transform;
      rt.anchorMax = rt.anchorMin = new Vector2(0.5f, 0.5f);
      rt.pivot = new Vector2(0f, 0.5f);
      rt.sizeDelta = new Vector2(width, Side);
    }

    /// <summary>
    /// Ctrl with plus jumps to the most that can be afforded, and Ctrl with minus drops to one.
    /// Shift moves by ten, otherwise the step is one. From 95, Shift-plus gives 105, clamped to 99;
    /// from 3, Shift-minus gives -7, clamped to 1.
    /// </summary>
    private static void Change(InventoryGui gui, int direction)
    {
      bool ctrl = ZInput.GetKey(KeyCode.LeftControl, true) || ZInput.GetKey(KeyCode.RightControl, true);
      bool shift = ZInput.GetKey(KeyCode.LeftShift, true) || ZInput.GetKey(KeyCode.RightShift, true);
      if (ctrl)
        count = direction > 0 ? Possible(gui) : 1;
      else
        count += direction * (shift ? Step : 1);
      count = Mathf.Clamp(count, 1, Most);
    }

    /// <summary>
    /// Counts up for as long as HaveRequirements accepts n + 1, and stops at Most. It returns 1
    /// even when not one item can be afforded. When crafting costs nothing, every count is
    /// possible, so it returns Most at once.
    /// </summary>
    private static int Possible(InventoryGui gui)
    {
      Player player = Player.m_localPlayer;
      Recipe recipe = gui.m_selectedRecipe.Recipe;
      if (player == null || recipe == null)
        return 1;
      if (player.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost))
        return Most;
      int n = 1;
      while (n < Most && player.HaveRequirements(recipe, false, 1, n + 1)) n++;
      return n;
    }

    /// <summary>
    /// Changes the active state only when it differs, and skips a null control.
    /// </summary>
    private static void Show(Component c, bool on)
    {
      if (c != null && c.gameObject.activeSelf != on) c.gameObject.SetActive(on);
    }

    /// <summary>
    /// The stepper applies only when a recipe is selected with no item data, the craft tab is open
    /// and the current station is not an upgrader.
    /// </summary>
    private static void Draw(InventoryGui gui)
    {
      Recipe recipe = gui.m_selectedRecipe.Recipe;
      CraftingStation station = Player.m_localPlayer.GetCurrentCraftingStation();
      bool active = recipe != null && gui.m_selectedRecipe.ItemData == null && gui.InCraftTab()
        && !(station != null && station.m_upgrader);

      // a different recipe starts again at one; the count of a recipe that was
      // left is not the answer to the next recipe
      if (recipe != shown || !active)
      {
        shown = recipe;
        count = 1;
        if (recipe != batch || !active) left = 0; // the batch ends once its recipe is no longer selected
      }

      RectTransform craft = (RectTransform)gui.m_craftButton.transform;
      // The offset moves only when the state flips, so craftOffset is never subtracted twice.
      if (active != shrunk)
      {
        craft.offsetMax = active ? craftOffset - new Vector2(Taken, 0f) : craftOffset;
        shrunk = active;
      }

      // Shown only when idle: no craft timer is running and no batch is left.
      bool stepper = active && gui.m_craftTimer < 0f && left == 0;
      Show(minus, stepper);
      Show(plus, stepper);
      Show(number, stepper);
      if (!stepper) return;

      number.text = count.ToString();

      // placed right of the Craft button, in its parent's space
      Vector3[] corners = new Vector3[4];
      // Read from the Craft button's current corners, after narrowing, so the stepper fills the
      // freed space. corners[0] is bottom-left and corners[2] is top-right, and y is the midpoint
      // of the two.
      craft.GetWorldCorners(corners);
      Vector3 bottomLeft = craft.parent.InverseTransformPoint(corners[0]);
      Vector3 topRight = craft.parent.InverseTransformPoint(corners[2]);
      float x = topRight.x + 6f;
      float y = (bottomLeft.y + topRight.y) / 2f;
      minus.transform.localPosition = new Vector3(x, y);
      number.transform.localPosition = new Vector3(x + Side + Gap, y);
      // Plus begins at x + 36 + 4 + 40 + 4 = x + 84, after minus, a gap, the number and a gap.
      plus.transform.localPosition = new Vector3(x + Side + Gap + Number + Gap, y);
    }

    // presses Craft for the next item of the batch once the previous craft has finished
    private static void Next(InventoryGui gui)
    {
      // Nothing happens without crafts left, or while a craft is still timing.
      if (left <= 0 || gui.m_craftTimer >= 0f) return;

      // The flag is consumed here, so one ended craft leads to at most one further press.
      if (!finished) return;
      finished = false;

      // a changed selection or an unusable Craft button ends the batch
      if (gui.m_selectedRecipe.Recipe != batch || gui.m_selectedRecipe.ItemData != null
        || !gui.InCraftTab() || !gui.m_craftButton.interactable) { left = 0; return; }

      // Each further craft is made with the variant of the player's first one.
      gui.m_selectedVariant = variant;
      // Cleared in finally, so a press that throws does not leave PressPatch treating later player
      // presses as part of the batch.
      pressing = true;
      try { gui.OnCraftPressed(); } finally { pressing = false; }

      // A press that started a craft sets the timer; that craft is counted off, and the progress
      // panel takes the Craft button's place while it runs.
      if (gui.m_craftTimer >= 0f)
      {
        left--;
        gui.m_craftButton.gameObject.SetActive(false);
        gui.m_craftProgressPanel.gameObject.SetActive(true);
      }
      else left = 0; // the first failed, so the rest would too
    }

    /// <summary>
    /// Ends the batch but keeps shown and count.
    /// </summary>
    private static void Stop() { left = 0; finished = false; }

    /// <summary>
    /// Resets the batch and the count for any window, but restores the layout only for the window
    /// the controls were built for.
    /// </summary>
    private static void Away(InventoryGui gui)
    {
      Stop();
      shown = null;
      count = 1;
      if (builtFor != gui) return;

      if (shrunk)
      {
        ((RectTransform)gui.m_craftButton.transform).offsetMax = craftOffset;
        shrunk = false;
      }
      Show(minus, false);
      Show(plus, false);
      Show(number, false);
    }

    // builds, draws and continues the batch whenever the recipe view is updated
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipe))]
    internal static class RecipePatch
    {
      /// <summary>
      /// Lets an error be logged once instead of on every update.
      /// </summary>
      private static bool told;
      private static bool waiting;
      private static InventoryGui ownFor;
      /// <summary>
      /// Captured the first time a window is seen and on every update while the feature is off, so
      /// turning the feature off hands the game its own amount back.
      /// </summary>
      private static int ownAmount;   // the game's own amount from before
      /// <summary>
      /// Whether the last update held the game's amount at one.
      /// </summary>
      private static bool holding;

      private static void Prefix(InventoryGui __instance)
      {
        // the game's own multi craft amount stays at one while the feature is
        // on; otherwise it gets back what it held.
        if (ownFor != __instance || !holding) { ownFor = __instance; ownAmount = __instance.m_multiCraftAmount; }
        holding = SortByQoLPlugin.MultiOn.Value;
        __instance.m_multiCraftAmount = holding ? 1 : ownAmount;

        // whether a craft of the batch finished before this update
        waiting = finished;
      }

      /// <summary>
      /// Next runs only if a craft had already ended when this update began, as sampled by the
      /// prefix. A finish flagged later is handled on a following update.
      /// </summary>
      private static void Postfix(InventoryGui __instance)
      {
        try
        {
          if (Player.m_localPlayer == null || __instance.m_craftButton == null) return;

          // with the feature off, everything is put back
          if (!SortByQoLPlugin.MultiOn.Value) { Away(__instance); return; }
          // Runs on the first update and whenever the window instance changes.
          if (builtFor != __instance) Build(__instance);

          // the game's own " x 1" is dropped from the button label
          TMP_Text label = __instance.m_craftButton.GetComponentInChildren<TMP_Text>();
          // An exact ordinal match on the suffix; Length - 4 removes its four characters.
          if (label != null && label.text.EndsWith(" x 1", StringComparison.Ordinal))
            label.text = label.text.Substring(0, label.text.Length - 4);

          // Next runs before Draw, so the stepper hides at once when the press starts a craft.
          if (waiting) Next(__instance);
          Draw(__instance);
        }
        catch (Exception e)
        {
          Stop(); // a failure ends the batch
          if (!told) { told = true; SortByQoLPlugin.Log.LogError("Multi craft failed: " + e); }
        }
      }
    }

    // the requirement list shows the cost of the chosen count
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetupRequirementList))]
    internal static class CostPatch
    {
      /// <summary>
      /// Hands the requirement list the chosen count in place of its amount, but only for the
      /// recipe the stepper shows, and only while no craft or batch runs. With a count of 3, the
      /// list is set up for an amount of 3.
      /// </summary>
      private static void Prefix(InventoryGui __instance, ref int amount)
      {
        Recipe recipe = __instance.m_selectedRecipe.Recipe;
        if (!shrunk || recipe == null || recipe != shown || __instance.m_selectedRecipe.ItemData != null || !__instance.InCraftTab())
          return;
        // not while crafting or while a batch runs
        if (__instance.m_craftTimer >= 0f || left > 0) return;
        amount = count;
      }
    }

    // a press of the Craft button starts a batch of the chosen count
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnCraftPressed))]
    internal static class PressPatch
    {
      private static void Postfix(InventoryGui __instance)
      {
        if (!SortByQoLPlugin.MultiOn.Value) return;
        // Cleared after every press, the batch's own ones too, whenever the feature is on.
        __instance.m_multiCrafting = false; // the game's own multi craft stays off

        // Presses made by Next stop here, so they never end the batch they belong to.
        if (pressing) return;

        // a press by the player ends any running batch
        Stop();

        // A press that did not start a craft starts no batch.
        if (__instance.m_craftTimer < 0f) return;
        // No batch for an upgrade item, nor when the stepper layout is not in place.
        if (!shrunk || __instance.m_craftUpgradeItem != null) return;
        // only for the recipe on screen
        if (__instance.m_craftRecipe == null || __instance.m_craftRecipe != shown) return;

        // this one is already in crafting; the rest follow it
        batch = __instance.m_craftRecipe;
        variant = __instance.m_craftVariant;
        // The player's press already made the first item, so a count of 3 leaves 2 for Next.
        left = count - 1;
      }
    }

    // lets the next update continue the batch
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
    internal static class DonePatch
    {
      private static void Postfix()
      {
        // A finish is recorded only while the batch has crafts left.
        if (left > 0) finished = true;
      }
    }

    // cancelling ends the batch
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnCraftCancelPressed))]
    internal static class CancelPatch
    {
      private static void Postfix() => Stop();
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
    internal static class HidePatch
    {
      /// <summary>
      /// Closing the window ends the batch and forgets the recipe and count, so the next opening
      /// starts at one.
      /// </summary>
      private static void Postfix() { Stop(); shown = null; count = 1; }
    }
  }
}
