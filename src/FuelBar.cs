/*
 * Draws a ten-panel bar under the crosshair's hover name for fireplaces, smelters, kilns, cooking
 * stations and shield generators, with a time-left line when a time can be worked out. The Hud
 * crosshair postfix runs every frame, calling Show when the setting is on and Hide when it is off.
 * Show asks Read for a fill fraction and seconds, appends the time, builds the bar once through
 * Build, then reuses the same RectTransform and panel images, moving them under the current name
 * text. An exception hides the bar, and only the first one is logged.
 */
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SortByQoL;

/// <summary>The bar under the name when the thing you aim at holds fuel.</summary>
internal static class FuelBar
{
    /// <summary>
    /// Build divides the bar width among this many panels, and Show lights them by fraction.
    /// </summary>
    const int Panels = 10;
    /// <summary>A bar with two panels left is red.</summary>
    const int RedPanels = 2;
    const float Width = 120f;
    const float Height = 10f;
    const float Gap = 3f;
    /// <summary>
    /// Vertical distance between the bottom of the text and the top of the bar.
    /// </summary>
    const float Space = 4f;
    static readonly Color Dark = new Color(0f, 0f, 0f, 0.6f);
    /// <summary>
    /// Null until the first Show; one bar and one panel array are shared by every hover.
    /// </summary>
    static RectTransform bar;
    static readonly Image[] panels = new Image[Panels];

    /// <summary>The line after the name when there is a name: the fuel left and
    /// what it lasts.</summary>
    [HarmonyPatch(typeof(Hud), nameof(Hud.UpdateCrosshair))]
    internal static class HoverPatch
    {
        /// <summary>
        /// Set after the first failure, so a fault that repeats every frame writes a single log
        /// line.
        /// </summary>
        static bool told;

        static void Postfix(Hud __instance, Player player)
        {
            try { if (SortByQoLPlugin.FuelBarOn.Value) Show(__instance, player); else Hide(); }
            catch (System.Exception e)
            {
                Hide();
                if (told) return;
                told = true;
                SortByQoLPlugin.Log.LogError("The fuel bar failed: " + e);
            }
        }
    }

