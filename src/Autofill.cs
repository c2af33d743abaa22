/*
 * Feeds stations from chests that are switched on. Harmony postfixes record every fireplace,
 * furnace, oven and shield generator in Stations as it starts. A postfix on the inventory window
 * shows a toggle on an eligible chest with a station in range; the switch is a bool in the chest's
 * ZDO. Tick, at the configured interval, walks the chests this client owns and hands fuel and ore
 * to stations in range through StationShare. It counts what was sent to stations owned elsewhere,
 * so a later chest in the same pass leaves room for it.
 */
using HarmonyLib;
using SortByQoL.Chest;
using SortByQoL.Loot;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SortByQoL
{
  // Chests that are switched on feed the fireplaces, furnaces, ovens and shield generators in range
  // with fuel and ore from their contents.
  internal static class Autofill
  {
    /// <summary>
    /// The ZDO key holding the switch; Rpc carries a non-owner's request to the owner to write it.
    /// </summary>
    private const string OnKey = "SortByQoL_Autofill";
    private const string Rpc = "SortByQoL_AutofillSet";
    private const float Width = 170f;
    private const float Height = 32f;

    [HarmonyPatch(typeof(Smelter), "Awake")]
    internal static class SmelterPatch { private static void Postfix(Smelter __instance) { Stations.Add(__instance); } }

    [HarmonyPatch(typeof(Fireplace), "Awake")]
    internal static class FirePatch { private static void Postfix(Fireplace __instance) { Stations.Add(__instance); } }

    [HarmonyPatch(typeof(CookingStation), "Awake")]
    internal static class CookPatch { private static void Postfix(CookingStation __instance) { Stations.Add(__instance); } }

    [HarmonyPatch(typeof(ShieldGenerator), "Start")]
    internal static class ShieldPatch { private static void Postfix(ShieldGenerator __instance) { Stations.Add(__instance); } }

    [HarmonyPatch(typeof(InventoryGui), "Update")]
    internal static class TickPatch
    {
      /// <summary>
      /// Only the first failure is logged, so an error repeating every frame cannot flood the log.
      /// </summary>
      private static bool told;

      private static void Postfix(InventoryGui __instance)
      {
        if (!InventoryGui.IsVisible())
          return;
        try
        {
          Show(__instance);
        }
        catch (Exception ex)
        {
          if (!told)
          {
            told = true;
            SortByQoLPlugin.Log.LogError("The autofill button failed: " + ex);
          }
        }
      }
    }

    [HarmonyPatch(typeof(InventoryGui), "Hide")]
    internal static class HidePatch
    {
      private static void Postfix()
      {
        Hide();
        // Clearing the remembered chest makes the next opening check range at once, even for the
        // same chest.
        looked = null;
      }
    }

    internal static void Attach(Container box)
    {
      // The handler is removed before being added, so attaching twice leaves one registration.
      box.m_nview.Unregister(Rpc);
      // Only the owner writes the ZDO; other receivers ignore the request.
      box.m_nview.Register<bool>(Rpc, (sender, on) => { if (box.m_nview.IsOwner()) box.m_nview.GetZDO().Set(OnKey, on); });
    }

    private static bool Eligible(Container box)
    {
      if (box == null || box.m_nview == null || !box.m_nview.IsValid() || box.GetInventory() == null)
        return false;
      // Player inventories and tombstones never qualify, whether the component sits on the view's
      // object or the container's.
      if (box.m_nview.GetComponent<Player>() != null || box.m_nview.GetComponent<TombStone>() != null || box.GetComponent<TombStone>() != null)
        return false;
      // A chest with a piece must be player-placed; one without a piece is allowed.
      return box.m_piece == null || box.m_piece.IsPlacedByPlayer();
    }

    private static bool IsOn(Container box)
    {
      return box.m_nview.GetZDO().GetBool(OnKey, false);
    }

    private static void Set(Container box, bool on)
    {
      // Ownership is claimed when nobody holds it, so the write can happen locally; otherwise the
      // owner is asked by RPC.
      if (!box.m_nview.HasOwner())
        box.m_nview.ClaimOwnership();
      if (box.m_nview.IsOwner())
      {
        box.m_nview.GetZDO().Set(OnKey, on);
        return;
      }
      box.m_nview.InvokeRPC(Rpc, on);
    }

    private static bool InRange(Container box, Component station)
    {
      return Vector3.Distance(box.transform.position, station.transform.position) <= SortByQoLPlugin.AutofillRange.Value;
    }

    private static bool Near(Container box)
    {
      foreach (Component station in Stations.All)
      {
        if (station != null && Stations.TakesFromChest(station) && InRange(box, station))
          return true;
      }
      return false;
    }

    private static float next;

    // One pass over the owned chests that are switched on and not in use, feeding every station in
    // range until the chest is empty.
    internal static void Tick()
    {
      if (!SortByQoLPlugin.AutofillOn.Value || Time.time < next)
        return;
      // At least one second between passes: a setting of 0.2 still gives 1 s.
      next = Time.time + Mathf.Max(1f, SortByQoLPlugin.AutofillSeconds.Value);
      if (ZNet.instance == null || ZNetScene.instance == null || Player.m_localPlayer == null)
        return;

      // Destroyed stations compare equal to null in Unity and are dropped here; sent is cleared so
      // its counts cover this pass only.
      Stations.All.RemoveWhere(s => s == null);
      sent.Clear();
      foreach (Container box in Moving.Chests.ToList())
      {
        // Only the owner feeds from a chest, so one client moves its items.
        if (!Eligible(box) || !box.m_nview.IsOwner() || !IsOn(box))
          continue;
        // Skipped while the chest is open locally, its wagon is in use, or the ZDO marks it in use
        // elsewhere.
        if (box.IsInUse() || (box.m_wagon != null && box.m_wagon.InUse()) || box.m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1)
          continue;
        foreach (Component station in Stations.All)
        {
          // Once the chest is empty the remaining stations are not visited.
          if (box.GetInventory().NrOfItems() == 0)
            break;
          if (Stations.TakesFromChest(station) && InRange(box, station))
            Fill(box, station);
        }
      }
    }

    private static void Fill(Container box, Component station)
    {
      if (station is Fireplace fire)
      {
        Fuel(box, fire.m_nview, StationShare.Kind.FireFuel, fire.m_fuelItem, Stations.FireRoom(fire));
        return;
      }
      if (station is Smelter furnace)
      {
        // Fuel goes in before ore, both from the same chest.
        Fuel(box, furnace.m_nview, StationShare.Kind.FurnaceFuel, furnace.m_fuelItem, Stations.FurnaceFuelRoom(furnace));
        Ore(box, furnace);
        return;
      }
      if (station is CookingStation oven)
      {
        Fuel(box, oven.m_nview, StationShare.Kind.OvenFuel, oven.m_fuelItem, Stations.OvenFuelRoom(oven));
        return;
      }
      if (station is ShieldGenerator shield)
      {
        // Each fuel item is tried in turn; ShieldRoom is read again per call and Fuel subtracts
        // what is pending.
        foreach (ItemDrop fuel in shield.m_fuelItems)
          Fuel(box, shield.m_nview, StationShare.Kind.ShieldFuel, fuel, Stations.ShieldRoom(shield));
      }
    }

    // What was sent this tick to stations owned by someone else, per station and input.
    private static readonly Dictionary<string, int> sent = new Dictionary<string, int>();

    private static int Waiting(ZNetView view, string input)
    {
      // Own stations read 0 because Note never records them.
      return view.IsOwner() || !sent.TryGetValue(Key(view, input), out int n) ? 0 : n;
    }

    private static string Key(ZNetView view, string input)
    {
      // One entry per station and input, so a furnace keeps separate fuel and ore counts.
      return $"{view.GetZDO().m_uid}/{input}";
    }

    // Only stations owned by someone else are noted.
    private static void Note(ZNetView view, string input, int n)
    {
      if (view.IsOwner())
        return;
      // A missing key leaves at at 0; noting 3 then 4 stores 7.
      sent.TryGetValue(Key(view, input), out int at);
      sent[Key(view, input)] = at + n;
    }

    private static void Fuel(Container box, ZNetView view, StationShare.Kind kind, ItemDrop fuel, int room)
    {
      if (fuel == null || !view.HasOwner())
        return;
      if (kind == StationShare.Kind.FurnaceFuel && !StationShare.WoodFits(view))
        return;
      // With room 10, 3 already sent this pass and 2 pending in StationShare, 5 can still go in.
      room -= Waiting(view, "fuel") + StationShare.Waiting(view, kind);

      Inventory from = box.GetInventory();
      string name = fuel.m_itemData.m_shared.m_name;
      // Capped by what the chest holds: room 5 and 20 in the chest gives 5.
      int n = Math.Min(room, from.CountItems(name, -1, true));
      if (n <= 0)
        return;

      // Only items at or above the current world level are pulled.
      List<ItemDrop.ItemData> items = StationShare.Pull(from, i => i.m_shared.m_name == name && i.m_worldLevel >= Game.m_worldLevel, n);
      if (!ChestShare.Active)
        Note(view, "fuel", n);
      StationShare.Give(view, kind, "", false, items, from, box);
    }

    private static void Ore(Container box, Smelter smelter)
    {
      ZNetView view = smelter.m_nview;
      if (!view.HasOwner())
        return;
      Inventory from = box.GetInventory();
      // One room count is shared by every conversion, so ore types fill it in the order listed.
      int room = Stations.FurnaceOreRoom(smelter) - Waiting(view, "ore") - StationShare.Waiting(view, StationShare.Kind.FurnaceOre);
      foreach (Smelter.ItemConversion conversion in smelter.m_conversion)
      {
        if (room <= 0)
          break;
        if (conversion.m_from == null)
          continue;
        // Chest items match a conversion by their drop prefab's name.
        string prefab = conversion.m_from.gameObject.name;

        // As much of each stack as there is room for.
        foreach (ItemDrop.ItemData item in from.GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab && i.m_worldLevel >= Game.m_worldLevel).ToList())
        {
          if (room <= 0)
            break;
          // With room 30 and a stack of 50, 30 move and 20 stay; room then reaches 0 and the loop
          // ends.
          int n = Math.Min(room, item.m_stack);

          // The flag and a clone are taken before removal, which may empty the stack.
          bool cheated = item.m_cheated;
          ItemDrop.ItemData moving = item.Clone();
          moving.m_stack = n;

          // If removal fails nothing is sent and room is unchanged.
          if (!from.RemoveItem(item, n)) continue;
          if (!ChestShare.Active)
            Note(view, "ore", n);
          StationShare.Give(view, StationShare.Kind.FurnaceOre, prefab, cheated, new List<ItemDrop.ItemData> { moving }, from, box);
          room -= n;
        }
      }
    }

    private static InventoryGui builtFor;
    private static Button button;
    private static Image picture;
    private static TMP_Text words;
    private static Sprite coloured;
    private static Sprite grey;
    private static Container looked;
    private static bool near;
    private static float lookAt;

    private static void Show(InventoryGui gui)
    {
      Container box = gui.m_currentContainer;
      if (!SortByQoLPlugin.AutofillOn.Value || box == null || gui.m_container == null || !gui.m_container.gameObject.activeSelf || Player.m_localPlayer == null || !Eligible(box))
      {
        Hide();
        return;
      }

      // Range is rechecked when a different chest opens or the half-second mark passes.
      if (box != looked || Time.unscaledTime >= lookAt)
      {
        // Whether a station is in range is looked up again at most twice a second.
        looked = box;
        lookAt = Time.unscaledTime + 0.5f;
        Stations.All.RemoveWhere(i => i == null);
        near = Near(box);
      }
      if (!near)
      {
        Hide();
        return;
      }
      // Rebuilt when the window instance changed or the button was destroyed.
      if (builtFor != gui || button == null)
        Build(gui);

      if (!button.gameObject.activeSelf)
        button.gameObject.SetActive(true);
      bool on = IsOn(box);
      string label = on ? "Autofill On" : "Autofill Off";
      if (words != null && words.text != label)
        words.text = label;
      Sprite image = on ? coloured : grey;
      // Without a grey sprite the coloured one is used; the next line then darkens it to 0.4 while
      // off.
      picture.sprite = image != null ? image : coloured;
      picture.color = on || grey != null ? Color.white : new Color(0.4f, 0.4f, 0.4f);
      picture.enabled = picture.sprite != null;
    }

    private static void Hide()
    {
      if (button != null && button.gameObject.activeSelf)
        button.gameObject.SetActive(false);
    }

    private static void Build(InventoryGui gui)
    {
      builtFor = gui;
      if (button != null)
        UnityEngine.Object.Destroy(button.gameObject);

      button = Buttons.Copy(gui, gui.m_container, "SBQ_Autofill", "Autofill Off", () =>
      {
        // The chest is read at click time, not when the button was built.
        Container box = InventoryGui.instance != null ? InventoryGui.instance.m_currentContainer : null;
        if (box == null || !Eligible(box))
          return;
        // A click sound is played only when the copied button has no ButtonSfx of its own.
        if (button.GetComponent("ButtonSfx") == null)
          UI.ClickSound();
        Set(box, !IsOn(box));
      });

      // Pinned to the top right corner of the container dialog.
      RectTransform rect = (RectTransform)button.transform;
      rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(1f, 1f);
      rect.sizeDelta = new Vector2(Width, Height);
      rect.anchoredPosition = new Vector2(-10f, -8f);
      rect.localScale = Vector3.one;
      button.interactable = true;

      // The label fills the button to the right of the icon.
      words = button.GetComponentInChildren<TMP_Text>(true);
      if (words != null)
      {
        RectTransform label = words.rectTransform;
        label.anchorMin = Vector2.zero;
        label.anchorMax = Vector2.one;
        // The left inset equals the button height, leaving a square for the icon.
        label.offsetMin = new Vector2(Height, 0f);
        label.offsetMax = new Vector2(-6f, 0f);
        words.alignment = TextAlignmentOptions.Center;
      }

      // The smelter icon on the left, grey while autofill is off.
      picture = UI.Picture(UI.Rect("icon", rect, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(5f, -12f), new Vector2(29f, 12f)), null, Color.white, false);
      picture.preserveAspect = true;
      Icons();
    }

    // The smelter's icon, taken from ZNetScene once, and a grey copy of it made from its luminance.
    private static void Icons()
    {
      // Runs once; later calls return while the coloured sprite is set.
      if (coloured != null)
        return;
      GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("smelter") : null;
      Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
      coloured = piece != null ? piece.m_icon : null;
      if (coloured == null)
        return;

      // A sprite has to have its texture set up to be read, which icons are not, so it is copied
      // out first and ReadPixels does the reading instead.
      try
      {
        Texture2D source = coloured.texture;
        // The whole texture is copied to a temporary render target, and only the sprite's
        // textureRect is read back.
        RenderTexture buffer = RenderTexture.GetTemporary(source.width, source.height);
        Graphics.Blit(source, buffer);
        RenderTexture before = RenderTexture.active;
        RenderTexture.active = buffer;

        Rect region = coloured.textureRect;
        Texture2D read = new Texture2D((int)region.width, (int)region.height, TextureFormat.RGBA32, false);
        read.filterMode = FilterMode.Bilinear;
        read.wrapMode = TextureWrapMode.Clamp;
        read.hideFlags = HideFlags.HideAndDontSave;
        read.ReadPixels(new Rect(region.x, region.y, read.width, read.height), 0, 0);
        // The previous active target is restored and the temporary one released.
        RenderTexture.active = before;
        RenderTexture.ReleaseTemporary(buffer);

        Color32[] pixels = read.GetPixels32();
        for (int i = 0; i < pixels.Length; i++)
        {
          Color32 c = pixels[i];
          // The weights 77, 150 and 29 sum to 256, so the shift divides by 256; pure white gives
          // 255.
          byte grey = (byte)((c.r * 77 + c.g * 150 + c.b * 29) >> 8);
          pixels[i] = new Color32(grey, grey, grey, c.a);
        }
        read.SetPixels32(pixels);
        read.Apply();

        // Pivot at the centre, 100 pixels per unit.
        grey = Sprite.Create(read, new Rect(0f, 0f, read.width, read.height), new Vector2(0.5f, 0.5f), 100f);
        grey.hideFlags = HideFlags.HideAndDontSave;
      }
      catch (Exception ex)
      {
        // grey stays null, and Show falls back to darkening the coloured icon.
        SortByQoLPlugin.Log.LogWarning($"The grey smelter picture could not be made ({ex.Message}), the picture is darkened instead.");
      }
    }
  }
}
