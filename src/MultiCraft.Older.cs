/*
 * Adds a repeat count beside the craft button and re-issues the same craft each time one finishes,
 * until the count runs out or the run is stopped. Everything is held in static fields shared by
 * the Harmony patches below. The UpdateRecipe postfix builds the controls once per InventoryGui,
 * advances a pending run and lays the controls out. The OnCraftPressed postfix starts a run, the
 * DoCrafting postfix marks each finished craft, and cancel, hide or turning the feature off clears
 * it. The SetupRequirementList prefix makes the cost list show the total for the chosen count.
 */
using System;
using B = BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace SortByQoL
{
    /// <summary>
    /// Crafts the selected recipe several times in a row. The count sits to
    /// the right of the craft button, which is shrunk to make room for it.
    /// </summary>
    internal static class MultiCraft
    {
        /// <summary>
        /// Kept between 1 and Most by Change, and set back to 1 whenever the shown recipe changes
        /// or the panel closes.
        /// </summary>
        private static int count = 1;
        private const int Most = 99;
        private const int Step = 10;
        private const float Side = 36f;
        private const float Number = 40f;
        private const float Gap = 4f;
        /// <summary>
        /// Width cut from the craft button's right edge, matching the controls' span: 6 + Side +
        /// Gap + Number + Gap + Side = 6 + 36 + 4 + 40 + 4 + 36 = 126.
        /// </summary>
        private const float Taken = 126f;

        /// <summary>
        /// A different InventoryGui instance makes the postfix call Build again.
        /// </summary>
        private static InventoryGui builtFor;
        private static Button minus, plus;
        private static TMPro.TMP_Text number;
        /// <summary>
        /// The craft button's offsetMax before any shrinking, so it can be put back exactly.
        /// </summary>
        private static Vector2 craftOffset;
        private static bool shrunk;
        /// <summary>
        /// Recipe whose count is on screen; a different selection resets the count.
        /// </summary>
        private static Recipe shown;
        /// <summary>
        /// Recipe of the running batch, compared with the selection to decide whether the run may
        /// go on.
        /// </summary>
        private static Recipe batch;
        /// <summary>
        /// left is how many crafts are still to be started; variant is restored before each repeat
        /// press.
        /// </summary>
        private static int left, variant;
        /// <summary>
        /// Set by DoCrafting while crafts remain, and consumed by Next so each finished craft
        /// triggers one press.
        /// </summary>
        private static bool finished;
        /// <summary>
        /// True only while Next calls OnCraftPressed, so PressPatch does not treat that press as a
        /// new manual one and reset the run.
        /// </summary>
        private static bool pressing;

        private static void Build(InventoryGui gui)
        {
            builtFor = gui;
            shrunk = false;
            RectTransform craft = (RectTransform)gui.m_craftButton.transform;
            craftOffset = craft.offsetMax;
            Transform parent = craft.parent;
            minus = Buttons.Copy(gui, parent, "SBQ_Less", "-", delegate { Change(gui, -1); });
            plus = Buttons.Copy(gui, parent, "SBQ_More", "+", delegate { Change(gui, 1); });
            // The count label is an instance of the minus button's text object, so it carries the
            // same text settings.
            number = UnityEngine.Object.Instantiate(minus.GetComponentInChildren<TMPro.TMP_Text>(true).gameObject, parent).GetComponent<TMPro.TMP_Text>();
            number.name = "SBQ_Count";
            number.alignment = TMPro.TextAlignmentOptions.Center;
            number.raycastTarget = false;
            number.color = Color.white;
            Size(minus.transform, Side);
            Size(plus.transform, Side);
            Size(number.transform, Number);
            foreach (Button b in new[] { minus, plus })
            {
                // The button text is stretched to fill the whole button so "-" and "+" are
                // centred.
                RectTransform rt = b.GetComponentInChildren<TMPro.TMP_Text>(true).rectTransform;
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.offsetMin = rt.offsetMax = Vector2.zero;
            }
        }

        private static void Size(Transform transform, float width)
        {
            RectTransform rt = (RectTransform)transform;
            // Anchored at the parent's centre with a left-middle pivot, so the localPosition set
            // in Draw is the element's left edge; the height is always Side.
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0f, 0.5f);
            rt.sizeDelta = new Vector2(width, Side);
        }

        private static void Change(InventoryGui gui, int direction)
        {
            bool shift = ZInput.GetKey(KeyCode.LeftShift, true) || ZInput.GetKey(KeyCode.RightShift, true);
            // Ctrl jumps to the most that can be afforded (plus) or to 1 (minus); Shift steps by
            // Step. Example: count 95 with Shift and plus gives 105, clamped to 99.
            if (ZInput.GetKey(KeyCode.LeftControl, true) || ZInput.GetKey(KeyCode.RightControl, true))
                count = direction > 0 ? Possible(gui) : 1;
            else
                count += direction * (shift ? Step : 1);
            count = Mathf.Clamp(count, 1, Most);
        }

        private static int Possible(InventoryGui gui)
        {
            Player player = Player.m_localPlayer;
            Recipe recipe = gui.m_selectedRecipe.Recipe;
            if (player == null || recipe == null)
                return 1;
            if (player.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost))
                return Most;
            // Raises n one at a time while HaveRequirements accepts n + 1, stopping at Most;
            // returns 1 even when nothing more is affordable.
            int n = 1;
            while (n < Most && player.HaveRequirements(recipe, false, 1, n + 1))
                n++;
            return n;
        }

        private static void Show(Component c, bool on)
        {
            // Only calls SetActive when the state really changes, and does nothing for a missing
            // component.
            if (c != null && c.gameObject.activeSelf != on)
                c.gameObject.SetActive(on);
        }

        private static void Draw(InventoryGui gui)
        {
            Recipe recipe = gui.m_selectedRecipe.Recipe;
            CraftingStation station = Player.m_localPlayer.GetCurrentCraftingStation();
            // Upgrades of an existing item and upgrader stations are left to the normal single
            // craft.
            bool eligible = recipe != null
                && gui.m_selectedRecipe.ItemData == null // upgrades take one
                && gui.InCraftTab()
                && (station == null || !station.m_upgrader);
            if (recipe != shown || !eligible)
            {
                shown = recipe;
                count = 1;
                // Reselecting the batch's own recipe while still eligible keeps the run going.
                if (recipe != batch || !eligible)
                    left = 0; // picking another recipe cancels the run
            }

            RectTransform craft = (RectTransform)gui.m_craftButton.transform;
            // The button is shrunk or restored only when eligibility flips, so the Taken offset is
            // never applied twice.
            if (eligible != shrunk)
            {
                craft.offsetMax = eligible ? craftOffset - new Vector2(Taken, 0f) : craftOffset;
                shrunk = eligible;
            }
            // The controls are hidden while a craft is in progress or a run is pending.
            bool show = eligible && gui.m_craftTimer < 0f && left == 0;
            Show(minus, show);
            Show(plus, show);
            Show(number, show);
            if (!show)
                return;
            number.text = count.ToString();
            Vector3[] corners = new Vector3[4];
            craft.GetWorldCorners(corners);
            // corners[0] is the bottom-left and corners[2] the top-right corner, converted into
            // the parent's space where the controls live.
            Vector3 low = craft.parent.InverseTransformPoint(corners[0]);
            Vector3 high = craft.parent.InverseTransformPoint(corners[2]);
            float x = high.x + 6f;
            float mid = (low.y + high.y) / 2f;
            minus.transform.localPosition = new Vector3(x, mid);
            // With x as the minus button's left edge, the count starts at x + 40 and the plus
            // button at x + 84.
            number.transform.localPosition = new Vector3(x + Side + Gap, mid);
            plus.transform.localPosition = new Vector3(x + Side + Gap + Number + Gap, mid);
        }

        private static void Next(InventoryGui gui)
        {
            // Acts once per finished craft, and only when no craft timer is running.
            if (left <= 0 || gui.m_craftTimer >= 0f || !finished)
                return;
            finished = false;
            // A changed selection, an upgrade, another tab or a disabled craft button ends the run
            // instead of pressing.
            if (gui.m_selectedRecipe.Recipe != batch || gui.m_selectedRecipe.ItemData != null
                || !gui.InCraftTab() || !gui.m_craftButton.interactable)
                left = 0;
            else
            {
                gui.m_selectedVariant = variant;
                pressing = true;
                try { gui.OnCraftPressed(); }
                finally { pressing = false; }
                if (gui.m_craftTimer >= 0f) // the next one started
                {
                    left--;
                    // Swaps the craft button for the progress panel.
                    gui.m_craftButton.gameObject.SetActive(false);
                    gui.m_craftProgressPanel.gameObject.SetActive(true);
                }
                else
                    left = 0; // the game refused it
            }
        }

        private static void Stop()
        {
            left = 0;
            finished = false;
        }

        /// <summary>Restores the craft button's offsetMax and hides our parts.</summary>
        private static void Away(InventoryGui gui)
        {
            Stop();
            shown = null;
            count = 1;
            // Layout is only restored on the gui the controls were built for.
            if (builtFor != gui)
                return;
            if (shrunk)
            {
                ((RectTransform)gui.m_craftButton.transform).offsetMax = craftOffset;
                shrunk = false;
            }
            Show(minus, false);
            Show(plus, false);
            Show(number, false);
        }

        /// <summary>Any failure stops the extension and the vanilla craft is left alone.</summary>
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipe))]
        internal static class RecipePatch
        {
            /// <summary>
            /// Only the first failure is logged, so a repeating error does not flood the log.
            /// </summary>
            private static bool told;
            private static bool waiting;
            private static InventoryGui ownFor;
            /// <summary>
            /// The gui's own m_multiCraftAmount, remembered per instance and put back while the
            /// feature is off.
            /// </summary>
            private static int ownAmount;

            private static void Prefix(InventoryGui __instance)
            {
                if (ownFor != __instance)
                {
                    ownFor = __instance;
                    ownAmount = __instance.m_multiCraftAmount;
                }
                __instance.m_multiCraftAmount = SortByQoLPlugin.MultiOn.Value ? 1 : ownAmount;
                // Next in the postfix only acts on a finish recorded before this UpdateRecipe call
                // began.
                waiting = finished;
            }

            private static void Postfix(InventoryGui __instance)
            {
                try
                {
                    if (Player.m_localPlayer == null || __instance.m_craftButton == null)
                        return;
                    if (!SortByQoLPlugin.MultiOn.Value)
                    {
                        Away(__instance);
                        return;
                    }
                    if (builtFor != __instance)
                        Build(__instance);
                    TMPro.TMP_Text label = __instance.m_craftButton.GetComponentInChildren<TMPro.TMP_Text>();
                    // Drops a trailing " x 1" from the button label, e.g. "Craft x 1" becomes
                    // "Craft".
                    if (label != null && label.text.EndsWith(" x 1", StringComparison.Ordinal))
                        label.text = label.text.Substring(0, label.text.Length - 4);
                    if (waiting)
                        Next(__instance);
                    Draw(__instance);
                }
                catch (Exception exception)
                {
                    // Any exception ends the current run.
                    Stop();
                    if (!told)
                    {
                        told = true;
                        SortByQoLPlugin.Log.LogError("Multi craft failed: " + exception);
                    }
                }
            }
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetupRequirementList))]
        internal static class CostPatch
        {
            private static void Prefix(InventoryGui __instance, ref int amount)
            {
                Recipe recipe = __instance.m_selectedRecipe.Recipe;
                // The amount is only replaced while the controls are showing for this recipe;
                // otherwise the passed value stays.
                if (!shrunk || recipe == null || recipe != shown || __instance.m_selectedRecipe.ItemData != null || !__instance.InCraftTab())
                    return;
                if (__instance.m_craftTimer >= 0f || left > 0)
                    return;
                // Replaces the amount passed to SetupRequirementList with the chosen count, so the
                // list shows the cost of the whole batch.
                amount = count;
            }
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnCraftPressed))]
        internal static class PressPatch
        {
            private static void Postfix(InventoryGui __instance)
            {
                if (!SortByQoLPlugin.MultiOn.Value)
                    return;
                // Cleared after every press while the feature is on.
                __instance.m_multiCrafting = false;
                if (pressing)
                    return;
                // A manual press cancels any running batch before deciding whether to start a new
                // one.
                Stop();
                if (__instance.m_craftTimer < 0f || !shrunk)
                    return;
                // Runs start only for a normal craft of the recipe whose count is shown.
                if (__instance.m_craftUpgradeItem != null || __instance.m_craftRecipe == null || __instance.m_craftRecipe != shown)
                    return;
                batch = __instance.m_craftRecipe;
                variant = __instance.m_craftVariant;
                // The press just made is the first craft, so a count of 5 leaves 4.
                left = count - 1;
            }
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
        internal static class DonePatch
        {
            private static void Postfix()
            {
                // Finishes are only recorded while crafts remain to be started.
                if (left > 0)
                    finished = true;
            }
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnCraftCancelPressed))]
        internal static class CancelPatch
        {
            private static void Postfix()
            {
                Stop();
            }
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
        internal static class HidePatch
        {
            private static void Postfix()
            {
                // Closing the inventory also forgets the shown recipe and its count.
                Stop();
                shown = null;
                count = 1;
            }
        }
    }
}
