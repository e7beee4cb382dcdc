using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace TreasureMaps
{
  /// <summary>
  /// What the Hildir's Codex treasure map page shows: how many treasures of each kind the player has found, and
  /// the maps and bounties currently in the world.
  ///
  /// The counts are stored in the player's custom data.
  /// </summary>
  internal static class TreasureStats
  {
    /// <summary>
    /// Player custom data keys all start with this, so the stats are easy to spot there.
    /// </summary>
    private const string Prefix = "TreasureMaps_Stat_";

    /// <summary>
    /// The colour of the page's headings.
    /// </summary>
    private const string Heading = "#ffc864";

    /// <summary>
    /// A guardian count, for example, is stored under TreasureMaps_Stat_Guardians.
    /// </summary>
    private static string KeyFor(HuntKind kind)
    {
      switch (kind)
      {
        case HuntKind.Guardian: return "Guardians";
        case HuntKind.Fishing: return "Fishing";
        case HuntKind.Shipwreck: return "Shipwrecks";
        case HuntKind.Bounty: return "Bounties";
        // Chest and any kind not listed share the Chests count.
        default: return "Chests";
      }
    }

    internal static int Get(HuntKind kind)
    {
      var player = Player.m_localPlayer;
      // Gives 0 when there is no player, no entry, or text that isn't a whole number.
      if (player == null || player.m_customData == null ||
          !player.m_customData.TryGetValue(Prefix + KeyFor(kind), out var raw) ||
          !int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var count))
      {
        return 0;
      }

      return count;
    }

    internal static void Add(HuntKind kind)
    {
      var player = Player.m_localPlayer;
      if (player == null || player.m_customData == null)
      {
        return;
      }

      // Read, add one, and write back as invariant text. With no local player the find isn't
      // counted.
      player.m_customData[Prefix + KeyFor(kind)] = (Get(kind) + 1).ToString(CultureInfo.InvariantCulture);
    }

    private static string L(string token, params string[] args)
    {
      return Localization.instance.Localize(token, args);
    }

    /// <summary>
    /// Everything the stats page shows, headed by the counts for each kind of treasure and then the maps and
    /// bounties in the world, each with how far along it is.
    /// </summary>
    internal static string BuildText()
    {
      var text = new StringBuilder();

      text.Append("<color=").Append(Heading).Append("><b>").Append(L("$tm_codex_stats")).Append("</b></color>\n");
      StatLine(text, "$tm_codex_chests", HuntKind.Chest);
      StatLine(text, "$tm_codex_guardians", HuntKind.Guardian);
      StatLine(text, "$tm_codex_fishing", HuntKind.Fishing);
      StatLine(text, "$tm_codex_shipwrecks", HuntKind.Shipwreck);
      StatLine(text, "$tm_codex_bounties", HuntKind.Bounty);

      var maps = new List<Hunt>();
      var bounties = new List<Hunt>();
      var manager = TreasureHuntManager.Instance;
      var localId = TreasureHuntManager.LocalId;
      // With no local id both lists stay empty and each section shows its none line.
      if (manager != null && localId != 0)
      {
        foreach (var hunt in manager.Hunts)
        {
          (hunt.Bounty ? bounties : maps).Add(hunt);
        }
      }

      HuntSection(text, "$tm_codex_maps", "$tm_codex_none_maps", maps, localId);
      HuntSection(text, "$tm_codex_active_bounties", "$tm_codex_none_bounties", bounties, localId);
      return text.ToString();
    }

    private static void StatLine(StringBuilder text, string token, HuntKind kind)
    {
      text.Append(L(token)).Append(": <color=orange>")
        .Append(Get(kind).ToString(CultureInfo.InvariantCulture)).Append("</color>\n");
    }

    private static void HuntSection(StringBuilder text, string header, string none, List<Hunt> hunts, long localId)
    {
      text.Append("\n<color=").Append(Heading).Append("><b>").Append(L(header)).Append("</b></color>\n");
      if (hunts.Count == 0)
      {
        text.Append("<color=#a0a0a0>").Append(L(none)).Append("</color>\n");
        return;
      }

      foreach (var hunt in hunts)
      {
        var def = BiomeCatalog.Get(hunt.Biome);
        // Biomes not in the catalogue show their raw value.
        var biome = def != null ? def.DisplayName : hunt.Biome.ToString();

        text.Append("<b>").Append(biome).Append(' ').Append(L(HuntKinds.TypeToken(hunt.Kind))).Append("</b>")
          .Append(" - ").Append(StatusOf(hunt));

        var extra = new List<string>();
        // The owner is shown only for hunts someone else took that have an owner name.
        if (hunt.Owner != localId && !string.IsNullOrEmpty(hunt.OwnerName))
        {
          extra.Add(L("$tm_codex_owner", hunt.OwnerName));
        }

        if (extra.Count > 0)
        {
          text.Append(" <color=#a0a0a0>(").Append(string.Join(", ", extra.ToArray())).Append(")</color>");
        }

        text.Append('\n');
      }
    }

    private static string StatusOf(Hunt hunt)
    {
      // Killed is checked before Spawned; any other state shows as dungeon or searching, depending
      // on the Dungeon flag.
      if (hunt.State == HuntState.Killed)
      {
        return "<color=#78e678>" + L("$tm_codex_killed") + "</color>";
      }

      if (hunt.State == HuntState.Spawned)
      {
        return "<color=yellow>" + L("$tm_codex_found") + "</color>";
      }

      return hunt.Dungeon ? L("$tm_codex_dungeon") : L("$tm_codex_searching");
    }
  }
}
