/*
 * Builds and runs an item-blocking window that slides out to the left of the inventory's crafting
 * panel, or of another mod's crafting panel found by reflection when that one is showing. A
 * Harmony postfix on InventoryGui.Update calls Tick every visible frame: Tick builds the controls
 * once per InventoryGui, moves them to the current host, reads the hotkey, animates the slide and
 * redraws whenever LootData.Version moves. Draw turns Catalog.Items into heading rows and
 * eleven-box rows for one ListView and LootData.Current into name rows for a second ListView. Box
 * clicks and list right-clicks change LootData and then call RedrawFilter. A postfix on
 * InventoryGui.Hide calls Away, which tucks the window in and clears the search.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SortByQoL.Loot
{
    // One window with everything in it: the catalogue on the left, sorted by
    // biome, tier or type, and the active page's chosen items on the right.
    // It slides out beside the crafting panel and back again; the page, the
    // tab and the chips stay where you left them. Every number is counted
    // fresh each time it draws.
    internal static class LootWindow
    {
        /// <summary>
        /// Layout in window units. W and H are the full size before Fit scales it, and they also
        /// set how far the body travels while it slides.
        /// </summary>
        private const float W = 960, H = 650;
        private const float LeftX = 18, LeftW = 612;            // the sorting half
        private const float SplitX = 648;                       // the rule between them
        private const float RightX = 666, RightW = 276;         // the chosen items
        private const float GridY = 180, GridH = 414;
        private const float ListY = 140, ListH = 454;
        /// <summary>
        /// Depends on ButtonH: 650 - 34 - 14 puts the footer buttons' top at 602.
        /// </summary>
        private const float FootY = H - ButtonH - 14;
        private const float ButtonH = 34;
        private const float Box = 48, BoxGap = 4, Icon = 38, HeadH = 28, LineH = 40;
        private const int Columns = 11;                         // eleven boxes to a line
        private const float TabW = 118;
        private const float ChipH = 26, ChipGap = 6;
        private const int ChipColumns = 5;
        private const float GapVanilla = 92, GapOther = 8;
        private const float SlideTime = 0.18f;
        /// <summary>
        /// A sorting order for the window's own Canvas, high enough that it draws above the page's
        /// other canvases while overriding is on.
        /// </summary>
        private const int OnTop = 30000;

        private static readonly Color Line = new Color(1f, 1f, 1f, 0.12f);
        private static readonly Color Sunken = new Color(0f, 0f, 0f, 0.42f);
        private static readonly Color BoxGrey = new Color(0.62f, 0.6f, 0.57f, 0.24f);
        private static readonly Color BoxHover = new Color(0.75f, 0.72f, 0.68f, 0.42f);
        private static readonly Color RowBack = new Color(0.62f, 0.6f, 0.57f, 0.12f);
        private static readonly Color ChipOff = new Color(0f, 0f, 0f, 0.5f);
        private static readonly Color ChipOver = new Color(0.40f, 0.30f, 0.18f, 0.75f);
        private static readonly Color Ink = new Color(0.12f, 0.08f, 0.04f, 1f);

        // ---- state -------------------------------------------------------

        private static InventoryGui builtFor;
        private static RectTransform host;                      // Crafting or Seaneal's panel - what the window parents on
        private static RectTransform button, window, body;      // body slides; the window does not
        private static RectTransform underline;
        private static CanvasGroup fade;                        // the body fades in as it opens
        private static Canvas layer;                            // its own layer, so it can sort over the page
        private static RectMask2D mask;                         // clips the body while it slides
        private static TMP_InputField input;                    // the search field
        private static ListView grid;                           // the catalogue, in the left half
        private static ListView list;                           // the chosen items, in the right half
        private static GameObject tooltipPrefab;                // the game's own tooltip, for the items
        private static TMP_Text countText, emptyText, gridEmpty;
        private static RectTransform question;                  // "clear this page?"
        /// <summary>
        /// failed is set when Build throws, and it stops Tick, Toggle and Draw until the next
        /// Build.
        /// </summary>
        private static bool open, failed;
        private static float slide;                             // 0 tucked in, 1 open
        /// <summary>
        /// The underline's current x. It eases toward the selected tab, so a tab click slides the
        /// underline across and does not jump it.
        /// </summary>
        private static float underlineAt;
        private static int tab;
        /// <summary>
        /// Indexed by tab. A value of -1 means the chip "all"; 0 and up is a category index, which
        /// is the chip index minus one.
        /// </summary>
        private static readonly int[] choice = { -1, -1, -1 };  // per tab, -1 is every
        private static string search = "";
        /// <summary>
        /// -1 matches no LootData.Version, so the first Tick after a build always draws.
        /// </summary>
        private static int drawnVersion = -1;
        private static int hoveredChip = -1;

        private static readonly TMP_Text[] tabTexts = new TMP_Text[3];
        private static readonly Image[] tabDots = new Image[3];
        /// <summary>
        /// Ten chips, one for "all" and up to nine categories. Draw hides the ones past the current
        /// tab's count.
        /// </summary>
        private static readonly Image[] chipBacks = new Image[10];
        private static readonly TMP_Text[] chipTexts = new TMP_Text[10];
        private static readonly Button[] setButtons = new Button[3];
        private static readonly Image[] setRims = new Image[3];

        /// <summary>
        /// rows, flat and listed are what the two ListViews bind from. rows holds one entry per
        /// grid row, flat holds the grid's items in display order, and listed holds the active
        /// page's prefab names in display order.
        /// </summary>
        private static readonly List<Row> rows = new List<Row>();
        private static readonly List<CatalogItem> flat = new List<CatalogItem>();
        private static readonly List<string> listed = new List<string>();
        /// <summary>
        /// Maps each row view that a ListView asks for to the parts made with it, so binding needs
        /// no GetComponent lookups. Build clears these maps because the views they point at are
        /// destroyed with the old window.
        /// </summary>
        private static readonly Dictionary<RectTransform, Cell[]> cellRows = new Dictionary<RectTransform, Cell[]>();
        private static readonly Dictionary<RectTransform, TMP_Text> headings = new Dictionary<RectTransform, TMP_Text>();
        private static readonly Dictionary<RectTransform, ListLine> lines = new Dictionary<RectTransform, ListLine>();

        // How many categories a tab has, and what each one is called.
        private static int Categories(int t) { return t == 2 ? 8 : 9; }

        /// <summary>
        /// Indices 0-7 are named by biome on tab 0 and by tier on tab 1, and index 8 is "other" on
        /// both. Tab 2 has only eight categories, all named by type.
        /// </summary>
        private static string CategoryName(int t, int i)
        {
            if (t == 0) return i < 8 ? Rank.BiomeName(i) : Texts.LootOther;
            if (t == 1) return i < 8 ? Texts.LootTier(i) : Texts.LootOther;
            return Texts.LootType(i);
        }

        /// <summary>
        /// Tabs 0 and 1 both group by item.Tier, and tab 2 groups by item.Type.
        /// </summary>
        private static int CategoryOf(CatalogItem item, int t)
        {
            return t == 2 ? item.Type : item.Tier;
        }

        // Seaneal's crafting panel when it is showing, the game's crafting
        // panel otherwise. The window hangs to the left of it by the gap.
        private static RectTransform Host(InventoryGui gui, out float gap)
        {
            // The vanilla gap is the default, and it is replaced only when the other panel is
            // found and active in the hierarchy.
            gap = GapVanilla;

            RectTransform panel = SenealPanel();
            if (panel != null && panel.gameObject.activeInHierarchy)
            {
                gap = GapOther;
                return panel;
            }

            return gui.m_crafting;
        }

        // Found by name, looked up once.
        private static Type senealPatches;
        private static bool senealLooked;

        /// <summary>
        /// The type lookup runs once. A miss stays null, and every later call treats that as "not
        /// installed".
        /// </summary>
        private static void FindSeneal()
        {
            if (senealLooked)
            {
                return;
            }
            senealLooked = true;
            senealPatches = AccessTools.TypeByName("SeneaLUI.Patches.InventoryGuiPatches");
        }

        // Seaneal's crafting panel, or null. No reference to any build of
        // Seaneal is taken; all of this falls back to the vanilla panel when
        // it is not installed.
        private static RectTransform SenealPanel()
        {
            FindSeneal();
            if (senealPatches == null)
            {
                return null;
            }

            // Each reflection step tolerates a missing field by returning null. The catch turns
            // any thrown error into the same null, so Tick falls back to m_crafting.
            try
            {
                FieldInfo state = AccessTools.Field(senealPatches, "Craft");
                object craft = state != null ? state.GetValue(null) : null;
                FieldInfo panel = craft != null ? AccessTools.Field(craft.GetType(), "_panel") : null;
                return panel != null ? panel.GetValue(craft) as RectTransform : null;
            }
            catch
            {
                return null;
            }
        }

        // Seaneal's own typing flag: the hotkey stands down while one of its
        // fields is being typed in.
        private static bool SenealTyping()
        {
            FindSeneal();
            if (senealPatches == null)
            {
                return false;
            }

            // Looked up on every call. A field that is missing, or that is not a bool, reads as
            // not typing.
            Type view = AccessTools.TypeByName("SeneaLUI.Inv.CraftView");
            FieldInfo typing = view != null ? AccessTools.Field(view, "Typing") : null;
            return typing != null && typing.GetValue(null) is bool && (bool)typing.GetValue(null);
        }

        // ---- life cycle --------------------------------------------------

        private static void Tick(InventoryGui gui)
        {
            // Nothing is built or moved until the crafting panel, the take-all button, the local
            // player and the ObjectDB all exist.
            if (gui.m_crafting == null || gui.m_takeAllButton == null ||
                Player.m_localPlayer == null || ObjectDB.instance == null)
            {
                return;
            }

            // With the feature switched off, the window is put away and the button hidden only
            // once, while the button is still active. Later frames return at once.
            if (!SortByQoLPlugin.LootOn.Value)
            {
                if (builtFor == gui && button != null && button.gameObject.activeSelf)
                {
                    Away();
                    button.gameObject.SetActive(false);
                }
                return;
            }

            // A missing button or window also forces a rebuild. Build leaves empty placeholders on
            // failure, so this check stays false afterwards and Build is not retried every frame.
            if (builtFor != gui || button == null || window == null)
            {
                Build(gui);
            }
            if (failed)
            {
                return;
            }

            if (!button.gameObject.activeSelf)
            {
                button.gameObject.SetActive(true);
            }

            float gap;
            // The host is checked every frame because the other panel can show or hide while the
            // inventory is open. Reparenting with worldPositionStays false keeps the anchors set
            // below meaningful.
            RectTransform wanted = Host(gui, out gap);
            if (wanted != host)
            {
                host = wanted;
                button.SetParent(host, false);
                window.SetParent(host, false);
            }

            // The button sits at the host's bottom-left corner; the window
            // hangs from its top-left corner, to the left of it by the gap.
            button.anchorMax = button.anchorMin = new Vector2(0f, 0f);
            // Anchored at bottom-left, so anchoredPosition counts from the host's bottom edge.
            // Subtracting host.rect.yMin turns the drawer's local row middle into that offset.
            if (Drawer.UnderWindow && host == gui.m_crafting)
            {
                // On the drawer's button row, at the host's right edge.
                button.pivot = new Vector2(1f, 0.5f);
                button.anchoredPosition = new Vector2(host.rect.width - 8f, Drawer.RowMiddle(host) - host.rect.yMin);
            }
            else
            {
                button.pivot = new Vector2(0f, 1f);
                button.anchoredPosition = new Vector2(0f, -4f);
            }
            // Pivot top-right on the host's top-left anchor, so the window's right edge sits gap
            // units left of the host and its top lines up with the host's top.
            window.anchorMax = window.anchorMin = new Vector2(0f, 1f);
            window.pivot = new Vector2(1f, 1f);
            window.anchoredPosition = new Vector2(-gap, 0f);

            if (KeyPressed())
            {
                Toggle();
            }

            // Fully tucked and closed: the window is deactivated and the rest of the frame is
            // skipped, including fitting, sorting and redrawing.
            if (slide <= 0f && !open)
            {
                if (window.gameObject.activeSelf)
                {
                    window.gameObject.SetActive(false);
                }
                return;
            }

            Fit(gap);

            // slide moves linearly over SlideTime seconds of unscaled time, so it still animates
            // while the game is paused. The cubic ease-out below shapes it: at slide 0.5, eased is
            // 1 - 0.5³ = 0.875, and the body sits 0.125 × 960 = 120 units right of its open place.
            slide = Mathf.MoveTowards(slide, open ? 1f : 0f, Time.unscaledDeltaTime / SlideTime);
            float eased = 1f - (1f - slide) * (1f - slide) * (1f - slide); // fast out, gentle in
            body.anchoredPosition = new Vector2((1f - eased) * W, 0f); // slide out to the right
            // The body is fully opaque from slide 0.5 on, and transparent at 0.
            fade.alpha = Mathf.Clamp01(slide * 2f);
            // This is frame-rate independent smoothing. At 60 fps the step is 1 - e^(-0.3) ≈ 0.26
            // of the remaining distance.
            underlineAt = Mathf.Lerp(underlineAt, LeftX + tab * TabW, 1f - Mathf.Exp(-18f * Time.unscaledDeltaTime));
            underline.anchoredPosition = new Vector2(underlineAt + (TabW - 8f) / 2f, underline.anchoredPosition.y);

            // The mask clips only while the body is moving. When fully open, nothing is clipped.
            mask.enabled = slide < 1f;

            // Over everything the game has open - but not over Console or the
            // pause menu, neither of which may be hidden behind it.
            bool over = !Console.IsVisible() && !Menu.IsVisible();
            // Assignments are made only on change, so a value that already matches is never
            // written again each frame.
            if (layer.overrideSorting != over)
            {
                layer.overrideSorting = over;
            }
            if (over && layer.sortingOrder != OnTop)
            {
                layer.sortingOrder = OnTop;
            }

            // Any LootData change made elsewhere, such as a page switch or a clear, bumps Version,
            // and the whole window redraws on the next Tick.
            if (drawnVersion != LootData.Version)
            {
                Draw(false);
            }
        }

        // The window is shrunk (never grown) to fit the room to the left of
        // and below the host's top-left corner.
        private static void Fit(float gap)
        {
            // Nothing is scaled if the host has no Canvas above it.
            Canvas rootCanvas = host.GetComponentInParent<Canvas>();
            if (rootCanvas == null)
            {
                return;
            }
            RectTransform root = (RectTransform)rootCanvas.rootCanvas.transform;
            Vector3[] corners = new Vector3[4];
            host.GetWorldCorners(corners);
            // GetWorldCorners returns bottom-left, top-left, top-right and bottom-right in that
            // order, so corners[1] is the host's top-left. Brought into root-canvas space, it
            // measures the room to its left and below.
            Vector3 free = root.InverseTransformPoint(corners[1]); // top left, root space

            // The ratio turns root-space lengths into the window's own units. With root scale 1
            // and host scale 2, 400 root units of room are 200 window units.
            float scale = root.lossyScale.x > 0f ? host.lossyScale.x / root.lossyScale.x : 1f;
            if (scale <= 0f)
            {
                return;
            }
            float freeW = (free.x - root.rect.xMin) / scale - gap - 8f;
            float freeH = (free.y - root.rect.yMin) / scale - 8f;

            // For example, 490 units to the left with the 92 gap and the 8 margin gives freeW 390,
            // and 390/960 ≈ 0.41. That is clamped up to 0.45, the smallest scale allowed. Room
            // beyond the full size still gives scale 1.
            float s = Mathf.Clamp(Mathf.Min(freeW / W, freeH / H), 0.45f, 1f);
            window.localScale = new Vector3(s, s, 1f);
        }

        // It never fires while something else is open or while you are
        // typing, here or in Seaneal's fields.
        private static bool KeyPressed()
        {
            // Any focused text input, open chat, console, menu, map or text dialog blocks the
            // hotkey, so typing a letter that is also the key never opens the window.
            if (Drawer.Typing || SenealTyping())
            {
                return false;
            }
            if (Console.IsVisible() || Menu.IsVisible() || TextInput.IsVisible() ||
                Minimap.IsOpen() || (Chat.instance != null && Chat.instance.HasFocus()))
            {
                return false;
            }

            GameObject selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            if (selected != null)
            {
                TMP_InputField field = selected.GetComponent<TMP_InputField>();
                InputField legacy = selected.GetComponent<InputField>();
                if ((field != null && field.isFocused) || (legacy != null && legacy.isFocused))
                {
                    return false;
                }
            }

            KeyboardShortcut shortcut = SortByQoLPlugin.LootFilterKey.Value;
            // The main key must go down this frame. A shortcut with no main key never fires.
            if (shortcut.MainKey == KeyCode.None || !ZInput.GetKeyDown(shortcut.MainKey))
            {
                return false;
            }
            // Other loot bindings with more modifiers on the same main key win when their
            // modifiers are held.
            if (Taken(shortcut, SortByQoLPlugin.LootPageKey.Value) ||
                Taken(shortcut, SortByQoLPlugin.LootToggleKey.Value))
            {
                return false;
            }
            // The shortcut fires only when every one of its own modifiers is held.
            return shortcut.Modifiers.All(key => ZInput.GetKey(key));
        }

        // Does another binding claim a bigger chord on the same key, so that
        // pressing this one with its modifiers held is theirs and not this one's?
        private static bool Taken(KeyboardShortcut own, KeyboardShortcut other)
        {
            // Example: this key is F7 and the other is Shift+F7. Pressing F7 with Shift held
            // returns true, so only the other binding reacts.
            return other.MainKey == own.MainKey &&
                   other.Modifiers.Count() > own.Modifiers.Count() &&
                   other.Modifiers.All(key => ZInput.GetKey(key));
        }

        private static void Toggle()
        {
            if (failed || window == null)
            {
                return;
            }
            // Closing only flips the flag, and Tick slides the window in over the next frames. The
            // open tooltip and the clear question are dismissed in both directions.
            open = !open;
            UITooltip.HideTooltip();
            if (question != null)
            {
                question.gameObject.SetActive(false);
            }

            if (!open)
            {
                if (input != null)
                {
                    // Closing drops the search field's focus, so the hotkey and the game's own
                    // keys work again.
                    input.DeactivateInputField(false);
                }
                return;
            }

            // Made last among the host's children so it draws over the host's other children.
            window.gameObject.SetActive(true);
            window.SetAsLastSibling();

            // The studio's menu, when it is open, stays on top.
            Transform menu = host.Find("SBQ_Menu");
            if (menu != null && menu.gameObject.activeSelf)
            {
                menu.SetAsLastSibling();
            }

            // The underline snaps to the selected tab on open, so it does not glide from a stale
            // spot. Draw(true) then rebuilds everything, including the search that Away may have
            // cleared.
            underlineAt = LeftX + tab * TabW;
            Draw(true);
        }

        private static void Away()
        {
            // Unlike Toggle, this puts the window away at once: slide goes to 0 and the window is
            // deactivated, so the next open animates from fully tucked. The search is cleared only
            // when non-empty, without raising onValueChanged.
            open = false;
            slide = 0f;
            if (question != null)
            {
                question.gameObject.SetActive(false);
            }
            if (window != null && window.gameObject.activeSelf)
            {
                window.gameObject.SetActive(false);
            }
            if (search.Length > 0)
            {
                search = "";
                if (input != null)
                {
                    input.SetTextWithoutNotify("");
                }
            }
        }

        // ---- building ----------------------------------------------------

        private static void Build(InventoryGui gui)
        {
            // Old controls are destroyed before the maps are cleared, because the maps' keys are
            // row views inside the destroyed window.
            if (button != null)
            {
                UnityEngine.Object.Destroy(button.gameObject);
            }
            if (window != null)
            {
                UnityEngine.Object.Destroy(window.gameObject);
            }

            cellRows.Clear();
            headings.Clear();
            lines.Clear();

            builtFor = gui;
            failed = false;
            open = false;
            slide = 0f;
            drawnVersion = -1;
            search = "";

            try
            {
                // The label font is taken from the recipe description text, which is handed to
                // Drawer.PickFont. It is set before any label is made.
                UI.Font = Drawer.PickFont(gui.m_recipeDecription != null ? gui.m_recipeDecription.font : null);

                // The same tooltip the inventory's own items use.
                UITooltip own = gui.m_playerGrid != null && gui.m_playerGrid.m_elementPrefab != null
                    ? gui.m_playerGrid.m_elementPrefab.GetComponentInChildren<UITooltip>(true)
                    : null;
                // If no tooltip is found on the player grid's element prefab, tooltipPrefab stays
                // null and every Tooltip call below returns null.
                tooltipPrefab = own != null ? own.m_tooltipPrefab : null;

                host = gui.m_crafting; // Tick moves it when Seaneal's panel shows
                BuildButton(gui);
                BuildWindow(gui);
                window.gameObject.SetActive(false);
            }
            catch (Exception e)
            {
                failed = true;
                SortByQoLPlugin.Log.LogError("The loot filter window could not be built: " + e);
                if (button == null)
                {
                    // Empty placeholders on the vanilla panel, so Tick finds button and window set
                    // and does not retry the build each frame.
                    button = UI.Top("SBQ_LootButton", gui.m_crafting, 0f, 0f, 0f, 0f);
                }
                if (window == null)
                {
                    window = UI.Top("SBQ_Loot", gui.m_crafting, 0f, 0f, 0f, 0f);
                }
            }
        }

        // A copy of one of the page's own buttons, with a chevron on its left.
        private static void BuildButton(InventoryGui gui)
        {
            Button made = null;
            // made is declared before the lambda and assigned by the same statement, so the click
            // handler reads the finished button when it runs.
            made = Buttons.Copy(gui, host, "SBQ_LootButton", "Loot Filter", () => { Sound(made); Toggle(); });
            button = (RectTransform)made.transform;
            // A fixed 184 by 40. Tick sets only the anchors, pivot and position, never the size.
            button.sizeDelta = new Vector2(184f, LineH);

            // The caption takes the room right of the glyph.
            TMP_Text caption = made.GetComponentInChildren<TMP_Text>(true);
            if (caption != null)
            {
                RectTransform slot = caption.rectTransform;
                slot.anchorMin = Vector2.zero;
                slot.anchorMax = Vector2.one;
                slot.offsetMin = new Vector2(42f, 0f);
                slot.offsetMax = new Vector2(-6f, 0f);
                caption.alignment = TextAlignmentOptions.Center;
            }
            // A 32 by 32 plate at the left edge, vertically centred, behind the chevron. It copies
            // the button's own sprite when there is one.
            RectTransform icon = UI.Rect("arrow", button, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
                new Vector2(4f, -16f), new Vector2(36f, 16f));
            Image art = icon.gameObject.AddComponent<Image>();
            Image donor = made.targetGraphic as Image;
            if (donor != null && donor.sprite != null)
            {
                UI.Like(art, donor);
            }
            else
            {
                art.color = Sunken;
            }
            art.raycastTarget = false;

            UI.Picture(UI.Centre("chevron", icon, ChipH), Skin.Chevron(), Color.white, false);
            made.gameObject.SetActive(true);
        }

        private static void Sound(Button on)
        {
            // A click sound is played here only when the button has no ButtonSfx component, so a
            // button that carries one does not sound twice.
            if (on == null || on.GetComponent("ButtonSfx") == null)
            {
                UI.ClickSound();
            }
        }

        // ---- the window --------------------------------------------------

        // One of Inventory's own buttons, placed by its top-left corner.
        private static Button Skinned(InventoryGui gui, Transform parent, string name, string label,
            float x, float y, float width, float height, Action click)
        {
            Button made = null;
            // Same pattern as BuildButton: the handler plays the sound and then runs click.
            made = Buttons.Copy(gui, parent, name, label, () => { Sound(made); click(); });

            RectTransform rect = (RectTransform)made.transform;
            // Top-left anchor and pivot with y negated, so x and y read as distances right and
            // down from the parent's top-left, like the window's other positions.
            rect.anchorMax = rect.anchorMin = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.sizeDelta = new Vector2(width, height);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.localScale = Vector3.one;

            // The caption fills the button, six pixels in from each side.
            TMP_Text caption = made.GetComponentInChildren<TMP_Text>(true);
            if (caption != null)
            {
                RectTransform slot = caption.rectTransform;
                slot.anchorMin = Vector2.zero;
                slot.anchorMax = Vector2.one;
                slot.offsetMin = new Vector2(6f, 0f);
                slot.offsetMax = new Vector2(-6f, 0f);
                caption.alignment = TextAlignmentOptions.Center;
            }

            made.gameObject.SetActive(true);
            return made;
        }

        private static void BuildWindow(InventoryGui gui)
        {
            // Its own layer, so it can sort over the rest of the page.
            window = UI.Top("SBQ_Loot", host, 0f, 0f, W, H);
            // RectMask2D padding runs left, bottom, right, top, and a negative value pushes an
            // edge outward. The edge left at zero is the right one, the edge the body crosses
            // while it slides.
            mask = window.gameObject.AddComponent<RectMask2D>();
            mask.padding = new Vector4(-50, -50, 0, -50); // only the bottom cuts

            // A nested Canvas gets its own sorting, which Tick turns on. The root canvas's shader
            // channels are copied, with the ones TextMeshPro needs added, so text renders the same
            // inside it.
            layer = window.gameObject.AddComponent<Canvas>();
            Canvas outer = gui.m_crafting.GetComponentInParent<Canvas>();
            layer.additionalShaderChannels = (outer != null ? outer.rootCanvas.additionalShaderChannels : 0)
                // The channels TextMeshPro's shaders read.
                | AdditionalCanvasShaderChannels.TexCoord1
                | AdditionalCanvasShaderChannels.Normal
                | AdditionalCanvasShaderChannels.Tangent;
            // Without a raycaster on the nested canvas, its buttons would get no clicks.
            window.gameObject.AddComponent<GraphicRaycaster>();

            // The body is what slides and fades. The window stays still and holds the mask and the
            // canvas.
            body = UI.Top("body", window, 0f, 0f, W, H);
            body.pivot = new Vector2(0f, 1f);
            body.anchoredPosition = Vector2.zero;
            fade = body.gameObject.AddComponent<CanvasGroup>();

            // The crafting panel's own Darken and Bkg, copied in place, are
            // the backing.
            foreach (string name in new[] { "Darken", "Bkg" })
            {
                // Each backing copies the donor's sprite settings through UI.Like and its offsets
                // from the crafting panel, so it matches the panel's frame.
                Transform theirs = gui.m_crafting.Find(name);
                Image donor = theirs != null ? theirs.GetComponent<Image>() : null;
                if (donor == null)
                {
                    continue;
                }
                RectTransform there = (RectTransform)theirs;
                Image made = UI.Rect(name, body, Vector2.zero, Vector2.one, there.offsetMin, there.offsetMax).gameObject.AddComponent<Image>();
                UI.Like(made, donor);
                made.raycastTarget = name == "Bkg"; // the dim behind it stays see-through
            }

            // A plain plate when the panel has neither.
            if (body.childCount == 0)
            {
                UI.Picture(UI.Fill("back", body, 0f, 0f, 0f, 0f), Skin.Box(10),
                    new Color(0.20f, 0.13f, 0.07f, 0.97f), true);
            }
            // An invisible full-page target: a click in the window's area that
            // lands on none of its controls is swallowed here.
            Image shield = UI.Fill("stop", body, 0f, 0f, 0f, 0f).gameObject.AddComponent<Image>();
            // Fully transparent, but its raycast target stays on, so such clicks do not fall
            // through to the page below.
            shield.color = new Color(0f, 0f, 0f, 0f);

            UI.Label(UI.Top("title", body, LeftX + 4f, 12f, 300f, LineH), "Loot Filter", 30f, Skin.Orange, TextAlignmentOptions.Left).fontStyle = FontStyles.Bold;

            BuildSearch(gui, LeftX + LeftW - 270f, 14f, 270f, 36f);

            // The panel's woodgrain rule, where the skin keeps it.
            Transform grain = gui.m_crafting.Find("BraidLineHorisontalMedium");
            if (grain == null)
            {
                grain = gui.m_crafting.Find("TitlePanel/BraidLineHorisontalMedium (1)");
            }
            Image graincut = grain != null ? grain.GetComponent<Image>() : null;
            if (graincut != null)
            {
                Image rule = UI.Top("braid", body, LeftX, 53f, W - 2f * LeftX, 14f).gameObject.AddComponent<Image>();
                UI.Like(rule, graincut);
                rule.raycastTarget = false;
            }
            else
            {
                UI.Picture(UI.Top("rule", body, LeftX, 60f, W - 2f * LeftX, 1f), null, Line, false);
            }
            UI.Picture(UI.Top("split", body, SplitX, 72f, 1f, GridH + 108f), null, Line, false);

            // The tabs, with the rule under them.
            string[] words = { Texts.LootBiome, Texts.LootTierTab, Texts.LootTypeTab };
            for (int t = 0; t < 3; t++)
            {
                int index = t;
                // Tabs are TabW apart and each is 110 wide. Tab 2 starts at 18 + 2 × 118 = 254.
                RectTransform cell = UI.Top("tab" + t, body, LeftX + t * TabW, 72f, TabW - 8f, 30f);
                cell.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
                tabTexts[t] = UI.Label(UI.Fill("text", cell, 0f, 0f, 0f, 0f), words[t], 20f, Skin.Grey, TextAlignmentOptions.Center);
                // The dot shows that tab has a chip chosen other than "all". Draw sets this for
                // all three tabs, because every tab's choice filters the catalogue.
                tabDots[t] = UI.Picture(UI.Rect("dot", cell, Vector2.one, Vector2.one, new Vector2(-14f, -10f), new Vector2(-6f, -2f)), Skin.Box(4), Skin.Orange, false);

                Pointer pointer = cell.gameObject.AddComponent<Pointer>();
                // Switching tabs keeps each tab's choice and redraws with the grid passed true.
                pointer.Left = () => { tab = index; Draw(true); };
                pointer.Hover = over =>
                {
                    if (tabTexts[index] != null)
                    {
                        // The selected tab's text stays orange whether or not it is hovered.
                        tabTexts[index].color = index == tab ? Skin.Orange : over ? Skin.Beige : Skin.Grey;
                    }
                };
            }
            BuildReset(gui, LeftX + 3 * TabW, 72f, 30f, 30f);
            UI.Picture(UI.Top("tabrule", body, LeftX, 104f, LeftW, 1f), null, Line, false);

            // The moving underline and the chips themselves - one per
            // category, ten possible, a tab's own count bounds what is drawn.
            // Two rows of five.
            underline = UI.Top("underline", body, 0f, 102f, TabW - 8f, 3f);
            underline.pivot = new Vector2(0.5f, 0.5f);
            // Centred under tab 0 at x 18 + 55 = 73. Tick moves it by the same half-width from
            // underlineAt.
            underline.anchoredPosition = new Vector2(LeftX + (TabW - 8f) / 2f, -103.5f);
            UI.Picture(underline, null, Skin.Orange, false);

            const float ChipTop = 112f;
            // (612 - 4 × 6) / 5 = 117.6 units wide. For example, chip 7 sits in column 2 of row 1,
            // at x 18 + 2 × 123.6 = 265.2 and y 112 + 32 = 144.
            float chipWidth = (LeftW - (ChipColumns - 1) * ChipGap) / ChipColumns;
            for (int i = 0; i < chipBacks.Length; i++)
            {
                int index = i;
                RectTransform chip = UI.Top("chip" + i,
                    body,
                    LeftX + (i % ChipColumns) * (chipWidth + ChipGap),
                    ChipTop + (i / ChipColumns) * (ChipH + ChipGap),
                    chipWidth, ChipH);
                chipBacks[i] = UI.Picture(chip, Skin.Box(12), ChipOff, true);
                chipTexts[i] = UI.Label(UI.Fill("text", chip, 6f, 0f, 6f, 0f), "", 16f, Skin.Beige, TextAlignmentOptions.Center);
                chipTexts[i].enableAutoSizing = true;
                chipTexts[i].fontSizeMin = 11f;
                chipTexts[i].fontSizeMax = 16f;

                Pointer pointer = chip.gameObject.AddComponent<Pointer>();
                pointer.Left = () =>
                {
                    // Chip 0 maps to -1, which is "all". Clicking the chip already chosen also
                    // returns the tab to -1, so a second click undoes a choice.
                    int value = index - 1;
                    choice[tab] = choice[tab] == value ? -1 : value;
                    Draw(true);
                };
                pointer.Hover = over =>
                {
                    // Leaving a chip clears hoveredChip only if that chip still owns it, so an
                    // enter on the next chip that arrives first is not wiped.
                    if (over)
                    {
                        hoveredChip = index;
                    }
                    else if (hoveredChip == index)
                    {
                        hoveredChip = -1;
                    }
                    PaintChips();
                };
            }

            // The catalogue, in the half it owns, on a sunken plate.
            UI.Picture(UI.Top("gridback", body, LeftX, GridY, LeftW, GridH), Skin.Box(8), Sunken, false);

            ScrollRect donorList = gui.m_recipeListRoot != null
                ? gui.m_recipeListRoot.GetComponentInParent<ScrollRect>(true)
                : null;
            // The recipe list's scroll sensitivity is borrowed when it is above 1, and otherwise
            // one line height of 40.
            float steps = donorList != null && donorList.scrollSensitivity > 1f ? donorList.scrollSensitivity : LineH;

            // Rows come from MakeGridRow by kind and are filled by BindGridRow by index, so only
            // the views the ListView makes are ever populated.
            grid = new ListView(UI.Top("grid", body, LeftX + 8f, GridY + 6f, LeftW - 14f, GridH - 12f), LeftW - 14f, GridH - 12f, steps, MakeGridRow, BindGridRow);
            gridEmpty = UI.Label(UI.Top("none", body, LeftX, 220f, LeftW, 30f), "", 18f, Skin.Grey, TextAlignmentOptions.Center);

            // The right half's own top line: the three pages.
            const float setGap = 6f;
            // (276 - 12) / 3 = 88 units per page button.
            const float setWidth = (RightW - 2f * setGap) / 3f;
            for (int i = 0; i < 3; i++)
            {
                int index = i;
                // Select is not followed by a Draw here. Tick redraws once LootData.Version
                // differs from drawnVersion.
                setButtons[i] = Skinned(gui, body, "set" + i, "Page " + (i + 1),
                    RightX + i * (setWidth + setGap), 72f, setWidth, 32f, () => LootData.Select(index));

                // The green selection rim is its own object, drawn on top, so
                // the button's own colour blocks do not wash it out.
                RectTransform on = UI.Fill("on", setButtons[i].transform, -2, -2, -2, -2);
                // The rim is shown only on the active page's button, and Draw toggles it.
                setRims[i] = UI.Picture(on, Skin.Rim(6), Skin.Green, false);
            }

            countText = UI.Label(UI.Top("count", body, RightX + 4f, 112f, RightW - 8f, 24f), "", 17f, Skin.Grey, TextAlignmentOptions.Left);
            // Sunken like the grid.
            UI.Picture(UI.Top("listback", body, RightX, ListY, RightW, ListH), Skin.Box(8), Sunken, false);
            // Padded back from the plate's edge.
            list = new ListView(UI.Top("list", body, RightX + 6f, ListY + 6f, RightW - 10f, ListH - 12f), RightW - 10f, ListH - 12f, steps, MakeListRow, BindListRow);

            emptyText = UI.Label(UI.Top("hint", body, RightX + 14f, 164f, RightW - 28f, 90f), "", 17f, Skin.Grey, TextAlignmentOptions.Top);
            emptyText.enableWordWrapping = true; // the hint is several lines, the label's nowrap setting would make it one

            // How to use the grid, under it.
            UI.Label(UI.Top("how", body, LeftX + 4f, FootY + 4f, 640f, 28f),
                Texts.LootHow(SortByQoLPlugin.LootFilterKey.Value.MainKey.ToString()), 16f, Skin.Grey, TextAlignmentOptions.Left);

            // Close goes through Toggle only while open, so a click during the closing slide does
            // not reopen the window.
            Skinned(gui, body, "close", "Close >", 802f, FootY, 140f, ButtonH, () => { if (open) Toggle(); });

            // Clearing needs asking, because it throws the page away.
            Button clear = Skinned(gui, body, "clearpage", "Clear", 654f, FootY, 140f, ButtonH, () =>
            {
                UITooltip.HideTooltip();
                if (question != null)
                {
                    question.gameObject.SetActive(true);
                }
            });
            Red(clear);

            BuildQuestion(gui);
        }

        // A red plate under a button's caption, for the ones that destroy.
        private static void Red(Button on)
        {
            RectTransform fill = UI.Fill("red", on.transform, 5f, 5f, 5f, 5f);
            // First sibling, so the red plate draws under the caption and any other children.
            fill.SetAsFirstSibling();
            UI.Picture(fill, Skin.Box(6), new Color32(190, 55, 45, 235), false);
        }

        // The centred question panel, over a full-window shade.
        private static void BuildQuestion(InventoryGui gui)
        {
            // A full-body shade at 60% black, with an Image that also catches clicks. Nothing
            // behind the question can be pressed while it shows.
            question = UI.Fill("question", body, 0f, 0f, 0f, 0f);
            question.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.6f);

            RectTransform panel = UI.Centre("panel", question, 0f);
            panel.sizeDelta = new Vector2(440f, 170f);

            Transform bkg = gui.m_crafting.Find("Bkg");
            Image bkgCut = bkg != null ? bkg.GetComponent<Image>() : null;
            Image made = panel.gameObject.AddComponent<Image>();
            if (bkgCut != null)
            {
                UI.Like(made, bkgCut);
            }
            else
            {
                made.sprite = Skin.Box(10);
                made.type = Image.Type.Sliced;
                made.color = new Color(0.20f, 0.13f, 0.07f, 1f);
            }

            TMP_Text words = UI.Label(UI.Top("words", panel, 24f, 20f, 392f, 70f), Texts.LootClearAsk, 22f, Skin.Orange, TextAlignmentOptions.Center);
            words.enableWordWrapping = true;
            words.overflowMode = TextOverflowModes.Overflow;

            // Abort on the left, clear in the red.
            Skinned(gui, panel, "abort", "Abort", 60f, 112f, 140f, ButtonH, () => question.gameObject.SetActive(false));
            Button yes = Skinned(gui, panel, "clearyes", "Clear", 240f, 112f, 140f, ButtonH, () =>
            {
                // Clear runs first, then the question hides. The version change from the clear is
                // redrawn by Tick.
                LootData.Clear();
                question.gameObject.SetActive(false);
                UITooltip.HideTooltip();
            });
            Red(yes);

            question.gameObject.SetActive(false);
        }

        // The drawer's clear button, resetting every tab's chip.
        private static void BuildReset(InventoryGui gui, float x, float y, float width, float height)
        {
            RectTransform cell = UI.Top("reset", body, x, y, width, height);
            Drawer.ClearButton(gui, cell, () =>
            {
                // Sets every tab, not only the current one, back to "all". This also hides all
                // three dots.
                choice[0] = choice[1] = choice[2] = -1;
                Draw(true);
            }, 28f);
        }

        private static void BuildSearch(InventoryGui gui, float x, float y, float width, float height)
        {
            RectTransform cell = UI.Top("search", body, x, y, width, height);

            // The clicked area is the whole box.
            Image shade = UI.Picture(cell, Skin.Box(8), new Color(0f, 0f, 0f, 0.55f), true);
            UI.Picture(UI.Fill("edge", cell, 0f, 0f, 0f, 0f), Skin.Rim(8),
                new Color(1f, 0.63f, 0.235f, 0.6f), false);

            // The right inset equals the box height plus 2, which leaves room for the clear button
            // at the end. The viewport mask clips text that runs long.
            RectTransform view = UI.Fill("viewport", cell, 10f, 2f, height + 2f, 2f);
            view.gameObject.AddComponent<RectMask2D>();

            // The text and its hint, grey when empty.
            TMP_Text text = UI.Label(UI.Fill("text", view, 0f, 0f, 0f, 0f), "", 18f, Skin.Beige, TextAlignmentOptions.Left);
            text.overflowMode = TextOverflowModes.Overflow;
            TMP_Text hint = UI.Label(UI.Fill("hint", view, 0f, 0f, 0f, 0f), "SEARCH", 18f, Skin.Grey, TextAlignmentOptions.Left);
            hint.fontStyle = FontStyles.Italic;
            hint.overflowMode = TextOverflowModes.Overflow;

            // Adding TMP_InputField while the object is inactive delays its OnEnable until the
            // viewport, text and placeholder below are assigned. It runs when the object is
            // activated at the end.
            cell.gameObject.SetActive(false);
            TMP_InputField field = cell.gameObject.AddComponent<TMP_InputField>();
            field.textViewport = view;
            field.textComponent = text;
            field.placeholder = hint;
            field.targetGraphic = shade;
            field.lineType = TMP_InputField.LineType.SingleLine;
            field.characterLimit = 24;
            field.richText = false;    // pasted brackets are text, not tags
            field.customCaretColor = true;
            field.caretColor = Skin.Beige;
            field.selectionColor = new Color(1f, 0.63f, 0.235f, 0.4f);
            field.onFocusSelectAll = false; // focusing is for reading, not for overwriting
            field.restoreOriginalTextOnEscape = false;

            field.onValueChanged.AddListener(delegate(string s)
            {
                // Stored lowercased. Draw splits it on spaces, and every word must appear in
                // item.Search: "iron bar" needs both "iron" and "bar", in any order.
                search = (s ?? "").ToLowerInvariant();
                Draw(true);
            });
            field.onEndEdit.AddListener(delegate(string s)
            {
                // Escape takes the window with it.
                if (field.wasCanceled && InventoryGui.instance != null)
                {
                    InventoryGui.instance.Hide();
                }
            });
            cell.gameObject.AddComponent<TypingWatch>().Field = field;

            // A clear button at the box's end.
            Drawer.ClearButton(gui, cell, () => field.text = "", Icon);

            input = field;
            cell.gameObject.SetActive(true);
        }

        // ---- drawing -----------------------------------------------------

        // Rebuilds the tabs, the chips, the grid and the list from scratch.
        private static void Draw(bool top)
        {
            // Nothing draws before a successful build.
            if (failed || grid == null)
            {
                return;
            }
            // Stored first, so the Version check in Tick sees this draw as current.
            drawnVersion = LootData.Version;
            UITooltip.HideTooltip();

            for (int t = 0; t < 3; t++)
            {
                tabTexts[t].color = t == tab ? Skin.Orange : Skin.Grey;
                tabDots[t].gameObject.SetActive(choice[t] >= 0);
            }
            // The first chip is "all", the rest one per category of the tab.
            for (int i = 0; i < chipBacks.Length; i++)
            {
                // Chips 0 to Categories(tab) are shown: ten on tabs 0 and 1, nine on tab 2.
                bool shown = i <= Categories(tab);
                chipBacks[i].gameObject.SetActive(shown);
                if (shown)
                {
                    chipTexts[i].text = i == 0
                        ? Texts.LootAll
                        : CategoryName(tab, i - 1);
                }
            }
            PaintChips();

            // Every catalogued item the local player knows, that passes the
            // chips and every word of the search, grouped by the tab.
            string[] words = search.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Player knower = Player.m_localPlayer;
            // An item is kept if the local player knows its material and it passes all three tabs'
            // choices at once. Tabs 0 and 1 both compare against Tier, and tab 2 against Type.
            List<CatalogItem> matching = Catalog.Items.Where(item =>
                knower != null && item.Data != null && knower.IsKnownMaterial(item.Data.m_shared.m_name) &&
                (choice[0] < 0 || item.Tier == choice[0]) && (choice[1] < 0 || item.Tier == choice[1]) &&
                (choice[2] < 0 || item.Type == choice[2]) &&
                words.All(word => item.Search.Contains(word))).ToList();

            rows.Clear();
            flat.Clear();
            List<float> heights = new List<float>();
            List<int> kinds = new List<int>();
            // Groups are ordered by category index, and categories with no matches get no heading.
            // Example: 25 matches in one category give a heading (height 28) and then box rows of
            // 11, 11 and 3 items (height 52 each), with From 0, 11 and 22 in flat.
            foreach (IGrouping<int, CatalogItem> group in matching.GroupBy(item => CategoryOf(item, tab)).OrderBy(g => g.Key))
            {
                List<CatalogItem> members = group.ToList();
                // The count follows in a grey rich-text colour tag. The heading label enables rich
                // text so the tag renders.
                rows.Add(new Row { Heading = CategoryName(tab, group.Key) + "  <color=#a59e94>" + members.Count + "</color>" });
                heights.Add(HeadH);
                kinds.Add(0);

                for (int start = 0; start < members.Count; start += Columns)
                {
                    int n = Math.Min(Columns, members.Count - start);
                    rows.Add(new Row { From = flat.Count, Count = n });
                    for (int k = 0; k < n; k++)
                    {
                        flat.Add(members[start + k]);
                    }
                    heights.Add(Box + BoxGap);
                    kinds.Add(1);
                }
            }

            // heights and kinds run parallel to rows: kind 0 is a heading and kind 1 is a line of
            // boxes. top is passed through to the grid only.
            grid.Set(heights, kinds, top);
            gridEmpty.text = matching.Count == 0 ? Texts.LootNothing : "";

            int active = LootData.Active;
            for (int i = 0; i < 3; i++)
            {
                TMP_Text s = setButtons[i].GetComponentInChildren<TMP_Text>(true);
                if (s != null)
                {
                    s.text = "Page " + (i + 1);
                    // The active page's caption is green and the others orange. LootData.Active
                    // below 0 highlights none.
                    s.color = i == active ? Skin.Green : Skin.Orange;
                }
                setRims[i].gameObject.SetActive(i == active);
            }

            listed.Clear();
            // Sorted by display name, ignoring case, for the current culture. A prefab name
            // missing from the catalogue sorts by the name itself.
            listed.AddRange(LootData.Current.OrderBy(name =>
            {
                CatalogItem item = Catalog.Find(name);
                return item != null ? item.Name : name;
            }, StringComparer.CurrentCultureIgnoreCase));
            // Every list line has the same height and kind 0. The list is always set with false.
            list.Set(Enumerable.Repeat(LineH, listed.Count).ToList(), Enumerable.Repeat(0, listed.Count).ToList(), false);

            countText.text = active >= 0 ? Texts.LootCount(listed.Count) : "";
            // A negative Active means the filter is off. The count then stays blank and the hint
            // says so, whatever the page holds.
            emptyText.text = active < 0 ? Texts.LootOff : listed.Count == 0 ? Texts.LootEmpty : "";
        }

        private static void PaintChips()
        {
            for (int i = 0; i < chipBacks.Length; i++)
            {
                if (chipBacks[i] == null)
                {
                    continue;
                }
                // Chip i is picked when the tab's choice is i - 1, so chip 0 is lit whenever the
                // tab is on "all". Picked overrides hover.
                bool picked = choice[tab] == i - 1;
                chipBacks[i].color = picked ? Skin.Orange : hoveredChip == i ? ChipOver : ChipOff;
                chipTexts[i].color = picked ? Ink : Skin.Beige;
            }
        }

        // ---- the grid's rows and cells -----------------------------------

        // A heading, or a line of eleven boxes.
        private static RectTransform MakeGridRow(int kind, RectTransform parent)
        {
            // Each view fills its ListView slot. Headings get the text and a thin rule along the
            // bottom, and box rows get eleven cells.
            RectTransform view = UI.Rect(kind == 0 ? "heading" : "boxes", parent, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            if (kind == 0)
            {
                TMP_Text heading = UI.Label(UI.Fill("text", view, 4f, 0f, 4f, 0f), "", 18f, Skin.Orange, TextAlignmentOptions.Left);
                heading.richText = true; // the count is coloured grey
                heading.overflowMode = TextOverflowModes.Overflow;
                UI.Picture(UI.Rect("line", view, Vector2.zero, new Vector2(1f, 0f), new Vector2(2f, 1f), new Vector2(-2f, 2f)), null, Line, false);
                headings[view] = heading;
                return view;
            }

            Cell[] cells = new Cell[Columns];
            for (int n = 0; n < Columns; n++)
            {
                cells[n] = MakeCell(view, n);
            }
            // Stored with its cells so BindGridRow can rebind the same view to any box row.
            cellRows[view] = cells;
            return view;
        }

        private static Cell MakeCell(RectTransform row, int column)
        {
            Cell cell = new Cell();
            // Columns sit 52 apart and end at 11 × 52 = 572, inside the 598-wide grid. Each cell
            // is inset 2 from the row's top.
            cell.Root = UI.Top("box", row, column * (Box + BoxGap), BoxGap / 2f, Box, Box);
            cell.Back = UI.Picture(cell.Root, Skin.Box(8), BoxGrey, true);
            cell.Picture = UI.Picture(UI.Centre("icon", cell.Root, Icon), null, Color.white, false);
            cell.Picture.preserveAspect = true;
            // The rim lights up on a chosen box.
            cell.Rim = UI.Picture(UI.Fill("rim", cell.Root, 0f, 0f, 0f, 0f), Skin.Rim(8), Skin.Orange, false);

            // The game's own check marker in the bottom-right corner, or a
            // plain box where it cannot be found.
            Sprite stamp = SpriteNamed("checkbox_marker");
            Image marker = UI.Picture(UI.Rect("mark", cell.Root, new Vector2(1f, 0f), new Vector2(1f, 0f),
                new Vector2(-17f, 1f), new Vector2(-1f, 17f)),
                stamp != null ? stamp : Skin.Box(4), Skin.Green, false);
            cell.Mark = marker;

            Pointer pointer = cell.Root.gameObject.AddComponent<Pointer>();
            // Null when no tooltip prefab was found. Fill then does nothing on hover.
            cell.Tip = Tooltip(cell.Root.gameObject);
            // Hover lightens the backing and fills the tooltip.
            pointer.Hover = over =>
            {
                cell.Over = over;
                if (over)
                {
                    // The tooltip text is written only on hover enter, for whichever item is bound
                    // at that moment.
                    Fill(cell.Tip, cell.Item);
                }
                PaintCell(cell);
            };
            pointer.Left = () =>
            {
                // A cell hidden by BindGridRow has no item and ignores clicks.
                if (cell.Item == null)
                {
                    return;
                }
                if (LootData.Active < 0)
                {
                    // With the filter off there is no page to add to; say so.
                    Texts.Say(Texts.LootOff);
                    return;
                }
                // Redraws only when Add reports true. A box click only adds, and removal is the
                // list's right-click.
                if (LootData.Add(cell.Item.Prefab))
                {
                    RedrawFilter();
                }
            };
            return cell;
        }

        // Only the list and the boxes' marks change when an item is added or
        // removed, so the grid keeps its rows and is rebound.
        private static void RedrawFilter()
        {
            // Stored first, so Tick does not run a full Draw for the same change. Unlike Draw,
            // this leaves the grid's rows and scroll as they are and only rebinds them.
            drawnVersion = LootData.Version;
            listed.Clear();
            listed.AddRange(LootData.Current.OrderBy(name =>
            {
                CatalogItem item = Catalog.Find(name);
                return item != null ? item.Name : name;
            }, StringComparer.CurrentCultureIgnoreCase));
            list.Set(Enumerable.Repeat(LineH, listed.Count).ToList(), Enumerable.Repeat(0, listed.Count).ToList(), false);
            // As in Draw, the count stays blank and the hint says so while the filter is off.
            countText.text = LootData.Active >= 0 ? Texts.LootCount(listed.Count) : "";
            emptyText.text = LootData.Active < 0 ? Texts.LootOff : listed.Count == 0 ? Texts.LootEmpty : "";

            // Rebinding runs BindGridRow again on the shown rows, which repaints every box's mark
            // from LootData.
            grid.Rebind();
        }

        private static void BindGridRow(RectTransform view, int index)
        {
            Row row = rows[index];
            // Heading rows carry text and box rows carry a range in flat, and Row is a struct, so
            // a null Heading means a box row.
            if (row.Heading != null)
            {
                headings[view].text = row.Heading;
                return;
            }

            Cell[] cells = cellRows[view];
            for (int n = 0; n < Columns; n++)
            {
                Cell cell = cells[n];
                // Cells past the row's count are hidden and lose their item. The last row of a
                // group with 3 items shows cells 0 to 2 and hides 3 to 10.
                bool used = n < row.Count;
                cell.Root.gameObject.SetActive(used);
                if (!used)
                {
                    cell.Item = null;
                    continue;
                }
                cell.Item = flat[row.From + n];
                cell.Picture.sprite = cell.Item.Icon;
                PaintCell(cell);
            }
        }

        private static void PaintCell(Cell cell)
        {
            if (cell.Item == null)
            {
                return;
            }
            // A blocked item shows a dimmed icon at 45% alpha, an orange rim and the check mark.
            // Otherwise the rim is faint, brighter while hovered.
            bool on = LootData.Blocks(cell.Item.Prefab);
            cell.Back.color = cell.Over ? BoxHover : BoxGrey;
            cell.Picture.color = on ? new Color(1f, 1f, 1f, 0.45f) : Color.white;
            cell.Rim.color = on ? Skin.Orange : new Color(1f, 0.95f, 0.85f, cell.Over ? 0.8f : 0.1f);
            cell.Mark.enabled = on;
        }

        // ---- the chosen ones ---------------------------------------------

        private static RectTransform MakeListRow(int kind, RectTransform parent)
        {
            // All list rows have kind 0, so kind is ignored.
            RectTransform plate = UI.Rect("line", parent, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            ListLine line = new ListLine();

            // A faint grey plate with the hover tint; a right click removes it.
            RectTransform fill = UI.Fill("plate", plate, 0f, 2f, 0f, 2f);
            Image backing = UI.Picture(fill, Skin.Box(8), RowBack, true);
            line.Back = backing;
            line.Picture = UI.Picture(UI.Rect("icon", fill, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
                new Vector2(5f, -16f), new Vector2(37f, 16f)), null, Color.white, false);
            line.Picture.preserveAspect = true;

            line.Name = UI.Label(UI.Fill("name", fill, 45f, 0f, 6f, 0f), "", 17f, Skin.Beige, TextAlignmentOptions.Left);
            line.Name.enableAutoSizing = true;
            line.Name.fontSizeMin = 12f;
            line.Name.fontSizeMax = 17f;

            Pointer pointer = fill.gameObject.AddComponent<Pointer>();
            line.Tip = Tooltip(fill.gameObject);
            pointer.Hover = over =>
            {
                backing.color = over ? BoxHover : RowBack;
                if (over)
                {
                    Fill(line.Tip, line.Item);
                }
            };
            pointer.Right = () =>
            {
                // Prefab is null only on a line that was never bound. The tooltip is hidden
                // because this view may be rebound to another item.
                if (line.Prefab != null)
                {
                    LootData.Remove(line.Prefab);
                    UITooltip.HideTooltip();
                    RedrawFilter();
                }
            };

            lines[plate] = line;
            return plate;
        }

        private static void BindListRow(RectTransform view, int index)
        {
            ListLine line = lines[view];
            line.Prefab = listed[index];
            line.Item = Catalog.Find(line.Prefab);
            // A prefab missing from the catalogue shows its raw name with the icon hidden.
            line.Picture.sprite = line.Item != null ? line.Item.Icon : null;
            line.Picture.enabled = line.Item != null;
            line.Name.text = line.Item != null ? line.Item.Name : line.Prefab;
        }

        // One of the game's own tooltips per control, given the game's own
        // prefab, so nothing here writes its placement or formatting.
        private static UITooltip Tooltip(GameObject on)
        {
            if (tooltipPrefab == null)
            {
                return null;
            }
            // Topic and text start empty. Fill writes them on each hover.
            UITooltip tip = on.AddComponent<UITooltip>();
            tip.m_tooltipPrefab = tooltipPrefab;
            tip.m_topic = "";
            tip.m_text = "";
            return tip;
        }

        private static void Fill(UITooltip tip, CatalogItem item)
        {
            if (tip == null)
            {
                return;
            }
            if (item == null)
            {
                tip.m_topic = "";
                tip.m_text = "";
                return;
            }
            tip.m_topic = item.Data.m_shared.m_name;
            try
            {
                // The item's own tooltip text. If GetTooltip throws, the shared description is
                // shown instead.
                tip.m_text = item.Data.GetTooltip(-1);
            }
            catch (Exception)
            {
                // A tooltip that throws falls back to the description.
                tip.m_text = item.Data.m_shared.m_description;
            }
        }

        private static readonly Dictionary<string, Sprite> named = new Dictionary<string, Sprite>();

        // Any loaded sprite by name, remembered once found.
        private static Sprite SpriteNamed(string name)
        {
            Sprite cached;
            // A miss is stored as null, so the full Resources scan runs again on the next call for
            // that name.
            if (named.TryGetValue(name, out cached) && cached != null)
            {
                return cached;
            }
            return named[name] = Resources.FindObjectsOfTypeAll<Sprite>().FirstOrDefault(s => s != null && s.name == name);
        }

        // ---- rows --------------------------------------------------------

        private sealed class Cell
        {
            public RectTransform Root;
            public Image Back;
            public Image Rim;
            public Image Picture;
            public Image Mark;
            public UITooltip Tip;
            public CatalogItem Item;
            public bool Over;
        }

        /// <summary>
        /// Prefab is the name stored in LootData. Item is its catalogue entry, which may be null.
        /// </summary>
        private sealed class ListLine
        {
            public Image Back;
            public Image Picture;
            public TMP_Text Name;
            public UITooltip Tip;
            public CatalogItem Item;
            public string Prefab;
        }

        /// <summary>
        /// Either a heading, or Count items of flat starting at From.
        /// </summary>
        private struct Row
        {
            public string Heading;
            public int From;
            public int Count;
        }

        // ---- patches ------------------------------------------------------

        // Every frame while the inventory is showing.
        [HarmonyPatch(typeof(InventoryGui), "Update")]
        internal static class TickPatch
        {
            /// <summary>
            /// Set after the first error, so a fault repeating every frame is logged only once.
            /// </summary>
            private static bool told;

            private static void Postfix(InventoryGui __instance)
            {
                // Ticks only while the inventory is visible and its animator is in the visible
                // state.
                if (!InventoryGui.IsVisible() || !__instance.m_animator.GetBool("visible"))
                {
                    return;
                }
                try
                {
                    // Every exception from Tick is caught here, so it never escapes
                    // InventoryGui.Update.
                    Tick(__instance);
                }
                catch (Exception e)
                {
                    if (!told)
                    {
                        told = true;
                        SortByQoLPlugin.Log.LogError("The loot filter failed: " + e);
                    }
                }
            }
        }

        // Closing the page any other way slides the window back in.
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
        internal static class HidePatch
        {
            private static void Postfix()
            {
                // Runs after every Hide, including the one from Escape in the search field, so the
                // window is tucked and the search cleared before the next open.
                Away();
            }
        }
    }
}
