/*
 * Keeps the followed hunt ids on the local player's custom data as one comma-joined string, capped
 * at five. Every read parses the string again, dropping empties and repeats. Saving an empty list
 * removes the key. Toggle adds or removes an id, dropping the oldest when full, and Prune drops
 * ids whose hunt is gone.
 */
using System.Collections.Generic;

namespace TreasureMaps
{
	/// <summary>
	/// The treasure the player chose to follow, kept on their own character: a quest is
	/// personal, and one player's list must not be shared by whoever else is standing at
	/// the world's console.
	/// </summary>
	internal static class TreasureTracking
	{
		private const string Key = "TreasureMaps.Tracked";
		private const int Max = 5;

		internal static List<string> Ids()
		{
			var ids = new List<string>();
			var player = Player.m_localPlayer;
			string raw;
			// With no local player the list is empty and Save does nothing, so a toggle then is
			// lost.
			if (player == null || !player.m_customData.TryGetValue(Key, out raw) || string.IsNullOrEmpty(raw))
				return ids;
			foreach (var id in raw.Split(','))
				if (id.Length > 0 && !ids.Contains(id)) ids.Add(id);
			return ids;
		}

		private static void Save(List<string> ids)
		{
			var player = Player.m_localPlayer;
			if (player == null) return;
			if (ids.Count == 0) player.m_customData.Remove(Key);
			else player.m_customData[Key] = string.Join(",", ids.ToArray());
		}

		internal static bool IsTracked(string id) { return Ids().Contains(id); }

		// What the tracker keys its drawing on, so a change redraws without rebuilding every frame.
		internal static string Signature() { return string.Join(",", Ids().ToArray()); }

		internal static void Toggle(string id)
		{
			var ids = Ids();
			if (!ids.Remove(id))
			{
				// A full list loses its first entry: [a,b,c,d,e] toggling f becomes [b,c,d,e,f].
				if (ids.Count >= Max) ids.RemoveAt(0);
				ids.Add(id);
			}
			Save(ids);
			// The game's own HUD is refreshed only when Jatify is not hosting the tracker.
			if (!JatifyCompat.Hosted) TreasureQuestHud.Instance.Refresh();
		}

		// Drops the followed entries whose hunt no longer exists.
		internal static void Prune(IList<Hunt> hunts)
		{
			var ids = Ids();
			int before = ids.Count;
			// An empty hunts list drops every id. Save runs only when something was removed.
			ids.RemoveAll(delegate(string id)
			{
				foreach (var hunt in hunts) if (hunt.Id == id) return false;
				return true;
			});
			if (ids.Count != before) Save(ids);
		}
	}
}
