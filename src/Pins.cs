/*
 * Lets a recipe be pinned or unpinned by clicking a nail on its card, and keeps the pinned set for
 * each character. A pin is the name of the recipe item's game object. Pins are stored in the
 * player's custom data as one sorted, comma-joined string and read back lazily whenever the local
 * player changes. Decorate adds the nail once per card and on later calls recolours it and points
 * it at the card's recipe; a click toggles the pin and then asks Drawer to rebuild. The nail picture is loaded from a
 * built-in resource, or drawn in code when that fails, and made only once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace SortByQoL
{
  // Recipes can be pinned with a nail by their name: a half-transparent one
  // where it can be pinned, a gold one where it is pinned; a drawn pin where
  // the picture does not load.
  //
  // Which ones are pinned is kept by name in the character's own data.
  internal static class Pins
  {
    /// <summary>
    /// Key under which the pin list is saved in the character's custom data.
    /// </summary>
    private const string DataKey = "SortByQoL.pins";

    private static readonly Color Pinned = new Color(1f, 0.63f, 0.235f, 1f);
    private static readonly Color Faint = new Color(1f, 1f, 1f, 0.5f);
    private static readonly Color Hover = new Color(1f, 1f, 1f, 0.6f);

    /// <summary>
    /// Player whose pins the set holds; a different local player makes Load start over.
    /// </summary>
    private static Player loadedFor;
    private static HashSet<string> set = new HashSet<string>();
    private static UnityEngine.Sprite sprite;

    // a recipe with no item is not one that is crafted
    internal static string IdOf(Recipe r)
    {
      // Any exception while reading the item gives null, which counts as not pinnable.
      try { return r != null && r.m_item != null ? r.m_item.gameObject.name : null; }
      catch { return null; }
    }

    private static void Load()
    {
      Player player = Player.m_localPlayer;
      // No work without a player, or when this player's pins have already been read.
      if (player == null || player == loadedFor) return;
      loadedFor = player;
      set = new HashSet<string>();
      string text;
      // Empty entries are dropped, so "a,,b" gives two pins, and a missing or empty value gives
      // none.
      if (player.m_customData != null && player.m_customData.TryGetValue(DataKey, out text) && !string.IsNullOrEmpty(text))
        foreach (string name in text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)) set.Add(name);
    }

    /// <summary>
    /// True only while pinning is enabled and at least one recipe is pinned.
    /// </summary>
    internal static bool Any { get { Load(); return SortByQoLPlugin.RecipePins.Value && set.Count > 0; } }

    internal static bool Has(Recipe r) { Load(); string id = IdOf(r); return id != null && set.Contains(id); }

    private static void Toggle(Recipe r)
    {
      Load();
      string id = IdOf(r);
      Player player = Player.m_localPlayer;
      if (id == null || player == null) return;
      // Remove fails only when the id was absent, so the same call either unpins or pins.
      if (!set.Remove(id)) set.Add(id);
      // Sorting makes the saved string depend only on the set and not on click order; without
      // custom data, the change stays in memory only.
      if (player.m_customData != null)
        player.m_customData[DataKey] = string.Join(",", set.OrderBy((string s) => s).ToArray());
    }

    // The nail on a recipe card, made once per card and recoloured and re-aimed after that.
    internal static void Decorate(Entry e)
    {
      // Nothing is added while pinning is off or the card lacks an element or recipe.
      if (!SortByQoLPlugin.RecipePins.Value || e == null || e.Element == null || e.Recipe == null) return;

      Transform existing = e.Element.transform.Find("SBQ_Pin");
      if (existing != null)
      {
        // the card may show another recipe since, so the tint and the nail's recipe are set again
        Image nailImage = existing.GetComponent<Image>();
        if (nailImage != null) nailImage.color = Has(e.Recipe) ? Pinned : Faint;
        Button nailButton = existing.GetComponent<Button>();
        Recipe shown = e.Recipe;
        if (nailButton != null) { nailButton.onClick.RemoveAllListeners(); nailButton.onClick.AddListener(() => { Toggle(shown); Drawer.Rebuild(); }); }
        return;
      }

      GameObject button = new GameObject("SBQ_Pin", typeof(RectTransform), typeof(Image), typeof(Button));
      button.transform.SetParent(e.Element.transform, false);
      RectTransform rt = (RectTransform)button.transform;
      rt.anchorMin = rt.anchorMax = new Vector2(1f, 0.5f);
      rt.pivot = new Vector2(1f, 0.5f);
      rt.sizeDelta = new Vector2(24f, 24f);
      // further left when the quality level is shown
      Transform quality = e.Element.transform.Find("QualityLevel");
      // Anchored to the right edge: 8 units in, or 34 while a quality level is shown.
      rt.anchoredPosition = new Vector2(quality != null && quality.gameObject.activeSelf ? -34f : -8f, 0f);

      Image image = button.GetComponent<Image>();
      image.sprite = Sprite();
      image.color = Has(e.Recipe) ? Pinned : Faint;
      image.raycastTarget = true;

      Button b = button.GetComponent<Button>();
      b.targetGraphic = image;
      // With no transition, only the pinned or faint tint is ever shown; with no navigation, the
      // nail is kept out of keyboard and pad movement.
      b.transition = Selectable.Transition.None;
      b.navigation = new Navigation { mode = Navigation.Mode.None };
      Recipe recipe = e.Recipe;
      // The toggle is followed by a rebuild so the cards show the new pin state.
      b.onClick.AddListener(() => { Toggle(recipe); Drawer.Rebuild(); });
    }

    // The built-in nail picture, or null where it does not load.
    private static Sprite Embedded()
    {
      try
      {
        using (Stream stream = typeof(Pins).Assembly.GetManifestResourceStream("sortbyqol.pin.png"))
        {
          if (stream == null) return null;
          byte[] data = new byte[stream.Length];
          int done = 0;
          while (done < data.Length)
          {
            int read = stream.Read(data, done, data.Length - done);
            if (read <= 0) break;
            done += read;
          }
          Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
          texture.filterMode = FilterMode.Bilinear;
          texture.wrapMode = TextureWrapMode.Clamp;
          texture.hideFlags = HideFlags.HideAndDontSave;
          if (!ImageConversion.LoadImage(texture, data)) return null;
          Sprite sprite = UnityEngine.Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
          sprite.hideFlags = HideFlags.HideAndDontSave;
          return sprite;
        }
      }
      catch (Exception e)
      {
        SortByQoLPlugin.Log.LogWarning("The nail picture could not be read (" + e.Message + "), a drawn pin is used.");
        return null;
      }
    }

    /// <summary>
    /// Cached after the first success, whether the picture was loaded or drawn.
    /// </summary>
    private static Sprite Sprite()
    {
      if (sprite != null) return sprite;
      sprite = Embedded();
      if (sprite != null) return sprite;
      // a round head with a notch, a bar below it and a point downwards. The
      // colour is left in the texture and the image's own tint decides what it
      // shows as.
      Texture2D t = new Texture2D(32, 32, TextureFormat.RGBA32, false);
      t.filterMode = FilterMode.Bilinear;
      t.wrapMode = TextureWrapMode.Clamp;
      t.hideFlags = HideFlags.HideAndDontSave;
      Color32[] pixels = new Color32[32 * 32];
      for (int y = 0; y < 32; y++)
        for (int x = 0; x < 32; x++)
        {
          // The head's centre is at (15.5, 21) on a 32 by 32 grid whose row 0 is the bottom; its
          // radius is 8.2.
          float dx = x - 15.5f, dy = y - 21.0f;
          bool head = dx * dx + dy * dy <= 8.2f * 8.2f;
          // A bar 21 units wide across rows 11 to 13, outside the head.
          bool shaft = !head && Math.Abs(dx) <= 10.5f && y >= 11 && y <= 13;
          bool upper = Math.Abs(dx) <= 2.6f && y >= 9 && y <= 13;   // the join to the head
          // |dx| ≤ 1.1 keeps only x = 15 and 16, so the point is two pixels wide from row 2 to row
          // 8.
          bool point = Math.Abs(dx) <= 1.1f && y >= 2 && y < 9;
          // A small circle 3 units above the head's centre, left half only, is cut out of the head
          // as the notch.
          bool punt = head && dx * dx + (dy - 3f) * (dy - 3f) < 3.2f * 3.2f && dx < 0f;
          // Every pixel is white, opaque inside a shape and transparent elsewhere, so the Image
          // colour sets the tint.
          byte a = (head || shaft || upper || point) && !punt ? (byte)255 : (byte)0;
          pixels[y * 32 + x] = new Color32(255, 255, 255, a);
        }
      t.SetPixels32(pixels);
      // Uploads the pixels and makes the texture no longer readable from script.
      t.Apply(false, true);
      sprite = UnityEngine.Sprite.Create(t, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 100f);
      sprite.hideFlags = HideFlags.HideAndDontSave;
      return sprite;
    }
  }
}
