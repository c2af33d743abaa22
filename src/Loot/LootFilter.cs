/*
 * Hooks the game's automatic pickup and builds the pieces of the loot filter's settings window.
 * PickupPatch rewrites Player.AutoPickup so that each check of a drop's m_autoPickup flag calls
 * Wanted instead. Wanted adds the plugin's LootOn setting and LootData's verdict on the drop's
 * prefab name to that check. Skin draws white rounded boxes, rings and an arrow into textures at
 * run time and keeps them in static caches, so each one is drawn once. UI builds RectTransforms,
 * images and labels from those sprites, and Pointer passes hovers and clicks on them to delegates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace SortByQoL.Loot
{
    /// <summary>
    /// The automatic loot filter: stops filtered items from being picked up automatically.
    ///
    /// Every read of ItemDrop.m_autoPickup in Player.AutoPickup is replaced by a call to
    /// Wanted, which keeps the flag's meaning and additionally asks LootData.Blocks about
    /// the drop's prefab name while the filter is on.
    /// </summary>
    [HarmonyPatch(typeof(Player), "AutoPickup")]
    internal static class PickupPatch
    {
        /// <summary>
        /// Ldfld pops the ItemDrop reference and pushes a bool, and a static call to
        /// Wanted(ItemDrop) does the same, so the stack is unchanged around each swap.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var autoPickup = AccessTools.Field(typeof(ItemDrop), nameof(ItemDrop.m_autoPickup));
            var wanted = AccessTools.Method(typeof(PickupPatch), nameof(Wanted));
            int found = 0;

            foreach (var i in instructions)
            {
                // every read of m_autoPickup goes through Wanted instead
                if (i.opcode == OpCodes.Ldfld && Equals(i.operand, autoPickup))
                {
                    // The call takes over the old instruction's labels and blocks, so jumps and
                    // exception blocks that pointed at the field read now reach the call.
                    var call = new CodeInstruction(OpCodes.Call, wanted)
                    {
                        labels = i.labels,
                        blocks = i.blocks
                    };
                    found++;
                    yield return call;
                    continue;
                }
                yield return i;
            }

            // Because this is an iterator, the check runs only after Harmony has read every
            // instruction; with no match the method is left as it was and only the error is
            // logged.
            if (found == 0)
                SortByQoLPlugin.Log.LogError("The loot filter found no place in the automatic pickup: " +
                    "filtered items are picked up as usual.");
        }

        /// <summary>
        /// The drop's own flag is checked first, so a drop that is never picked up stays that way;
        /// e.g. flag true, LootOn on, Filtering true and Blocks true for its prefab name gives
        /// false, and the item is left on the ground.
        /// </summary>
        private static bool Wanted(ItemDrop drop)
        {
            if (!drop.m_autoPickup) return false;
            if (!SortByQoLPlugin.LootOn.Value) return true;
            return !LootData.Filtering || !LootData.Blocks(Utils.GetPrefabName(drop.gameObject));
        }
    }

    /// <summary>
    /// The settings window's pieces.
    /// </summary>
    internal static class Skin
    {
        internal static readonly Color Orange = new Color(1f, 0.63f, 0.235f, 1f);
        internal static readonly Color Beige = new Color(0.98f, 0.95f, 0.9f);
        internal static readonly Color Grey = new Color(0.65f, 0.62f, 0.58f);
        internal static readonly Color Green = new Color(0.45f, 0.9f, 0.45f, 1f);
        internal static readonly Color Red = new Color(0.96f, 0.36f, 0.28f, 1f);

        /// <summary>
        /// Boxes and rims get separate caches because the same radius draws a different sprite for
        /// each.
        /// </summary>
        private static readonly Dictionary<int, Sprite> boxes = new Dictionary<int, Sprite>();
        private static readonly Dictionary<int, Sprite> rims = new Dictionary<int, Sprite>();

        /// <summary>A white round-cornered box, sliced at its corners so the Image stretches it into one piece.</summary>
        internal static Sprite Box(int radius)
        {
            // The s != null test also catches a cached sprite that Unity has destroyed, and a new
            // one is drawn and stored in its place.
            return boxes.TryGetValue(radius, out Sprite s) && s != null ? s : boxes[radius] = Rounded(radius, 0f);
        }

        /// <summary>The same box drawn as a thin white ring.</summary>
        internal static Sprite Rim(int radius)
        {
            return rims.TryGetValue(radius, out Sprite s) && s != null ? s : rims[radius] = Rounded(radius, 2f);
        }

        /// <summary>
        /// Draws a rounded square that fills the whole texture, with one pixel of anti-aliasing at
        /// its edge; rim above zero keeps only a band about rim pixels wide inside that edge.
        /// </summary>
        private static Sprite Rounded(int radius, float rim)
        {
            // For radius 8 the texture is 20 pixels and c is 10, so the straight inner square
            // reaches 2 pixels from the centre and the curved edge lies on the texture border.
            int size = radius * 2 + 4;
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave
            };
            float c = size / 2f;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // ox and oy measure how far the pixel lies beyond the inner square on each
                    // axis; d is the signed distance to the rounded edge, negative inside and
                    // positive outside.
                    float ox = Mathf.Abs(x + 0.5f - c) - (c - radius);
                    float oy = Mathf.Abs(y + 0.5f - c) - (c - radius);
                    float d = Mathf.Sqrt(Mathf.Max(ox, 0f) * Mathf.Max(ox, 0f) + Mathf.Max(oy, 0f) * Mathf.Max(oy, 0f))
                              + Mathf.Min(Mathf.Max(ox, oy), 0f) - radius;
                    // Alpha is 1 for d at most -0.5 and 0 for d at least 0.5, a one-pixel fade at
                    // the edge.
                    float a = Mathf.Clamp01(0.5f - d);
                    // For rim 2, a pixel at d = -3 gets factor clamp01(-0.5) = 0, while one at d =
                    // -1 keeps full alpha.
                    if (rim > 0f) a *= Mathf.Clamp01(d + rim + 0.5f);
                    texture.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            texture.Apply();
            // A border of radius + 1 holds each whole corner curve, leaving a 2-pixel middle strip
            // that the sliced Image stretches.
            int border = radius + 1;
            var sprite = Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f),
                100f, 0u, SpriteMeshType.FullRect, new Vector4(border, border, border, border));
            sprite.hideFlags = HideFlags.HideAndDontSave;
            return sprite;
        }

        private static Sprite chevron;

        /// <summary>An orange arrow pointing left, drawn with a dark halo.</summary>
        internal static Sprite Chevron()
        {
            if (chevron != null) return chevron;
            const int n = 64;
            var texture = new Texture2D(n, n, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave
            };
            var shade = new Color(0.2f, 0.09f, 0.02f);
            // Gives the distance from p to segment a-b by projecting p onto the line, clamping the
            // result to the segment's ends and measuring what remains.
            Func<Vector2, Vector2, Vector2, float> Segment = (p, a, b) =>
            {
                Vector2 s = b - a;
                return (p - a - s * Mathf.Clamp01(Vector2.Dot(p - a, s) / s.sqrMagnitude)).magnitude;
            };
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // Pixel centres are scaled to 0..1, so the two strokes meet at (0.33, 0.5) and
                    // open to the right, which makes the arrow point left.
                    var p = new Vector2((x + 0.5f) / n, (y + 0.5f) / n);
                    float d = Mathf.Min(
                        Segment(p, new Vector2(0.62f, 0.2f), new Vector2(0.33f, 0.5f)),
                        Segment(p, new Vector2(0.33f, 0.5f), new Vector2(0.62f, 0.8f)));
                    // a thin dark halo just outside the stroke
                    var halo = new Color(shade.r, shade.g, shade.b, Mathf.Clamp01((0.15f - d) / 0.02f));
                    // Orange is full for d up to 0.08 and gone from 0.1; the halo is opaque up to
                    // 0.13 and fades out by 0.15. At d = 0.12 the pixel is opaque shade, and at d
                    // = 0.14 it is shade at half alpha.
                    texture.SetPixel(x, y, Color.Lerp(halo, Orange, Mathf.Clamp01((0.1f - d) / 0.02f)));
                }
            texture.Apply();
            chevron = Sprite.Create(texture, new Rect(0f, 0f, n, n), new Vector2(0.5f, 0.5f), 100f);
            chevron.hideFlags = HideFlags.HideAndDontSave;
            return chevron;
        }
    }

    /// <summary>
    /// Small helpers building the settings window's parts.
    /// </summary>
    internal static class UI
    {
        /// <summary>The font given to new labels, when set.</summary>
        internal static TMPro.TMP_FontAsset Font;

        /// <summary>
        /// All widgets go through here: the object is put on the UI layer, and SetParent with false
        /// keeps the given anchors and offsets relative to the parent.
        /// </summary>
        internal static RectTransform Rect(string name, Transform parent,
            Vector2 aMin, Vector2 aMax, Vector2 oMin, Vector2 oMax)
        {
            var go = new GameObject(name, typeof(RectTransform))
            {
                layer = LayerMask.NameToLayer("UI")
            };
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = aMin;
            rt.anchorMax = aMax;
            rt.offsetMin = oMin;
            rt.offsetMax = oMax;
            return rt;
        }

        /// <summary>
        /// Anchors at the parent's top-left corner with x to the right and y downward; x 10, y 20,
        /// width 100 and height 30 give offsets (10, -50) and (110, -20).
        /// </summary>
        internal static RectTransform Top(string name, Transform parent, float x, float y, float width, float height)
        {
            var at = new Vector2(0f, 1f);
            return Rect(name, parent, at, at,
                new Vector2(x, -y - height), new Vector2(x + width, -y));
        }

        /// <summary>
        /// Stretches over the whole parent, inset by the four margins.
        /// </summary>
        internal static RectTransform Fill(string name, Transform parent, float left, float top, float right, float bottom)
        {
            return Rect(name, parent, Vector2.zero, Vector2.one,
                new Vector2(left, bottom), new Vector2(-right, -top));
        }

        /// <summary>
        /// Makes a size-by-size square anchored on the parent's centre.
        /// </summary>
        internal static RectTransform Centre(string name, Transform parent, float size)
        {
            var at = new Vector2(0.5f, 0.5f);
            return Rect(name, parent, at, at, Vector2.one * -size / 2f, Vector2.one * size / 2f);
        }

        /// <summary>
        /// Images ignore raycasts unless hit is true, so by default they don't take clicks away
        /// from the elements under them.
        /// </summary>
        internal static Image Picture(RectTransform rt, Sprite sprite, Color color, bool hit = false)
        {
            var image = rt.gameObject.AddComponent<Image>();
            image.sprite = sprite;
            image.color = color;
            image.raycastTarget = hit;
            // a sprite with a border is drawn sliced
            if (sprite != null && sprite.border.sqrMagnitude > 0f)
                image.type = Image.Type.Sliced;
            return image;
        }

        internal static TMPro.TMP_Text Label(RectTransform rt, string text, float size, Color color,
            TMPro.TextAlignmentOptions align)
        {
            var label = rt.gameObject.AddComponent<TMPro.TextMeshProUGUI>();
            if (Font != null) label.font = Font;
            label.text = text;
            label.fontSize = size;
            label.color = color;
            label.alignment = align;
            label.raycastTarget = false;
            label.enableWordWrapping = false;
            // text too long for its box ends in an ellipsis
            label.overflowMode = TMPro.TextOverflowModes.Ellipsis;
            return label;
        }

        /// <summary>Copies one image's look onto another.</summary>
        internal static void Like(Image to, Image from)
        {
            to.sprite = from.sprite;
            to.type = from.type;
            to.color = from.color;
            to.material = from.material;
            to.pixelsPerUnitMultiplier = from.pixelsPerUnitMultiplier;
        }

        /// <summary>Plays the game's button sound at the main camera.</summary>
        internal static void ClickSound()
        {
            // Nothing plays when the scene or the main camera is absent.
            var sound = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("sfx_gui_button") : null;
            if (sound != null && Utils.GetMainCamera() != null)
                UnityEngine.Object.Instantiate(sound, Utils.GetMainCamera().transform.position, Quaternion.identity);
        }
    }

    /// <summary>
    /// Forwards hovers and left or right clicks on a UI element to delegates;
    /// a handled click plays the button sound.
    /// </summary>
    public sealed class Pointer : MonoBehaviour, UnityEngine.EventSystems.IPointerEnterHandler,
        UnityEngine.EventSystems.IPointerExitHandler, UnityEngine.EventSystems.IPointerClickHandler
    {
        public Action<bool> Hover;
        public Action Left;
        public Action Right;

        public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData data)
        {
            Hover?.Invoke(true);
        }

        public void OnPointerExit(UnityEngine.EventSystems.PointerEventData data)
        {
            Hover?.Invoke(false);
        }

        public void OnPointerClick(UnityEngine.EventSystems.PointerEventData data)
        {
            // Any button but left or right leaves act null, so such a click does nothing and plays
            // no sound.
            Action act = data.button == UnityEngine.EventSystems.PointerEventData.InputButton.Left
                ? Left
                : data.button == UnityEngine.EventSystems.PointerEventData.InputButton.Right ? Right : null;
            if (act == null) return;
            // The sound plays before the action runs.
            UI.ClickSound();
            act();
        }

        /// <summary>
        /// Reports the hover as ended when the element is disabled, so a hover state isn't left on
        /// after it is hidden under the pointer.
        /// </summary>
        private void OnDisable()
        {
            Hover?.Invoke(false);
        }
    }
}
