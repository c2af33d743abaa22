/*
 * Adds filtering, pinning and input blocking to the game's crafting window through Harmony patches
 * installed when the plugin wakes. When the inventory window is shown, the drawer is built and
 * worn items are repaired. Each rebuild of the recipe list runs RecipeList.Apply, and hiding the
 * window closes the drawer. The static Filter holds the player's choices, and Begin turns them
 * once per build into a View that Pass and InScope test each recipe against. Pins keeps the local
 * player's pinned item ids in the player's custom data, and draws a clickable nail on each row.
 * Two small components poll each frame: one places the drawer, the other flags typing so that the
 * patched input queries return false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Object = UnityEngine.Object;
using TMPro;

namespace SortByQoL
{
    /// <summary>
    /// Keeps the drawer placed on the window.
    /// </summary>
    public sealed class TabFollower : MonoBehaviour
    {
        /// <summary>
        /// LateUpdate runs after every Update of the frame, so placement sees any window movement
        /// made earlier in that frame.
        /// </summary>
        private void LateUpdate() { Drawer.Place(); }
    }

    /// <summary>
    /// Looks at the search field on its own, so no state has to be passed around.
    /// </summary>
    public sealed class TypingWatch : MonoBehaviour
    {
        public TMP_InputField Field;

        private void Update()
        {
            // Polled each frame instead of hooked to field events; nothing is called while the
            // field is unset or not focused.
            if (Field != null && Field.isFocused) Drawer.MarkTyping();
        }
    }

    /// <summary>
    /// What the player is looking for right now, a shared place for the list and the drawer.
    /// </summary>
    internal static class Filter
    {
        /// <summary>
        /// None means no group restriction; the stored value is only applied in Begin when the
        /// current list has recipes in that group.
        /// </summary>
        internal static Rank.Group Group = Rank.Group.None;
        internal static int Kind = -1;                        // -1 = every kind
        internal static int Biome = -1;                       // -1 = the whole game
        internal static int FoodMode;                         // 0 no sorting, 3 eitr food only
        internal static bool BiomeExpanded;
        internal static string Search = "";
        internal static string Expanded = "";

        /// <summary>
        /// Puts every field back to its initial value, the unfiltered state.
        /// </summary>
        internal static void Reset()
        {
            Group = Rank.Group.None; Kind = -1; Biome = -1; FoodMode = 0;
            Search = ""; Expanded = ""; BiomeExpanded = false;
        }

        /// <summary>
        /// A per-build snapshot of the filter in which Kind and Biome stay -1 unless the stored
        /// choice is valid for the current model and biome range.
        /// </summary>
        internal sealed class View
        {
            public bool Food;
            public Rank.Group Group;
            public int Kind = -1;
            public int Biome = -1;
            public int TopBiome;
            public int FoodMode;
            public bool Filtering;
            public bool Sorting;
            public string[] Words = new string[0];
        }

        // The words are read once here, not once per recipe.
        internal static View Begin(bool food, Model model, int topBiome)
        {
            View v = new View { Food = food, TopBiome = topBiome };
            // Splits on spaces, drops empty entries and lower-cases with the invariant culture, so
            // "Iron  Sword" gives ["iron", "sword"], and a null Search gives no words.
            v.Words = (Search ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(w => w.ToLowerInvariant()).ToArray();

            // Food lists ignore group, kind and biome: any word or eitr-only mode turns filtering
            // on, and any nonzero mode turns sorting on.
            if (food)
            {
                v.FoodMode = FoodMode;
                v.Filtering = v.Words.Length > 0 || v.FoodMode == 3;
                v.Sorting = v.FoodMode != 0;
                return v;
            }

            // A group carried over from another station with no recipes in it here falls back to
            // None instead of emptying the list; Kind must be in 0..15 and counted in that group's
            // row of Kinds.
            if (Group != Rank.Group.None && model.Total[(int)Group] > 0)
            {
                v.Group = Group;
                if (Kind >= 0 && Kind < 16 && model.Kinds[(int)Group][Kind] > 0) v.Kind = Kind;
            }
            // Biome is kept only in 0..topBiome, so Biome 5 with topBiome 3 leaves v.Biome at -1.
            if (Biome >= 0 && Biome <= topBiome) v.Biome = Biome;
            v.Filtering = v.Words.Length > 0 || v.Group != Rank.Group.None || v.Biome >= 0;
            // Search words alone filter the list without reordering it.
            v.Sorting = v.Group != Rank.Group.None || v.Biome >= 0;
            return v;
        }

        /// <summary>
        /// Food views and views with no group accept every recipe; otherwise the recipe's placed
        /// shared data must exist and be in the group, and must match Kind when one is set.
        /// </summary>
        internal static bool InScope(View v, Recipe r)
        {
            if (v.Food || v.Group == Rank.Group.None) return true;
            ItemDrop.ItemData.SharedData s = Rank.Placed(r);
            if (s == null || !Rank.InGroup(s, v.Group)) return false;
            return v.Kind < 0 || Rank.KindOf(s, v.Group) == v.Kind;
        }

        /// <summary>
        /// A recipe with no shared data never passes, even with no filter active.
        /// </summary>
        internal static bool Pass(View v, Recipe r)
        {
            ItemDrop.ItemData.SharedData s = Rank.Shared(r);
            if (s == null) return false;
            if (v.Words.Length > 0)
            {
                string name = Rank.DisplayName(r).ToLowerInvariant();
                // Every word must occur in the lower-cased display name, so ["iron", "sw"] passes
                // "Iron Sword" and rejects "Iron Mace".
                foreach (string w in v.Words) if (!name.Contains(w)) return false;
            }
            // In eitr-only mode (3) only food with positive eitr passes; other modes let all food
            // through.
            if (v.Food) return v.FoodMode != 3 || s.m_foodEitr > 0f;
            return InScope(v, r) && (v.Biome < 0 || Rank.BiomeTier(r) == v.Biome);
        }
    }

    /// <summary>
    /// Pinned recipes, by item id, saved on the character, across sessions and worlds.
    /// </summary>
    internal static class Pins
    {
        /// <summary>
        /// Key under which the pins are stored in the player's m_customData.
        /// </summary>
        private const string DataKey = "SortByQoL.pins";

        // A flat nail, drawn in code, white on a transparent background, so the Image colour tints it.

        private static Player loadedFor;
        private static HashSet<string> set = new HashSet<string>();
        private static Sprite sprite;

        private static readonly Color Pinned = new Color(1f, 0.63f, 0.235f, 1f);   // ochre
        private static readonly Color Faint = new Color(1f, 1f, 1f, 0.5f);         // not pinned, dim white
        private static readonly Color Hover = new Color(1f, 1f, 1f, 0.6f);

        // The prefab name, not the displayed name.
        internal static string IdOf(Recipe r)
        {
            // A null recipe, a missing item or any exception gives null, and a null id is never
            // pinned or reported as pinned.
            try { return r != null && r.m_item != null ? r.m_item.gameObject.name : null; }
            catch { return null; }
        }

        private static void Load()
        {
            Player p = Player.m_localPlayer;
            // Reloads only when the local player reference changes, so switching characters picks
            // up their own pins; with no local player the previous set is kept.
            if (p == null || object.ReferenceEquals(p, loadedFor)) return;

            loadedFor = p;
            // A fresh set is made, so ids of the previous character never carry over.
            set = new HashSet<string>();
            string raw;
            // The stored value is comma-separated, so "A,B" gives two ids, and empty entries are
            // skipped.
            if (p.m_customData != null && p.m_customData.TryGetValue(DataKey, out raw) && !string.IsNullOrEmpty(raw))
                foreach (string s in raw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)) set.Add(s);
        }

        /// <summary>
        /// Any and Has both call Load first, so they always answer for the current player.
        /// </summary>
        internal static bool Any { get { Load(); return set.Count > 0; } }

        internal static bool Has(Recipe r) { Load(); string id = IdOf(r); return id != null && set.Contains(id); }

        private static void Toggle(Recipe r)
        {
            Load();
            string id = IdOf(r);
            Player p = Player.m_localPlayer;
            if (id == null || p == null) return;

            // Remove returns false when the id is absent, so this one line flips the pin either
            // way.
            if (!set.Remove(id)) set.Add(id);
            // Saved sorted; when m_customData is null the change lives only in memory.
            if (p.m_customData != null) p.m_customData[DataKey] = string.Join(",", set.OrderBy(s => s).ToArray());
        }

        // A nail at the right edge of a craftable row, to the left of the quality number, in its own ochre when the item is pinned, faint white when it is not.
        internal static void Decorate(Entry e)
        {
            // Called for each row; an existing SBQ_Pin child is only recoloured, so repeated calls
            // never stack nails, though its position is not recomputed.
            if (e == null || e.Element == null || e.Recipe == null) return;

            Transform old = e.Element.transform.Find("SBQ_Pin");
            if (old != null)
            {
                Image again = old.GetComponent<Image>();
                if (again != null) again.color = Has(e.Recipe) ? Pinned : Faint;
                return;
            }

            GameObject go = new GameObject("SBQ_Pin", typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(e.Element.transform, false);

            RectTransform rt = (RectTransform)go.transform;
            // Anchor and pivot sit at the right middle, so the x offset counts leftwards from the
            // row's right edge.
            rt.anchorMin = rt.anchorMax = new Vector2(1f, 0.5f);
            rt.pivot = new Vector2(1f, 0.5f);
            rt.sizeDelta = new Vector2(24f, 24f);

            // Just left of the quality number when an item has one, flush with the right edge when it does not.
            Transform quality = e.Element.transform.Find("QualityLevel");
            // -34 leaves room for a visible quality number, -8 otherwise.
            rt.anchoredPosition = new Vector2(quality != null && quality.gameObject.activeSelf ? -34f : -8f, 0f);

            Image img = go.GetComponent<Image>();
            img.sprite = Sprite();
            img.color = Has(e.Recipe) ? Pinned : Faint;
            img.raycastTarget = true;

            Button btn = go.GetComponent<Button>();
            btn.targetGraphic = img;
            // With no transition the button never changes the colour, which only the code above
            // sets.
            btn.transition = Selectable.Transition.None;
            btn.navigation = new Navigation { mode = Navigation.Mode.None };

            // The recipe is copied into a local so the click handler toggles this row's recipe and
            // then rebuilds the drawer.
            Recipe r = e.Recipe;
            btn.onClick.AddListener(() => { Toggle(r); Drawer.Rebuild(); });
        }

        // The pin picture embedded in the assembly, kept as is.
        private static Sprite Embedded()
        {
            try
            {
                // Returns null when the resource is missing, cannot be decoded, or throws, in
                // which case a warning is logged.
                using (Stream stream = typeof(Pins).Assembly.GetManifestResourceStream("sortbyqol.pin.png"))
                {
                    if (stream == null) return null;
                    byte[] data = new byte[stream.Length];
                    int at = 0;
                    // Read may return fewer bytes than asked, so it loops until the buffer is full
                    // or the stream ends.
                    while (at < data.Length)
                    {
                        int n = stream.Read(data, at, data.Length - at);
                        if (n <= 0) break;
                        at += n;
                    }
                    // The 2×2 size is replaced by LoadImage with the decoded image's size.
                    Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                    tex.filterMode = FilterMode.Bilinear;
                    tex.wrapMode = TextureWrapMode.Clamp;
                    tex.hideFlags = HideFlags.HideAndDontSave;
                    if (!ImageConversion.LoadImage(tex, data)) return null;

                    Sprite loaded = UnityEngine.Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
                    loaded.hideFlags = HideFlags.HideAndDontSave;
                    return loaded;
                }
            }
            catch (Exception ex)
            {
                SortByQoLPlugin.Log.LogWarning("The nail picture could not be read (" + ex.Message + "), a drawn pin is used.");
                return null;
            }
        }

        // A round head with a dent, a bar under it, a shaft and a thin point.
        private static Sprite Sprite()
        {
            // Cached after the first call; the embedded picture is tried first, and the drawn nail
            // is made only when it gives null.
            if (sprite != null) return sprite;

            sprite = Embedded();
            if (sprite != null) return sprite;

            const int size = 32;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.hideFlags = HideFlags.HideAndDontSave;

            Color32[] px = new Color32[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // Head is a circle of radius 8.2 around (15.5, 21); Unity's row 0 is the
                    // bottom, so the head sits at the top and the point at the bottom.
                    float dx = x - 15.5f, dy = y - 21f;
                    bool inHead = dx * dx + dy * dy <= 8.2f * 8.2f;
                    bool inBar = !inHead && Math.Abs(dx) <= 10.5f && y >= 11 && y <= 13;
                    bool inShaft = Math.Abs(dx) <= 2.6f && y >= 9 && y <= 13;
                    bool inPoint = Math.Abs(dx) <= 1.1f && y >= 2 && y < 9;
                    // The dent is the left half of a circle of radius 3.2 centred 3 pixels above
                    // the head centre; pixel (15, 21) has dx -0.5 and dy-3 = -3, giving 9.25 <
                    // 10.24, so it is transparent.
                    bool inDent = inHead && dx * dx + (dy - 3f) * (dy - 3f) < 3.2f * 3.2f && dx < 0f;
                    byte a = (inHead || inBar || inShaft || inPoint) && !inDent ? (byte)255 : (byte)0;
                    px[y * size + x] = new Color32(255, 255, 255, a);
                }

            tex.SetPixels32(px);
            // No mipmaps, and the CPU copy of the pixels is released since the texture is never
            // read back.
            tex.Apply(false, true);

            sprite = UnityEngine.Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
            sprite.hideFlags = HideFlags.HideAndDontSave;
            return sprite;
        }
    }

    /// <summary>
    /// The plugin entry point.
    /// </summary>
    [BepInPlugin(Id, "SortByQoL", Version)]
    [BepInProcess("valheim.exe")]
    public sealed class SortByQoLPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id, which UnpatchSelf relies on.
        /// </summary>
        public const string Id = "welbevik.sortbyqol";
        public const string Version = "1.0.2";

        internal static ManualLogSource Log;

        // Repairs worn items when a crafting station opens.
        internal static ConfigEntry<bool> AutoRepair;

        internal static ConfigEntry<bool> HighestFirst;
        internal static ConfigEntry<bool> CraftableFirst;

        private Harmony harmony;

        /// <summary>
        /// Config is bound before patching so the patched code can read the entries.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            ObriNia.ModReport.RegisterCommand();
            AutoRepair = Config.Bind("General", "AutoRepair", true, "Opening a crafting station repairs every worn item in your inventory that this station can repair (the same rule as the Repair button, one go, nothing extra to pay).");
            HighestFirst = Config.Bind("General", "HighestFirst", true, "Inside a group the strongest / highest tier is at the top. Off = weakest first.");
            CraftableFirst = Config.Bind("General", "CraftableFirst", false, "Recipes you can craft right now come first, before the sort groups (the vanilla habit). Off = the sort groups come first.");

            harmony = new Harmony(Id);

            // Each patch on its own, so one that fails leaves the others working.
            foreach (Type type in new[] { typeof(ListPatch), typeof(ShowPatch), typeof(HidePatch) })
            {
                try
                {
                    harmony.CreateClassProcessor(type).Patch();
                }
                catch (Exception ex)
                {
                    Log.LogError("Patch " + type.Name + " failed: " + ex);
                }
            }

            // While the search field is being typed in, the game's own input reads nothing.
            HarmonyMethod stop = new HarmonyMethod(typeof(TypingBlock), "Block");
            // The button queries take a string and the key queries take a KeyCode and a bool; a
            // signature that does not match gives null and only a warning.
            foreach (string name in new[] { "GetButtonDown", "GetButtonUp", "GetButton" })
                Block(AccessTools.Method(typeof(ZInput), name, new[] { typeof(string) }), stop);
            foreach (string name in new[] { "GetKeyDown", "GetKeyUp", "GetKey" })
                Block(AccessTools.Method(typeof(ZInput), name, new[] { typeof(KeyCode), typeof(bool) }), stop);

            Log.LogInfo("SortByQoL " + Version + " loaded.");
        }

        /// <summary>
        /// Installs block as a prefix on one ZInput method; a null method or a failed patch is
        /// logged, never thrown.
        /// </summary>
        private void Block(MethodInfo method, HarmonyMethod block)
        {
            try
            {
                if (method != null) harmony.Patch(method, block);
                else Log.LogWarning("An input method of ZInput was not found, typing in the search field may reach the game.");
            }
            catch (Exception ex)
            {
                Log.LogError("Patching " + (method != null ? method.Name : "ZInput") + " failed: " + ex);
            }
        }

        private void Start() { ObriNia.Compat.Report(Log, "SortByQoL"); }
        /// <summary>
        /// Removes every patch made under this plugin's Harmony id.
        /// </summary>
        private void OnDestroy() { if (harmony != null) harmony.UnpatchSelf();  }
    }

    internal static class TypingBlock
    {
        // While the search field is being typed in, nothing underneath gets it.
        internal static bool Block(ref bool __result)
        {
            // A Harmony prefix returning true runs the original query; returning false skips it
            // and makes __result false, so the input reads as not pressed.
            if (!Drawer.Typing) return true;
            __result = false;
            return false;
        }
    }

    /// <summary>
    /// Fires when the recipe list has been built, so the sort runs exactly once per build.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
    internal static class ListPatch
    {
        /// <summary>
        /// Errors are logged instead of thrown, so a failed sort leaves the game's own list in
        /// place.
        /// </summary>
        private static void Postfix(InventoryGui __instance)
        {
            try { RecipeList.Apply(__instance); }
            catch (Exception ex) { SortByQoLPlugin.Log.LogError("Sorting the recipes failed: " + ex); }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "Show")]
    internal static class ShowPatch
    {
        private static void Postfix(InventoryGui __instance)
        {
            // Drawer and repairs are in separate try blocks, so a failure in one does not stop the
            // other.
            try { Drawer.Ensure(__instance); }
            catch (Exception ex) { SortByQoLPlugin.Log.LogError("Building the sort drawer failed: " + ex); }

            try { Repairs.Run(__instance); }
            catch (Exception ex) { SortByQoLPlugin.Log.LogError("Repairing at the station failed: " + ex); }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "Hide")]
    internal static class HidePatch
    {
        /// <summary>
        /// Closes the drawer whenever the inventory window hides.
        /// </summary>
        private static void Postfix() { Drawer.Close(); }
    }

    /// <summary>
    /// One row of the recipe list: its recipe, its UI element, whether it can be crafted, its sort
    /// key and its name; Decorate reads Recipe and Element.
    /// </summary>
    internal sealed class Entry
    {
        public object Boxed;
        public Recipe Recipe;
        public GameObject Element;
        public bool Can;
        public float[] Key;
        public string Name;
    }

    /// <summary>
    /// Everything the drawer shows about one list on one build.
    /// </summary>
    internal sealed class Model
    {
        /// <summary>
        /// Seven groups with 16 kinds each, matching the Kind &lt; 16 check in Filter.Begin.
        /// </summary>
        public readonly int[] Total = new int[7];                       // indexed by Rank.Group
        public readonly int[][] Kinds = new[]
        {
            new int[16], new int[16], new int[16], new int[16],
            new int[16], new int[16], new int[16]
        };                                                              // indexed by Rank.Group, then kind
    }
}
