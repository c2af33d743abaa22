/*
 * Each frame, a postfix on the HUD's crosshair update reads the hovered station's fuel through
 * Read, appends how long it lasts to the hover name, and fills a ten-panel bar under that text.
 * The bar and its panels are static and are built once, on the first Show, under the hover name's
 * transform. Hide only deactivates them. Any exception hides the bar and is logged once per
 * session.
 */
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;


namespace SortByQoL
{
    // A fuel bar under the hover name of fireplaces, smelters, cooking stations and
    // shield generators, with the time the fuel lasts.
    internal static class FuelBar
    {
        private static readonly Color Dark = new Color(0f, 0f, 0f, 0.6f);
        /// <summary>
        /// Panels is a constant, so the array length is known even though it is declared below.
        /// </summary>
        private static readonly Image[] panels = new Image[Panels];
        private const int Panels = 10;
        private const int RedPanels = 2;
        private const float Width = 120f, Height = 10f;
        private const float Gap = 3f, Space = 4f;
        private static RectTransform bar;

        // How full the station is, and how many seconds it lasts: -1 when that is unknown.
        private static bool Read(GameObject hover, out float part, out double seconds)
        {
            part = 0f;
            seconds = -1;
            if (hover == null) return false;

            // Checked in order: fireplace, smelter, cooking station, shield generator; the first
            // one found on the object or its parents decides. part is not clamped here.
            var fireplace = hover.GetComponentInParent<Fireplace>();
            if (fireplace != null)
            {
                if (!Valid(fireplace.m_nview) || fireplace.m_infiniteFuel || fireplace.m_maxFuel <= 0f) return false;
                var fuel = fireplace.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
                part = fuel / fireplace.m_maxFuel;
                // 3 fuel at 5000 s per fuel lasts 15000 s.
                if (fireplace.m_secPerFuel > 0f) seconds = fuel * fireplace.m_secPerFuel;
                return true;
            }

            var smelter = hover.GetComponentInParent<Smelter>();
            if (smelter != null)
            {
                if (!Valid(smelter.m_nview)) return false;
                var zdo = smelter.m_nview.GetZDO();
                if (smelter.m_maxFuel > 0)
                {
                    var fuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);
                    part = fuel / smelter.m_maxFuel;
                    // 10 fuel, 2 fuel per product, 30 s per product: 10 × 30 / 2 = 150 s.
                    if (smelter.m_fuelPerProduct > 0 && smelter.m_secPerProduct > 0f)
                        seconds = fuel * smelter.m_secPerProduct / smelter.m_fuelPerProduct;
                }
                else if (smelter.m_maxOre > 0)
                {
                    // Without fuel, the queued items count instead: their total time minus the
                    // time already spent, never below 0, and 0 when nothing is queued.
                    var queued = zdo.GetInt(ZDOVars.s_queued, 0);
                    part = (float)queued / smelter.m_maxOre;
                    if (smelter.m_secPerProduct > 0f)
                        seconds = queued > 0 ? System.Math.Max(0.0, queued * smelter.m_secPerProduct - zdo.GetFloat(ZDOVars.s_bakeTimer, 0f)) : 0.0;
                }
                else return false;

                // 100 s at an output of 0.5 becomes 200 s; an output of 0.001 or less makes the
                // time unknown.
                if (smelter.m_windmill != null && seconds > 0) // a windmill works at its power output
                {
                    var output = smelter.m_windmill.GetPowerOutput();
                    seconds = output > 0.001f ? seconds / output : -1;
                }
                return true;
            }

            var station = hover.GetComponentInParent<CookingStation>();
            if (station != null)
            {
                if (!Valid(station.m_nview) || !station.m_useFuel || station.m_maxFuel <= 0) return false;
                var fuel = station.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
                part = fuel / station.m_maxFuel;
                if (station.m_secPerFuel > 0) seconds = fuel * station.m_secPerFuel;
                return true;
            }

            var shield = hover.GetComponentInParent<ShieldGenerator>();
            if (shield != null)
            {
                if (!Valid(shield.m_nview) || shield.m_maxFuel <= 0) return false;
                // Only the fill is known; seconds stays -1, so no time is added to the name.
                part = shield.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) / shield.m_maxFuel;
                return true;
            }

