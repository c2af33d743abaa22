/*
 * Keeps up to three name sets for the local player, with at most one active, and stores them in
 * the player's custom data. Every public member first calls Load, which rebuilds state only when
 * the local player object changes. Switching characters therefore discards the old sets and reads
 * the new ones. Members that change state then call Save, which rewrites the whole record. Version
 * increases on every reload and save.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SortByQoL.Loot {
	// Per-character lists. -1 = filter off; 0..2 = active loot profile.
	// last = the most recently used profile so the toggle can return to it.
	// Stored in player custom data so it travels with the character.
	internal static class LootData {
		internal const int Most = 3;
		private const string DataKey = "SortByQoL.loot";
		private static readonly HashSet<string>[] sets = { new HashSet<string>(), new HashSet<string>(), new HashSet<string>() };
		private static int active = -1, last;
		private static Player loadedFor;
		internal static int Version;

		internal static int Active {
			get { Load(); return active; }
		}

		private static void Load() {
			Player player = Player.m_localPlayer;
			if (player == null || player == loadedFor)
				return;
			loadedFor = player;
			// With no saved record, the first set is active and all sets are empty.
			active = 0;
			last = 0;
			foreach (HashSet<string> s in sets)
				s.Clear();
			Version++;
			// The record layout is Most;active;set0;set1;set2;last. For example, "3;1;a,b;;c;1"
			// makes set 1 active, holding c. p[0] is never read.
			if (player.m_customData != null && player.m_customData.TryGetValue(DataKey, out string raw) && !string.IsNullOrEmpty(raw)) {
				string[] p = raw.Split(';');
				if (p.Length >= 2 && int.TryParse(p[1], out int state)) {
					active = state >= 0 && state < Most ? state : -1;
					for (int i = 0; i < Most && i + 2 < p.Length; i++) {
						foreach (string n in p[i + 2].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
							sets[i].Add(n);
					}
					// Filter stored as off but no list holds anything: start on the first set.
					if (active < 0 && sets.All(s => s.Count == 0))
						active = 0;
					// When the filter is off, last comes from the sixth field if that is a valid
					// index, and otherwise 0.
					last = active >= 0 ? active : (p.Length > 5 && int.TryParse(p[5], out int l) && l >= 0 && l < Most ? l : 0);
					int dropped = 0;
					// Names that Catalog now excludes are pruned, and the cleaned record is
					// written back.
					foreach (HashSet<string> s in sets)
						dropped += s.RemoveWhere(Catalog.Excluded);
					if (dropped > 0)
						Save();
				}
			}
		}

		internal static void Next() {
			Load();
			// From off, it advances past last. With last 2, (2+1)%3 = 0, so the filter turns on at
			// set 0.
			active = ((active >= 0 ? active : last) + 1) % Most;
			last = active;
			Save();
		}

		internal static void Toggle() {
			Load();
			if (active >= 0) {
				last = active;
				active = -1;
			}
			else
				active = last;
			Save();
		}

		private static void Save() {
			Version++;
			Player player = Player.m_localPlayer;
			// Version still rises when there is no player, but nothing is stored.
			if (player == null || player.m_customData == null)
				return;
			// Ordinal sorting makes the same sets always produce the same string.
			player.m_customData[DataKey] = Most + ";" + active + ";" + string.Join(";", sets.Select(s => string.Join(",", s.OrderBy(x => x, StringComparer.Ordinal)))) + ";" + last;
		}

		internal static void Clear() {
			Load();
			if (active < 0 || sets[active].Count == 0)
				return;
			sets[active].Clear();
			Save();
		}

		// Numpad shortcut: tap selects profile N, tap it again to switch off, tap a different one to switch to it.
		internal static void Select(int index) {
			Load();
			if (index < 0 || index >= Most)
				return;
			if (active == index) {
				last = active;
				active = -1;
			}
			else {
				active = index;
				last = index;
			}
			Save();
		}

		internal static int Size(int index) {
			Load();
			return index >= 0 && index < Most ? sets[index].Count : 0;
		}

		internal static bool Add(string name) {
			Load();
			// Returns false when the filter is off, for an empty or excluded name, or for a name
			// already in the set.
			if (active < 0 || string.IsNullOrEmpty(name) || Catalog.Excluded(name) || !sets[active].Add(name))
				return false;
			Save();
			return true;
		}

		internal static void Remove(string name) {
			Load();
			if (active >= 0 && sets[active].Remove(name))
				Save();
		}

		internal static IEnumerable<string> Current {
			get { Load(); return active >= 0 ? sets[active] : Enumerable.Empty<string>(); }
		}

		internal static bool Blocks(string name) {
			Load();
			return active >= 0 && sets[active].Contains(name);
		}

		internal static bool Filtering {
			// Unlike Active, an active but empty set counts as not filtering.
			get { Load(); return active >= 0 && sets[active].Count > 0; }
		}
	}
}
