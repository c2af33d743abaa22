/*
 * Lets crafting and building count and spend materials held in nearby containers as well as the
 * player's own inventory. Read caches per-name, per-quality counts of the containers found near
 * the player for half a second, and the requirement and display patches add those counts to the
 * player's own. Only containers this client owns can be read for paying, so Payable asks the
 * owners of the others to hand ownership over through the RPC that Attach registers, and Tick
 * loads each container once it arrives. Crafting and placing are blocked until the payment test
 * passes, and ConsumePatch then spends the bag first and the rest from owned containers through
 * Take.
 */
using System.Collections.Generic;
using System.Linq;
using SortByQoL.Chest;
using HarmonyLib;
using UnityEngine;

namespace SortByQoL
{
    // Building and crafting that is short on the player asks the chests instead.
    // The counts are made once per read window: craft refresh, hover and submit run
    // inside Update, so each pass does not read the chests again.
    internal static class Storage
    {
        /// <summary>
        /// Seconds a Read result is reused for the same player.
        /// </summary>
        private const float Fresh = 0.5f;

        private static bool Crafting { get { return SortByQoLPlugin.CraftFromChests.Value; } }
        private static bool Building { get { return SortByQoLPlugin.BuildFromChests.Value; } }

        /// <summary>
        /// Containers from the last Read, in the order Moving.ForMaterials gave them; Take and
        /// Payable draw from them in that order.
        /// </summary>
        private static readonly List<Container> near = new List<Container>();
        /// <summary>
        /// Item name, then quality, to total stack size across the near containers.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<int, int>> stock = new Dictionary<string, Dictionary<int, int>>();
        /// <summary>
        /// Whose tables these are and when they were built; readAt only matters while readFor
        /// matches.
        /// </summary>
        private static Player readFor;
        private static float readAt;

        internal static void Forget()
        {
            // Clearing the reader alone makes the next Read rebuild both tables, whatever the
            // time.
            readFor = null;
        }

        private static void Read(Player player)
        {
            if (player == readFor && Time.unscaledTime - readAt < Fresh)
                return;
            readFor = player;
            readAt = Time.unscaledTime;
            near.Clear();
            stock.Clear();
            foreach (Container box in Moving.ForMaterials(player, SortByQoLPlugin.CraftRange.Value))
            {
                near.Add(box);
                foreach (ItemDrop.ItemData item in box.GetInventory().GetAllItems())
                {
                    // Items below the current world level are left out of the counts.
                    if (item.m_worldLevel < Game.m_worldLevel)
                        continue;
                    Dictionary<int, int> byQuality;
                    if (!stock.TryGetValue(item.m_shared.m_name, out byQuality))
                        stock[item.m_shared.m_name] = byQuality = new Dictionary<int, int>();
                    int have;
                    byQuality.TryGetValue(item.m_quality, out have);
                    byQuality[item.m_quality] = have + item.m_stack;
                }
            }
        }

        // quality < 0 counts every quality, which is how the requirement check asks.
        private static int Held(Player player, string name, int quality = -1)
        {
            Read(player);
            Dictionary<int, int> byQuality;
            if (!stock.TryGetValue(name, out byQuality))
                return 0;
            if (quality >= 0)
            {
                int exact;
                return byQuality.TryGetValue(quality, out exact) ? exact : 0;
            }
            // With quality below 0 every quality is summed: 5 at quality 1 and 3 at quality 2 give
            // 8.
            int all = 0;
            foreach (int count in byQuality.Values)
                all += count;
            return all;
        }

        internal static void Attach(Container box)
        {
            // Payable invokes HandRpc; unregistering first keeps one handler however often Attach
            // runs.
            box.m_nview.Unregister(HandRpc);
            box.m_nview.Register(HandRpc, (long to) => Hand(box, to));
        }