            return false;
        }


        private static bool Valid(ZNetView view) { return view != null && view.IsValid(); }

        // Adds the time left to the hover name and places the bar under it. When there is
        // nothing to show, the bar is hidden.
        private static void Show(Hud hud, Player player)
        {
            var name = hud.m_hoverName;
            float part = 0f;
            double seconds = -1;
            // Read runs last, so for an empty hover name part and seconds keep their defaults and
            // the bar is hidden.
            bool wanted = name != null && player != null && !string.IsNullOrEmpty(name.text)
                && Read(((Humanoid)player).GetHoverObject(), out part, out seconds);
            if (!wanted) { Hide(); return; }

            // The game's own day length: an edited one changes the estimate too.
            double day = EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 0;
            // With a 1800 s day an hour is 75 s, so 150 s gives 2 hours and 76 s also gives 2; the
            // 1e-4 keeps an exact 2.0 from rounding up to 3 through float error. 50 hours are
            // shown as 2 days and 2 hours.
            if (seconds >= 0 && day > 0)
            {
                // Rounded up to whole hours of game time.
                int hours = (int)System.Math.Ceiling(seconds / (day / 24.0) - 1e-4);
                name.text += "\n" + Texts.LastsFor(hours / 24, hours % 24);
            }

            // Built under the name the first time it is shown.
            if (bar == null) Build(name.rectTransform);
            // Re-attached whenever its parent is no longer the current hover name.
            if (bar.parent != name.rectTransform) bar.SetParent(name.rectTransform, false);
            if (!bar.gameObject.activeSelf) bar.gameObject.SetActive(true);

            // The text is measured again, so the bar goes below the line added above.
            name.ForceMeshUpdate();
            var bounds = name.textBounds;
            // With the pivot at the top centre, the bar is centred on the text and its top sits 4
            // units below the text's lowest point.
            bar.localPosition = new Vector3(bounds.center.x, bounds.min.y - Space, 0f);

            // Any fuel shows at least one panel: 0.25 gives 3 panels, 0.2 gives 2 (the −0.001
            // stops 2.0 from becoming 3), and empty gives 0. Two or fewer filled panels are red,
            // more are orange.
            int filled = Mathf.Clamp(Mathf.CeilToInt(part * Panels - 1e-3f), 0, Panels);
            var warn = filled <= RedPanels ? Loot.Skin.Red : Loot.Skin.Orange;
            for (int i = 0; i < Panels; ++i) panels[i].color = i < filled ? warn : Dark;
        }


        private static void Build(RectTransform under)
        {
            bar = Loot.UI.Top("SBQ_FuelBar", under, 0f, 0f, Width, Height);
            bar.anchorMin = bar.anchorMax = new Vector2(0.5f, 0.5f);
            bar.pivot = new Vector2(0.5f, 1f);
            // Nine gaps of 3 leave 93 units for ten cells: 9.3 each, placed every 12.3 units.
            float cell = (Width - (Panels - 1) * Gap) / Panels;
            for (int i = 0; i < Panels; ++i)
                panels[i] = Loot.UI.Picture(Loot.UI.Top("panel" + i, bar, i * (cell + Gap), 0f, cell, Height), null, Dark, false);
        }


        private static void Hide()
        {
            if (bar != null && bar.gameObject.activeSelf) bar.gameObject.SetActive(false);
        }


        // After the crosshair is updated, each frame.
        [HarmonyPatch(typeof(Hud), "UpdateCrosshair")]
        internal static class HoverPatch
        {
            private static bool told;

            private static void Postfix(Hud __instance, Player player)
            {
                try
                {
                    // Turning the setting off also hides a bar already shown.
                    if (SortByQoLPlugin.FuelBarOn.Value) Show(__instance, player);
                    else FuelBar.Hide();
                }
                catch (System.Exception failure)
                {
                    Hide();
                    if (!told)
                    {
                        told = true;
                        SortByQoLPlugin.Log.LogError("The fuel bar failed: " + failure);
                    }
                }
            }
        }
    }
}