    /// <summary>Whether the object under the crosshair holds fuel, and how much of
    /// it is left. A smelter driven by a windmill runs at the windmill's power, so
    /// its time is scaled by that.</summary>
    static bool Read(GameObject hover, out float part, out double seconds)
    {
        part = 0f;
        // A value of -1 tells Show there is no time to print.
        seconds = -1;
        if (hover == null) return false;
        var fire = hover.GetComponentInParent<Fireplace>();
        if (fire != null)
        {
            // Infinite or zero-capacity fires get no bar, which also keeps the division below off
            // zero.
            if (!Valid(fire.m_nview) || fire.m_infiniteFuel || fire.m_maxFuel <= 0f) return false;
            var left = fire.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
            // With 3 fuel left of 10 and 5000 seconds per fuel, part is 0.3 and seconds 15000.
            part = left / fire.m_maxFuel;
            if (fire.m_secPerFuel > 0f) seconds = left * fire.m_secPerFuel;
            return true;
        }
        var smelter = hover.GetComponentInParent<Smelter>();
        if (smelter != null)
        {
            if (!Valid(smelter.m_nview)) return false;
            var zdo = smelter.m_nview.GetZDO();
            // A smelter burns fuel. A kiln takes no fuel, so its bar counts the
            // ore put in instead.
            if (smelter.m_maxFuel > 0)
            {
                // With 4 fuel, 2 fuel per product and 30 seconds per product, the fuel lasts 4 *
                // 30 / 2 = 60 seconds.
                var left = zdo.GetFloat(ZDOVars.s_fuel, 0f);
                part = left / smelter.m_maxFuel;
                // What the fuel burns out over.
                if (smelter.m_fuelPerProduct > 0 && smelter.m_secPerProduct > 0f)
                    seconds = left * smelter.m_secPerProduct / smelter.m_fuelPerProduct;
            }
            else if (smelter.m_maxOre > 0)
            {
                // With 3 ore queued at 30 seconds each and 10 seconds already baked, 80 seconds
                // remain. The result is floored at 0, and an empty kiln shows 0.
                var queued = zdo.GetInt(ZDOVars.s_queued, 0);
                part = (float)queued / smelter.m_maxOre;
                if (smelter.m_secPerProduct > 0f)
                    seconds = queued > 0 ? System.Math.Max(0, queued * smelter.m_secPerProduct - zdo.GetFloat(ZDOVars.s_bakeTimer, 0f)) : 0;
            }
            else return false;
            // A windmill-driven smelter works at the windmill's power output, so
            // the time left stretches as that power drops.
            if (smelter.m_windmill != null && seconds > 0)
            {
                // A power of 0.5 doubles the time; power at or under 0.001 gives -1, so the bar
                // shows without a time line.
                var gain = smelter.m_windmill.GetPowerOutput();
                seconds = gain > 0.001f ? seconds / gain : -1;
            }
            return true;
        }
        var cook = hover.GetComponentInParent<CookingStation>();
        if (cook != null)
        {
            // A station that does not use fuel shows no bar.
            if (!Valid(cook.m_nview) || !cook.m_useFuel || cook.m_maxFuel <= 0) return false;
            var left = cook.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
            part = left / cook.m_maxFuel;
            if (cook.m_secPerFuel > 0) seconds = left * cook.m_secPerFuel;
            return true;
        }
        var generator = hover.GetComponentInParent<ShieldGenerator>();
        if (generator != null)
        {
            if (!Valid(generator.m_nview) || generator.m_maxFuel <= 0) return false;
            // Generators give only a fill; seconds stays -1, so no time line is printed.
            part = generator.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) / generator.m_maxFuel;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Read calls this before touching a view's ZDO.
    /// </summary>
    static bool Valid(ZNetView view) => view != null && view.IsValid();

    /// <summary>Under the name text, placed by the text's own bounds, so a name
    /// that wraps onto two lines still has the bar below it.</summary>
    static void Show(Hud hud, Player player)
    {
        var name = hud.m_hoverName;
        float part = 0f;
        double seconds = -1;
        // Hides the bar when there is no name text, no player, or nothing fuelled under the
        // crosshair.
        if (name == null || player == null || string.IsNullOrEmpty(name.text) ||
            !Read(player.GetHoverObject(), out part, out seconds))
        {
            Hide();
            return;
        }
        // How long the fuel lasts, after the name on the next line and before the
        // bar under it: seconds of fuel over seconds a game day runs for.
        var day = EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 0;
        if (seconds >= 0 && day > 0)
        {
            // One game hour is day / 24 seconds. With a 1800-second day, 15000 seconds is 200
            // hours, or 8 days and 8 hours; the small offset stops an exact whole hour from
            // rounding up by float error.
            var hours = (int)System.Math.Ceiling(seconds / (day / 24.0) - 0.0001);
            name.text += "\n" + Texts.LastsFor(hours / 24, hours % 24);
        }
        // Built on first use, under the first name text seen.
        if (bar == null) Build(name.rectTransform);
        // The name's panel is recycled, so the bar has to be told it is still
        // here.
        if (bar.parent != name.rectTransform) bar.SetParent(name.rectTransform, false);
        if (!bar.gameObject.activeSelf) bar.gameObject.SetActive(true);
        // The text's height in the mesh, immune to the grow animation the panel
        // behind it goes through.
        name.ForceMeshUpdate();
        var text = name.textBounds;
        // The bar's top-centre pivot goes Space below the lowest text line, centred on the text.
        bar.localPosition = new Vector3(text.center.x, text.min.y - Space, 0f);
        // Part 0.25 gives ceil(2.499) = 3 lit panels, while part 0.2 gives 2, which turns red. Any
        // fuel above zero lights at least one panel, and the clamp holds overfull or negative
        // values within 0 to 10.
        var lit = Mathf.Clamp(Mathf.CeilToInt(part * Panels - 0.001f), 0, Panels);
        var burning = lit <= RedPanels ? SortByQoL.Loot.Skin.Red : SortByQoL.Loot.Skin.Orange;
        for (int i = 0; i < Panels; i++) panels[i].color = i < lit ? burning : Dark;
    }

    static void Build(RectTransform under)
    {
        bar = Loot.UI.Top("SBQ_FuelBar", under, 0f, 0f, Width, Height);
        // Anchoring at the parent's centre makes the localPosition set in Show measure from the
        // text's own origin.
        bar.anchorMin = new Vector2(0.5f, 0.5f);
        bar.anchorMax = bar.anchorMin;
        bar.pivot = new Vector2(0.5f, 1f);
        // (120 - 9 * 3) / 10 gives panels 9.3 wide, with 3 between each.
        var panel = (Width - (Panels - 1) * Gap) / Panels;
        for (int i = 0; i < Panels; i++)
            panels[i] = Loot.UI.Picture(
                Loot.UI.Top("panel" + i, bar, i * (panel + Gap), 0f, panel, Height),
                null, Dark);
    }

    /// <summary>
    /// The bar is only deactivated, never destroyed, so Show can reuse it.
    /// </summary>
    static void Hide()
    {
        if (bar != null && bar.gameObject.activeSelf) bar.gameObject.SetActive(false);
    }
}