        private static void Hand(Container box, long to)
        {
            ZNetView view = box.m_nview;
            // Runs on the peer receiving the request; only the owner of a valid view gives the
            // container away, and only while chest sharing is on.
            if (!ChestShare.Active || view == null || !view.IsValid() || !view.IsOwner())
                return;
            // A container that is open, on a wagon in use, or flagged in use in its ZDO stays with
            // its owner.
            if (box.IsInUse() || (box.m_wagon != null && box.m_wagon.InUse()) || view.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1)
                return;
            // The ZDO is pushed to the requester before ownership moves, so it holds the current
            // data when it becomes owner.
            ZDOMan.instance.ForceSendZDO(to, view.GetZDO().m_uid);
            view.GetZDO().SetOwner(to);
        }

        internal static void Tick()
        {
            if (asked.Count == 0)
                return;
            foreach (KeyValuePair<Container, float> entry in asked.ToList())
            {
                Container box = entry.Key;
                // A container gone or asked more than 5 seconds ago is given up; one now owned
                // here is loaded, and Forget makes the next count include it.
                if (box == null || box.m_nview == null || !box.m_nview.IsValid() || Time.unscaledTime - entry.Value > 5f)
                    asked.Remove(box);
                else if (box.m_nview.IsOwner())
                {
                    box.Load();
                    asked.Remove(box);
                    Forget();
                }
            }
        }

        private static void Take(Player player, string name, int amount, int quality)
        {
            // Rereads so near is current, then takes from owned, valid containers in order until
            // amount is met: 7 wanted from owned containers with 3 and 10 takes 3, then 4. It
            // forgets again after so later counts see the removal.
            Forget();
            Read(player);
            foreach (Container box in near)
            {
                if (amount <= 0)
                    break;
                if (box == null || box.m_nview == null || !box.m_nview.IsValid() || !box.m_nview.IsOwner())
                    continue;
                box.Load();
                Inventory inventory = box.GetInventory();
                int have = inventory.CountItems(name, quality, true);
                if (have <= 0)
                    continue;
                int take = System.Math.Min(have, amount);
                inventory.RemoveItem(name, take, quality, true);
                amount -= take;
            }
            Forget();
        }

        // Same check as vanilla, against the station's own upgrader requirement.
        private static bool Counts(CraftingStation station, Piece.Requirement requirement)
        {
            // A requirement without an item never counts. Away from a station only non-upgrader
            // resources count; at one, only those whose upgrader flag matches the station's.
            if (!requirement.m_resItem)
                return false;
            if (station == null)
                return !requirement.m_upgraderResource;
            return station.m_upgrader == requirement.m_upgraderResource;
        }

        // Chests asked to hand themselves over, with the time of asking.
        private static readonly Dictionary<Container, float> asked = new Dictionary<Container, float>();
        private const string HandRpc = "SortByQoL_Handover";

        [HarmonyPatch(typeof(InventoryGui), "OnCraftPressed")]
        internal static class PressPatch
        {
            [HarmonyPriority(Priority.Low)]
            private static void Postfix(InventoryGui __instance)
            {
                // A non-negative craft timer means a craft has started; the result is ignored, and
                // what matters is that handover requests go out before DoCrafting tests again.
                if (__instance.m_craftTimer >= 0f)
                    CraftPayable(__instance, Player.m_localPlayer);
            }
        }

