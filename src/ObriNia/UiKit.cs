using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using BepInEx;

namespace ObriNia
{
    // Window building and skinning for a mod's own forms, in the look of the game's own
    // windows where that look can be found.
    internal static class UiKit
    {
        // Copied from the game's own windows.
        internal static readonly Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>();
        internal static Sprite panelSprite;
        /// <summary>
        /// These defaults stay in use until Discover copies the game's panel and text colours.
        /// </summary>
        internal static Color panelColor = new Color(0.25f, 0.17f, 0.1f, 0.97f);
        internal static Image.Type panelType;
        internal static float panelPpu = 1f;
        internal static Material panelMaterial;
        internal static TMP_FontAsset font;
        internal static TMP_FontAsset titleFont;
        internal static Color titleColor = new Color(1f, 0.63f, 0.235f);
        internal static Color bodyColor = new Color(0.98f, 0.95f, 0.9f);
        internal static Button buttonTemplate;
        /// <summary>
        /// This is true only when a panel image was found. MakeButton also needs it before it
        /// copies the craft button.
        /// </summary>
        internal static bool skin;

        internal static Action<string> Warn = t => { };

        // The body font; looked up again when it has not been found yet.
        internal static TMP_FontAsset BodyFont()
        {
            // Discover runs again on every call for as long as no font is found, since the game's
            // GUI may not exist yet.
            if (font == null) Discover();
            return font;
        }

        internal static RectTransform Rect(string name, Transform parent, Vector2 aMin, Vector2 aMax, Vector2 oMin, Vector2 oMax)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.layer = LayerMask.NameToLayer("UI");
            var rt = go.GetComponent<RectTransform>();
            // Passing false keeps local values, so the anchors and offsets below are relative to
            // the parent.
            rt.SetParent(parent, false);
            rt.anchorMin = aMin; rt.anchorMax = aMax; rt.offsetMin = oMin; rt.offsetMax = oMax;
            return rt;
        }

        internal static Image Box(string name, Transform parent, Vector2 aMin, Vector2 aMax, Vector2 oMin, Vector2 oMax, Color color)
        {
            var img = Rect(name, parent, aMin, aMax, oMin, oMax).gameObject.AddComponent<Image>();
            img.color = color;
            return img;
        }

        // A loaded sprite by name, cached; a name that was not found is looked up again
        // next time.
        internal static UnityEngine.Sprite FindSprite(string name)
        {
            Sprite s;
            // A cached miss, or a sprite Unity has since destroyed, reads as null and triggers a
            // new scan of all loaded sprites.
            if (sprites.TryGetValue(name, out s) && s != null) return s;
            s = null;
            foreach (var loaded in Resources.FindObjectsOfTypeAll<Sprite>())
                if (loaded != null && loaded.name == name) { s = loaded; break; }
            sprites[name] = s;
            return s;
        }

        // A font counts only if it can draw a few plain letters and digits.
        internal static bool Draws(TMP_FontAsset f)
        {
            if (f == null) return false;
            // Fallback fonts are searched and missing glyphs may be added. A font that throws
            // while being checked counts as not drawing.
            try { return f.HasCharacter('A', true, true) && f.HasCharacter('g', true, true) && f.HasCharacter('7', true, true); }
            catch { return false; }
        }

