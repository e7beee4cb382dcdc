using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace TreasureMaps
{
  /// <summary>
  /// Hildir's camp has a map table for reading her maps, but bounties need a board of their own. This puts one
  /// on the table: a copy of the table itself, stripped of its behaviours, with a component that just opens the
  /// panel.
  /// </summary>
  static class BountyTableSpot
  {
    internal static void Init()
    {
      ZoneManager.OnVanillaLocationsAvailable += delegate { Prepare(); };
    }

    /// <summary>
    /// Finds the camp's table, makes the template for it and works out where it sits. Runs when the vanilla
    /// locations become available, or from Tick if that never happened.
    /// </summary>
    private static void Prepare()
    {
      // Once both the template and the spot exist there is nothing left to do; otherwise only the
      // missing part is worked out again.
      if (template != null && haveSpot)
      {
        return;
      }

      // Set first, so Tick won't call this again whatever happens below.
      prepared = true;

      var location = ZoneManager.Instance.GetZoneLocation(CampName);
      if (location == null)
      {
        TreasureMapsPlugin.Log.LogWarning(
          "Couldn't find the " + CampName + " location; there will be no Bounty Table at Hildir's camp.");
        return;
      }

      location.m_prefab.Load();
      var loaded = false;
      try
      {
        var camp = location.m_prefab.Asset;
        if (camp == null)
        {
          return;
        }

        if (template == null)
        {
          var mapTable = FindMapTable(camp.transform);
          template = BuildTemplate(mapTable);
          // The camp's assets stay held only when the template came from the camp's own table; the
          // fallback model doesn't need them, so they are released.
          loaded = template != null && mapTable != null;
        }

        if (!haveSpot)
        {
          haveSpot = FindSpot(camp.transform);
        }
      }
      finally
      {
        // The camp's assets stay loaded while the template copied from them is in use.
        if (!loaded)
        {
          location.m_prefab.Release();
        }
      }
    }

    /// <summary>
    /// Puts a Bounty Table into camps already in the world. Locations are only generated when the sector around
    /// them is, so this checks from time to time and skips camps that already have one.
    /// </summary>
    internal static void Tick()
    {
      if (Time.time < nextScan)
      {
        return;
      }

      // Scans at most every two seconds.
      nextScan = Time.time + 2f;
      // Turning the option off only stops new boards from being placed.
      if (!TreasureMapsPlugin.BountyTableEnabled.Value || AllLocations == null || ZoneSystem.instance == null)
      {
        return;
      }

      if (!prepared)
      {
        Prepare();
      }

      // A Position set by hand places the board even when no spot was found in the camp.
      if (template == null || (!haveSpot && string.IsNullOrWhiteSpace(TreasureMapsPlugin.BountyTablePosition.Value)))
      {
        return;
      }

      foreach (var location in AllLocations)
      {
        // A camp is skipped once it has a child named TableName, which keeps repeated scans from
        // adding a second board, so Attach must keep giving boards that name. The camp name is
        // matched as a case-insensitive substring, so suffixed instance names still match.
        if (location == null || location.gameObject.name.IndexOf(CampName, StringComparison.OrdinalIgnoreCase) < 0 ||
            location.transform.Find(TableName) != null)
        {
          continue;
        }

        Attach(location);
      }
    }

    private static void Attach(Location location)
    {
      // Set down at the ground's height under the spot.
      var position = location.transform.TransformPoint(SpotPosition());
      // If no ground is found, the height from the spot is kept.
      if (ZoneSystem.instance.GetGroundHeight(position, out var ground))
      {
        position.y = ground;
      }

      // Parented to the camp so the board goes with it.
      var table = UnityEngine.Object.Instantiate(template, location.transform, false);
      table.name = TableName;
      table.transform.position = position;
      table.transform.rotation = location.transform.rotation * spotRotation;
      // The copy takes the template's own active state, so it is switched on here.
      table.SetActive(true);
    }

    /// <summary>
    /// The spot can be set by hand in the configuration when the camp's table can't be found - Position under
    /// '7 - Bounty Table', in metres from the camp's centre.
    /// </summary>
    private static Vector3 SpotPosition()
    {
      var text = TreasureMapsPlugin.BountyTablePosition.Value;
      if (string.IsNullOrWhiteSpace(text))
      {
        return spotPosition;
      }

      // Expects "x, y, z" with dots for decimals, e.g. "2.5, 0, -1". Any other count, or a part
      // that won't parse, falls back to the found spot.
      var parts = text.Split(new[] { ',' });
      if (parts.Length == 3 &&
          float.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var x) &&
          float.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var y) &&
          float.TryParse(parts[2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var z))
      {
        return new Vector3(x, y, z);
      }

      return spotPosition;
    }

    /// <summary>
    /// The spot is at the lantern nearest the firepit, at the fire's height and facing the fire. When there's more
    /// than one lantern, the one nearest Hildir is left to her. With no lanterns, it goes three metres to the side
    /// of the fire.
    /// </summary>
    private static bool FindSpot(Transform camp)
    {
      var firepit = FindFirepit(camp);
      var hildir = FindHildir(camp);
      var lanterns = FindLanterns(camp);
      if (firepit == null || lanterns.Count == 0)
      {
        TreasureMapsPlugin.Log.LogWarning(
          "Couldn't find the " + (firepit == null ? "firepit" : "lanterns") + " in " + CampName +
          "; set Position under '7 - Bounty Table' to place the Bounty Table. Objects in the camp: " +
          Describe(camp));
        if (firepit == null)
        {
          return false;
        }

        // With no lanterns, the spot is three metres along the camp's -x from the fire, turned to
        // face +x, so it looks back at the fire.
        spotPosition = camp.InverseTransformPoint(firepit.position) + new Vector3(-FireOnlySideOffset, 0f, 0f);
        spotRotation = Quaternion.LookRotation(Vector3.right);
        return true;
      }

      var fire = camp.InverseTransformPoint(firepit.position);
      var taken = (Transform)null;
      // Only done with two or more lanterns, so one is always left for the board.
      if (hildir != null && lanterns.Count > 1)
      {
        // The lantern nearest Hildir is hers.
        var takenDistance = float.MaxValue;
        foreach (var lantern in lanterns)
        {
          var d = Vector3.Distance(lantern.position, hildir.position);
          if (d < takenDistance)
          {
            takenDistance = d;
            taken = lantern;
          }
        }
      }

      var nearest = (Transform)null;
      var nearestDistance = float.MaxValue;
      foreach (var lantern in lanterns)
      {
        if (lantern == taken)
        {
          continue;
        }

        var d = Vector3.Distance(camp.InverseTransformPoint(lantern.position), fire);
        if (d < nearestDistance)
        {
          nearestDistance = d;
          nearest = lantern;
        }
      }

      // Falls back to the first lantern so a spot is always set once lanterns were found.
      if (nearest == null)
      {
        nearest = lanterns[0];
      }

      var local = camp.InverseTransformPoint(nearest.position);
      // The lantern's x and z at the fire's height, kept in camp-local space so each camp's own
      // rotation is applied in Attach.
      spotPosition = new Vector3(local.x, fire.y, local.z);

      var toFire = fire - spotPosition;
      // Flattened so the board turns only about the vertical axis.
      toFire.y = 0f;
      // Under 0.1 metres apart the direction is too short to face by, and a zero vector can't be
      // looked along.
      spotRotation = toFire.sqrMagnitude > SmallestFacingSquared ? Quaternion.LookRotation(toFire) : Quaternion.identity;
      return true;
    }

    /// <summary>
    /// Every part of the camp in its top two levels, with where it is - for the log when the search above comes
    /// up empty.
    /// </summary>
    private static string Describe(Transform camp)
    {
      var names = new List<string>();
      foreach (Transform child in camp.GetComponentsInChildren<Transform>(true))
      {
        // Keeps only the camp's children and grandchildren.
        if (child == camp || child.parent != camp && child.parent.parent != camp)
        {
          continue;
        }

        var local = camp.InverseTransformPoint(child.position);
        names.Add(child.name + " " + local.ToString("F1"));
      }

      return string.Join(", ", names.ToArray());
    }

    /// <summary>
    /// Hildir's firepit, whatever build piece the camp uses for it - by the fire component when there is one,
    /// otherwise by its name.
    /// </summary>
    private static Transform FindFirepit(Transform camp)
    {
      var fireplace = camp.GetComponentInChildren<Fireplace>(true);
      if (fireplace != null)
      {
        return fireplace.transform;
      }

      foreach (Transform child in camp.GetComponentsInChildren<Transform>(true))
      {
        var n = child.name.ToLowerInvariant();
        // Matches names such as firepit or fireplace in any case.
        if (n.Contains("fire") && (n.Contains("pit") || n.Contains("place")))
        {
          return child;
        }
      }

      return null;
    }

    /// <summary>
    /// Hildir herself, if the camp has her - the trader component first, then a part named Hildir.
    /// </summary>
    private static Transform FindHildir(Transform camp)
    {
      var trader = camp.GetComponentInChildren<Trader>(true);
      if (trader != null)
      {
        return trader.transform;
      }

      foreach (Transform child in camp.GetComponentsInChildren<Transform>(true))
      {
        if (child != camp && child.name.Equals("Hildir", StringComparison.OrdinalIgnoreCase))
        {
          return child;
        }
      }

      return null;
    }

    /// <summary>
    /// The camp's lanterns and lamps - by name, taking each one's topmost part rather than the parts below it,
    /// so a lantern counts once whatever it's built from.
    /// </summary>
    private static List<Transform> FindLanterns(Transform camp)
    {
      var lanterns = new List<Transform>();
      foreach (Transform child in camp.GetComponentsInChildren<Transform>(true))
      {
        if (!IsLantern(child))
        {
          continue;
        }

        // A part with a lantern above it below the camp is skipped, so a lantern with a lamp part
        // under it counts once.
        if (child.parent != null && HasLanternAncestor(child.parent, camp))
        {
          continue;
        }

        lanterns.Add(child);
      }

      return lanterns;
    }

    private static bool IsLantern(Transform part)
    {
      var name = part.name.ToLowerInvariant();
      return name.Contains("lantern") || name.Contains("lamp");
    }

    private static bool HasLanternAncestor(Transform part, Transform camp)
    {
      // Stops at the camp, so the camp's own name never counts.
      for (var t = part; t != null && t != camp; t = t.parent)
      {
        if (IsLantern(t))
        {
          return true;
        }
      }

      return false;
    }

    /// <summary>
    /// The map table itself - the piece of the camp where a map is read, found by what it is rather than the way
    /// it happens to be laid out. Of those, the last one whose name says map or table wins; failing that, the
    /// first of them.
    /// </summary>
    private static Transform FindMapTable(Transform camp)
    {
      var found = (Vegvisir)null;
      foreach (var stand in camp.GetComponentsInChildren<Vegvisir>(true))
      {
        var name = stand.gameObject.name.ToLowerInvariant();
        // The first table always fills an empty slot; later ones take over only when their name
        // mentions map or table.
        if (found == null || name.Contains("map") || name.Contains("table"))
        {
          found = stand;
        }
      }

      if (found == null)
      {
        return null;
      }

      // Go up until there's something to render, short of the camp itself.
      var table = found.transform;
      // Climbs at most to a direct child of the camp, even if nothing renders by then.
      while (table.GetComponentsInChildren<Renderer>(true).Length == 0 && table.parent != null && table.parent != camp)
      {
        table = table.parent;
      }

      return table;
    }

    private static GameObject BuildTemplate(Transform mapTable)
    {
      var source = mapTable != null ? mapTable.gameObject : null;
      if (source == null)
      {
        // The table should always be there; if it can't be found, use the cartography table's look rather than
        // shipping nothing.
        source = PrefabManager.Instance.GetPrefab(FallbackModel);
        TreasureMapsPlugin.Log.LogWarning("Couldn't find Hildir's map table in " + CampName +
                                          "; the Bounty Table uses the cartography table's look.");
      }

      if (source == null)
      {
        return null;
      }

      if (holder == null)
      {
        holder = new GameObject("TreasureMaps_Templates");
        // The holder stays inactive so the template under it never wakes, and DontDestroyOnLoad
        // keeps it across scene loads.
        holder.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(holder);
      }

      var table = UnityEngine.Object.Instantiate(source, holder.transform, false);
      table.name = TableName;
      table.transform.localPosition = Vector3.zero;
      table.transform.localRotation = Quaternion.identity;

      // The copy keeps only the table's looks; none of its behaviours come along.
      foreach (var behaviour in table.GetComponentsInChildren<MonoBehaviour>(true))
      {
        // DestroyImmediate rather than Destroy, since Destroy only takes effect at the end of the
        // frame and a board copied before then would still carry the table's behaviours.
        UnityEngine.Object.DestroyImmediate(behaviour);
      }

      // Added after the strip above, which would otherwise remove it too.
      table.AddComponent<BountyTable>();
      return table;
    }

    /// <summary>The s_allLocations field of the game's Location, for finding camps as they're generated.</summary>
    private static readonly List<Location> AllLocations =
      AccessTools.Field(typeof(Location), "s_allLocations")?.GetValue(null) as List<Location>;
    private static GameObject holder;
    private static GameObject template;
    private static bool haveSpot;
    private static bool prepared;
    private static float nextScan;
    private static Vector3 spotPosition;
    private static Quaternion spotRotation = Quaternion.identity;

    /// <summary>
    /// The model used when the camp's own map table can't be found.
    /// </summary>
    private const string FallbackModel = "piece_cartographytable";

    /// <summary>
    /// The camps' location prefab names all contain this.
    /// </summary>
    private const string CampName = "Hildir_camp";

    /// <summary>
    /// What a board placed by this mod is named.
    /// </summary>
    private const string TableName = "TreasureMaps_BountyTable";

    /// <summary>
    /// How far from the firepit a board goes when the camp's lanterns can't be found.
    /// </summary>
    private const float FireOnlySideOffset = 3f;

    /// <summary>
    /// The smallest distance from the spot used to work out which way it faces, below which it faces nothing in
    /// particular.
    /// </summary>
    private const float SmallestFacingSquared = 0.01f;
  }
}