        private static bool FreeToCraft(Player player)
        {
            // ZoneSystem may be absent, and then only the cheat makes crafting free.
            return player.NoCostCheat() || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost));
        }

        // One payment test for the buttons and the press, since they cannot disagree.
        private static bool CraftPayable(InventoryGui gui, Player player)
        {
            Recipe recipe = gui.m_craftRecipe;
            // With chest crafting off, another player, no recipe, a one-ingredient recipe or free
            // crafting, the decision is left to vanilla.
            if (!Crafting || player == null || player != Player.m_localPlayer || recipe == null || recipe.m_requireOnlyOneIngredient || FreeToCraft(player))
                return true;
            // The level paid for: 1 for a new item, current quality plus one for an upgrade, so a
            // quality 2 item pays for level 3.
            int q = gui.m_craftUpgradeItem == null ? 1 : gui.m_craftUpgradeItem.m_quality + 1;
            return Payable(player, Due(player, recipe.m_resources, q, gui.m_multiCrafting ? gui.m_multiCraftAmount : 1));
        }

        private static List<KeyValuePair<string, int>> Due(Player player, Piece.Requirement[] requirements, int qualityLevel, int multiplier)
        {
            // Lists name and total amount for each counted requirement at this level; amounts of 0
            // are skipped, and two requirements for one item stay separate entries.
            CraftingStation station = player.GetCurrentCraftingStation();
            List<KeyValuePair<string, int>> due = new List<KeyValuePair<string, int>>();
            foreach (Piece.Requirement requirement in requirements)
            {
                if (!Counts(station, requirement))
                    continue;
                int amount = requirement.GetAmount(qualityLevel) * multiplier;
                if (amount > 0)
                    due.Add(new KeyValuePair<string, int>(requirement.m_resItem.m_itemData.m_shared.m_name, amount));
            }
            return due;
        }

        private static bool Payable(Player player, List<KeyValuePair<string, int>> due)
        {
            Inventory mine = player.GetInventory();
            // When the player's own bag covers everything, no chest is read.
            if (due.All(pair => mine.CountItems(pair.Key, -1, true) >= pair.Value))
                return true;

            // The chests are reread, then each owned container is loaded and its count added until
            // the item is covered; unowned containers add nothing in this pass.
            Forget();
            Read(player);
            bool covered = true;
            foreach (KeyValuePair<string, int> pair in due)
            {
                int have = mine.CountItems(pair.Key, -1, true);
                foreach (Container box in near)
                {
                    if (have >= pair.Value)
                        break;
                    if (box == null || box.m_nview == null || !box.m_nview.IsValid() || !box.m_nview.IsOwner())
                        continue;
                    box.Load();
                    have += box.GetInventory().CountItems(pair.Key, -1, true);
                }
                if (have < pair.Value)
                    covered = false;
            }
            if (covered)
                return true;

            // The chest contents are not broadcast, so an owned chest is the only one
            // that can be read; the rest may hold the rest behind the press.
            foreach (Container box in near)
            {
                // Only containers owned elsewhere are asked, and only if this client's copy of
                // them shows some of an item the bag is still short of.
                if (box == null || box.m_nview == null || !box.m_nview.IsValid() || box.m_nview.IsOwner())
                    continue;
                if (!due.Any(pair => mine.CountItems(pair.Key, -1, true) < pair.Value && box.GetInventory().CountItems(pair.Key, -1, true) > 0))
                    continue;
                // Ask the owner to hand the chest over; Tick loads it once it arrives.
                asked[box] = Time.unscaledTime;
                box.m_nview.InvokeRPC(HandRpc);
            }
            // Still false after asking, so this attempt fails; a later one, after Tick has loaded
            // the handed-over chests, can pass.
            return false;
        }

        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        internal static class CraftGate
        {
            private static bool Prefix(InventoryGui __instance, Player player)
            {
                // A failed payment test skips vanilla crafting and shows the missing-requirement
                // message.
                if (CraftPayable(__instance, player))
                    return true;

                player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
                return false;
            }
        }

        // Selecting a piece already asks the chests it will need to hand themselves over.
        [HarmonyPatch(typeof(Player), "SetSelectedPiece", new System.Type[] { typeof(Vector2Int) })]
        internal static class SelectPatch
        {
            private static void Postfix(Player __instance)
            {
                if (__instance == Player.m_localPlayer)
                    BuildPayable(__instance, __instance.GetSelectedPiece());
            }
        }

        // Building withdraws through ConsumeResources rather than the recipe check, so
        // this is the same gate on the button and the act of placing.
        [HarmonyPatch(typeof(Player), "TryPlacePiece")]
        internal static class PlaceGate
        {
            private static bool Prefix(Player __instance, Piece piece, ref bool __result)
            {
                // Returning false with __result false skips the original, so nothing is placed.
                if (BuildPayable(__instance, piece))
                    return true;

                __instance.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
                __result = false;
                return false;
            }
        }

        // No piece, the no-cost cheat or a free-build key leaves building to vanilla.
        private static bool BuildPayable(Player player, Piece piece)
        {
            // Pieces are priced at quality level 0 with multiplier 1, the level ConsumePatch uses
            // to tell building from crafting.
            if (!Building || player != Player.m_localPlayer || piece == null || player.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey()))
                return true;
            return Payable(player, Due(player, piece.m_resources, 0, 1));
        }

        [HarmonyPatch(typeof(Player), "HaveRequirementItems", new System.Type[] { typeof(Recipe), typeof(bool), typeof(int), typeof(int) })]
        internal static class RecipePatch
        {
            private static void Postfix(Player __instance, Recipe piece, bool discover,
                int qualityLevel, int amount, ref bool __result)
            {
                // Acts only on a vanilla no outside discovery, for the local player with chest
                // crafting on.
                if (__result | discover || __instance != Player.m_localPlayer || !Crafting || piece == null || piece.m_requireOnlyOneIngredient)
                    return;
                CraftingStation station = __instance.GetCurrentCraftingStation();
                Inventory mine = __instance.GetInventory();
                bool short_ = false;
                foreach (Piece.Requirement requirement in piece.m_resources)
                {
                    if (!Counts(station, requirement))
                        continue;
                    int need = requirement.GetAmount(qualityLevel) * amount;
                    if (need <= 0)
                        continue;
                    string name = requirement.m_resItem.m_itemData.m_shared.m_name;
                    int best = 0, total = 0;
                    // Each quality is counted on its own: best is the most the bag holds at one
                    // quality, total the most bag plus chests hold at one quality. Needing 10 with
                    // 4 in the bag and 7 in chests at quality 1 gives best 4 and total 11.
                    for (int quality = 1; quality <= requirement.m_resItem.m_itemData.m_shared.m_maxQuality; quality++)
                    {
                        int have = mine.CountItems(name, quality, true);
                        best = System.Math.Max(best, have);
                        total = System.Math.Max(total, have + Held(__instance, name, quality));
                    }
                    // One requirement the chests cannot cover leaves the vanilla answer in place.
                    if (total < need)
                        return;
                    if (best < need)
                        short_ = true;
                }
                // Turns to yes only when some requirement needs the chests and all are covered; if
                // the bag covers everything, vanilla said no for another reason and that stands.
                if (short_)
                    __result = true;
            }
        }

        [HarmonyPatch(typeof(Player), "HaveRequirements", new System.Type[] { typeof(Piece), typeof(Player.RequirementMode) })]
        internal static class PiecePatch
        {
            private static void Postfix(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
            {
                // Acts only on a vanilla no, and never for the is-known mode.
                if (__result || mode == Player.RequirementMode.IsKnown || __instance != Player.m_localPlayer || !Building || piece == null)
                    return;
                // The station rule is checked again so chests cannot lift it: almost-build needs
                // the station known, other modes need one in range unless the no-workbench key is
                // set.
                if (piece.m_craftingStation)
                {
                    if (mode == Player.RequirementMode.CanAlmostBuild)
                    {
                        if (!__instance.m_knownStations.ContainsKey(piece.m_craftingStation.m_name))
                            return;
                    }
                    else if (!CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, __instance.transform.position)
                             && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench))
                        return;
                }
                // A piece from an uninstalled DLC stays unbuildable.
                if (piece.m_dlc.Length > 0 && !DLCMan.instance.IsDLCInstalled(piece.m_dlc))
                    return;
                Inventory mine = __instance.GetInventory();
                bool short_ = false;
                foreach (Piece.Requirement requirement in piece.m_resources)
                {
                    if (!requirement.m_resItem || requirement.m_amount <= 0)
                        continue;
                    string name = requirement.m_resItem.m_itemData.m_shared.m_name;
                    // Almost-build needs one of each item, full build the whole amount, counted
                    // over every quality.
                    int need = mode == Player.RequirementMode.CanAlmostBuild ? 1 : requirement.m_amount;
                    int have = mine.CountItems(name, -1, true);
                    if (have >= need)
                        continue;
                    if (have + Held(__instance, name) < need)
                        return;
                    short_ = true;
                }
                if (short_)
                    __result = true;
            }
        }

        // A requirement the chests fill is coloured as met.
        [HarmonyPatch(typeof(InventoryGui), "SetupRequirement")]
        internal static class ShownPatch
        {
            private static void Postfix(Transform elementRoot, Piece.Requirement req,
                Player player, bool craft, int quality, int craftMultiplier, bool __result)
            {
                // Runs only when vanilla showed the element and the matching toggle, crafting or
                // building, is on.
                if (!__result || player == null || player != Player.m_localPlayer || (craft ? !Crafting : !Building) || req == null || !req.m_resItem)
                    return;
                int need = req.GetAmount(quality) * craftMultiplier;
                string name = req.m_resItem.m_itemData.m_shared.m_name;
                int have = player.GetInventory().CountItems(name, -1, true);
                // Only a requirement the bag misses and bag plus chests cover is recoloured; one
                // the chests cannot cover keeps vanilla's colour.
                if (need <= 0 || have >= need || have + Held(player, name) < need)
                    return;
                Transform amount = elementRoot.Find("res_amount");
                if (amount != null)
                    amount.GetComponent<TMPro.TMP_Text>().color = Color.white;
            }
        }

        [HarmonyPatch(typeof(Player), "ConsumeResources")]
        internal static class ConsumePatch
        {
            [HarmonyPriority(Priority.Low)]
            private static bool Prefix(Player __instance, Piece.Requirement[] requirements, int qualityLevel, int itemQuality, int multiplier)
            {
                if (__instance != Player.m_localPlayer || requirements == null)
                    return true;
                // Building pays at quality level 0, as BuildPayable does; the level picks which
                // toggle and which free rule apply.
                bool building = qualityLevel == 0;
                if (!(building ? Building : Crafting))
                    return true;
                if (building ? __instance.NoCostCheat() : FreeToCraft(__instance))
                    return true;

                CraftingStation station = __instance.GetCurrentCraftingStation();
                Inventory mine = __instance.GetInventory();
                List<KeyValuePair<string, int>> due = new List<KeyValuePair<string, int>>();
                bool short_ = false;
                foreach (Piece.Requirement requirement in requirements)
                {
                    if (!Counts(station, requirement))
                        continue;
                    int need = requirement.GetAmount(qualityLevel) * multiplier;
                    if (need <= 0)
                        continue;
                    string name = requirement.m_resItem.m_itemData.m_shared.m_name;
                    due.Add(new KeyValuePair<string, int>(name, need));
                    // Only when the bag lacks some item at the given quality does this path take
                    // over; otherwise vanilla consumes as usual.
                    if (mine.CountItems(name, itemQuality, true) < need)
                        short_ = true;
                }
                if (!short_)
                    return true;
                foreach (KeyValuePair<string, int> pair in due)
                {
                    // The bag pays first and the chests the rest: 10 wood due with 6 in the bag
                    // removes 6 and takes 4 from the chests.
                    int mineHas = System.Math.Min(mine.CountItems(pair.Key, itemQuality, true), pair.Value);
                    if (mineHas > 0)
                        mine.RemoveItem(pair.Key, mineHas, itemQuality, true);
                    if (pair.Value > mineHas)
                        Take(__instance, pair.Key, pair.Value - mineHas, itemQuality);
                }
                // Skips vanilla's consumption, which would otherwise remove the bag's share a
                // second time.
                return false;
            }
        }
    }
}