        internal static void Discover()
        {
            // These are reset first, so a failed or partial lookup never leaves an earlier skin in
            // place.
            skin = false; panelSprite = null; buttonTemplate = null;
            var iGui = InventoryGui.instance;
            TMP_FontAsset gameFont = null;
            try
            {
                gameFont = iGui != null && iGui.m_recipeDecription != null ? iGui.m_recipeDecription.font : null;
                if (iGui != null && iGui.m_recipeDecription != null) bodyColor = iGui.m_recipeDecription.color;
            }
            catch { }
            // The header uses the font of the game's recipe title, when that font can draw.
            try { titleFont = iGui != null && iGui.m_recipeName != null && Draws(iGui.m_recipeName.font) ? iGui.m_recipeName.font : null; }
            catch { titleFont = null; }

            // The body font: the game's recipe text font, else a loaded Averia font, else
            // TextMeshPro's default, else any loaded font that draws.
            TMP_FontAsset chosen = Draws(gameFont) ? gameFont : null;
            if (chosen == null)
                foreach (var f in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                    if (f != null && f.name.IndexOf("Averia", StringComparison.OrdinalIgnoreCase) >= 0 && Draws(f)) { chosen = f; break; }
            if (chosen == null)
                try { var f = TMP_Settings.defaultFontAsset; if (Draws(f)) chosen = f; } catch { }
            if (chosen == null)
                foreach (var f in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                    if (Draws(f)) { chosen = f; break; }
            // When no font draws, the game's font is still used, and this may be null.
            font = chosen ?? gameFont;

            // The fonts are already set at this point. Without the crafting panel, skin stays
            // false and plain colours are used.
            if (iGui == null || iGui.m_crafting == null) return;
            try
            {
                var images = iGui.m_crafting.GetComponentsInChildren<Image>(true).ToList();
                var up = iGui.m_crafting.parent;
                // Up to three ancestors are added, because the panel background may sit above the
                // crafting object.
                for (int i = 0; i < 3 && up != null; i++, up = up.parent)
                {
                    var img = up.GetComponent<Image>();
                    if (img != null) images.Add(img);
                }
                // Slider bars, shadows, icons, buttons and the like are not the panel.
                Func<Image, bool> bad = i =>
                {
                    // This runs only after the sprite null test in the filter below, so the sprite
                    // is set here.
                    string n = (i.name + " " + i.sprite.name).ToLowerInvariant();
                    foreach (var w in new[] { "darken", "blob", "shadow", "glow", "select", "icon", "scroll", "handle", "bar", "highlight", "button", "tab" })
                        if (n.Contains(w)) return true;
                    return false;
                };
                // Of the opaque images left, the one with the largest area is taken as the panel.
                var panel = images.Where(i => i.sprite != null && !bad(i) && i.color.a > 0.5f)
                                  .OrderByDescending(i => i.rectTransform.rect.width * i.rectTransform.rect.height)
                                  .FirstOrDefault();
                if (panel != null)
                {
                    panelSprite = panel.sprite; panelType = panel.type; panelColor = panel.color; panelPpu = panel.pixelsPerUnitMultiplier;
                    panelMaterial = panel.material;
                }
                buttonTemplate = iGui.m_craftButton;
                // The button template is kept even without a panel, but MakeButton copies it only
                // when skin is true.
                skin = panel != null;
            }
            catch (Exception ex) { Warn.Invoke("ObriNia: the game's skin was not found (" + ex.Message + "), plain colours are used."); }
        }

        internal static TMP_Text Label(string name, Transform parent, Vector2 aMin, Vector2 aMax, Vector2 oMin, Vector2 oMax,
            string text, float size, Color color, TextAlignmentOptions align, bool ellipsis = false)
        {
            // Built inactive, so the font, the text and the size are all in place before the
            // first layout pass runs.
            var go = Rect(name, parent, aMin, aMax, oMin, oMax).gameObject;
            go.SetActive(false);
            var l = go.AddComponent<TextMeshProUGUI>();
            if (font != null) l.font = font;
            l.text = text; l.fontSize = size; l.color = color; l.alignment = align;
            // The label takes no raycasts, so clicks reach the button under it.
            l.raycastTarget = false; l.enableWordWrapping = false;
            l.overflowMode = ellipsis ? TextOverflowModes.Ellipsis : TextOverflowModes.Overflow;
            go.SetActive(true);
            return l;
        }

        // A skin copy keeps only the components that make a control look and lay out like
        // the game's; every other behaviour on it is removed.
        internal static bool Keep(Component c)
        {
            return c is Graphic || c is Selectable || c is Mask || c is RectMask2D
                || c is LayoutGroup || c is ContentSizeFitter || c is LayoutElement || c is BaseMeshEffect;
        }

        // A button: a copy of the game's own craft button where there is one, a plain
        // coloured box where there is not. The component is given back, so a caller can
        // change a button's state after building it.
        internal static Button MakeButton(string name, Transform parent, Vector2 aMin, Vector2 aMax, Vector2 oMin, Vector2 oMax,
            string text, Color colour, Action click, out TMP_Text labelOut, float size = 30f, bool edge = false)
        {
            Button button;
            Image img;
            if (skin && buttonTemplate != null)
            {
                var go = UnityEngine.Object.Instantiate(buttonTemplate.gameObject, parent, false);
                go.name = name;
                go.SetActive(true);
                // The copy gets a fresh button with the template's colours, transition and
                // sprite states.
                var cb = buttonTemplate.colors;
                var trans = buttonTemplate.transition;
                var ss = buttonTemplate.spriteState;
                foreach (var b in go.GetComponentsInChildren<MonoBehaviour>(true).ToList())
                    if (b != null && !Keep(b)) UnityEngine.Object.DestroyImmediate(b);
                // Selectables pass Keep, so they are removed here, including those on child
                // objects.
                foreach (var s in go.GetComponentsInChildren<Selectable>(true).ToList())
                    if (s != null) UnityEngine.Object.DestroyImmediate(s);
                img = go.GetComponent<Image>();
                button = go.AddComponent<Button>();
                button.targetGraphic = img; button.transition = trans; button.colors = cb; button.spriteState = ss;
                // The template's own texts are hidden, and the new label below takes their place.
                foreach (var t in go.GetComponentsInChildren<TMP_Text>(true)) t.gameObject.SetActive(false);
                var rt = (RectTransform)go.transform;
                rt.anchorMin = aMin; rt.anchorMax = aMax; rt.offsetMin = oMin; rt.offsetMax = oMax;
            }
            else
            {
                img = Box(name, parent, aMin, aMax, oMin, oMax, new Color(0.1f, 0.07f, 0.04f, 0.9f));
                button = img.gameObject.AddComponent<Button>();
                button.targetGraphic = img;
            }
            // The sound plays before the caller's action runs.
            button.onClick.AddListener(() => { ClickSound(); click(); });
            var label = Label("text", img.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero,
                text, size, colour, TextAlignmentOptions.Center, false);
            // Selection frame: the game's selection_frame sprite, sliced, when it has a
            // border; otherwise a tinted outline.
            GameObject brackets = null;
            if (edge)
            {
                // The frame reaches one unit past the button on every side.
                var holder = Rect("edge", button.transform, Vector2.zero, Vector2.one, new Vector2(-1f, -1f), new Vector2(1f, 1f));
                var frame = holder.gameObject.AddComponent<Image>();
                frame.raycastTarget = false;
                var sf = FindSprite("selection_frame");
                // Slicing needs a border. Without one, the frame sprite would stretch over the
                // whole button.
                if (sf != null && sf.border.sqrMagnitude > 0f)
                {
                    frame.sprite = sf;
                    frame.type = Image.Type.Sliced;
                    frame.color = new Color(colour.r, colour.g, colour.b, 0.95f);
                }
                else
                {
                    frame.color = new Color(colour.r, colour.g, colour.b, 0f);
                    var shadow = holder.gameObject.AddComponent<Outline>();
                    shadow.effectColor = new Color(colour.r, colour.g, colour.b, 0.9f);
                    shadow.useGraphicAlpha = false; // the frame itself is clear
                    shadow.effectDistance = new Vector2(2f, -2f);
                }
                // As the first child, the frame draws before the label, so it stays underneath it.
                holder.SetAsFirstSibling();
                brackets = holder.gameObject;
            }
            // The tint follows the button's interactability every frame.
            var tint = button.gameObject.AddComponent<UiButtonTint>();
            tint.Target = button; tint.Label = label; tint.Colour = colour; tint.Edge = brackets;
            labelOut = label;
            return button;
        }

        // The game's button-press sound, if its prefab is there.
        internal static void ClickSound()
        {
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("sfx_gui_button") : null;
            // The sound object is spawned at the camera, so it is heard at full volume.
            if (prefab != null && Utils.GetMainCamera() != null)
                UnityEngine.Object.Instantiate(prefab, Utils.GetMainCamera().transform.position, Quaternion.identity);
        }

        internal static Sprite flat;
        internal static Sprite FlatSprite()
        {
            if (flat != null) return flat;
            // The texture is built once and reused. HideAndDontSave keeps it out of the scene and
            // stops scene unloads from removing it.
            var tex = new Texture2D(4, 4, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            var px = new Color32[16];
            for (int i = 0; i < px.Length; i++) px[i] = new Color32(255, 255, 255, 255);
            // No mipmaps are built, and the texture's CPU copy is released once it is uploaded.
            tex.SetPixels32(px); tex.Apply(false, true);
            flat = Sprite.Create(tex, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f), 100f);
            flat.hideFlags = HideFlags.HideAndDontSave;
            return flat;
        }
    }

    // Redrawn every frame from the button's interactability: non-interactive buttons go
    // grey, and their selection frame is hidden.
    public sealed class UiButtonTint : MonoBehaviour
    {
        public Button Target;
        public TMP_Text Label;
        public Color Colour;
        public GameObject Edge;
        void Update()
        {
            if (Target == null) return;
            bool on = Target.interactable;
            // While the button is not interactive, grey replaces the label colour. The colour
            // returns when the button is enabled again.
            if (Label != null) Label.color = on ? Colour : new Color(0.5f, 0.48f, 0.45f, 1f);
            // SetActive is called only when the state changes, not every frame.
            if (Edge != null && Edge.activeSelf != on) Edge.SetActive(on);
        }
    }
}
