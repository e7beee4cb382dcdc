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
    ///     Puts a working Bounty Table at Hildir's camp, under the lantern nearest the firepit (skipping the one beside Hildir
    ///     when there are several). The table is a copy of the camp's map table with its behaviours stripped off.
    /// </summary>
    internal static class BountyTableSpot
    {
        private const string CampName = "Hildir_camp";
        private const string TableName = "TreasureMaps_BountyTable";
        private const string FallbackModel = "piece_cartographytable";

        /// <summary>
        /// Reads the game's private list of loaded locations by reflection. It is null when the
        /// field can't be found, and Tick then does nothing.
        /// </summary>
        private static readonly List<Location> AllLocations = AccessTools.Field(typeof(Location), "s_allLocations")?.GetValue(null) as List<Location>;

        private static GameObject holder;
        private static GameObject template;
        /// <summary>
        /// True once a local spot was worked out, either under a lantern or beside the firepit.
        /// Prepare then skips FindSpot on later calls.
        /// </summary>
        private static bool haveSpot;
        /// <summary>
        /// Set before any lookup, so Tick calls Prepare at most once by itself, even when the camp
        /// is missing or the search fails.
        /// </summary>
        private static bool prepared;
        /// <summary>
        /// Time.time of the next scan. Scans run at most every 2 seconds, not every frame.
        /// </summary>
        private static float nextScan;

        private static Vector3 spotPosition;
        private static Quaternion spotRotation = Quaternion.identity;

        internal static void Init()
        {
            ZoneManager.OnVanillaLocationsAvailable += Prepare;
        }

        /// <summary>
        ///     Copies the camp's map table and picks the spot. When the table was copied from the camp prefab, the prefab stays
        ///     loaded; otherwise it is released again.
        /// </summary>
        private static void Prepare()
        {
            // Both results are already in hand. Running again would reload the camp prefab for
            // nothing.
            if (template != null && haveSpot)
            {
                return;
            }

            prepared = true;
            ZoneSystem.ZoneLocation campLocation = ZoneManager.Instance.GetZoneLocation(CampName);
            if (campLocation == null)
            {
                TreasureMapsPlugin.Log.LogWarning("Couldn't find the " + CampName + " location; there will be no Bounty Table at Hildir's camp.");
                return;
            }

            // The prefab asset has to be loaded before Asset can be read. Every path that doesn't
            // set table releases it again in finally, including the early return when Asset is
            // null.
            campLocation.m_prefab.Load();
            bool table = false;
            try
            {
                GameObject camp = campLocation.m_prefab.Asset;
                if (camp == null)
                {
                    return;
                }

                if (template == null)
                {
                    Transform mapTable = FindMapTable(camp.transform);
                    template = BuildTemplate(mapTable);
                    // The prefab stays loaded only when the template was copied from the camp's
                    // own map table. The cartography table fallback does not need it.
                    table = template != null && mapTable != null;
                }

                if (!haveSpot)
                {
                    haveSpot = FindSpot(camp.transform);
                }
            }
            finally
            {
                if (!table)
                {
                    campLocation.m_prefab.Release();
                }
            }
        }

        internal static void Tick()
        {
            if (Time.time < nextScan)
            {
                return;
            }

            // The next scan is scheduled before the checks, so a disabled setting or a missing
            // world is also rechecked only every 2 seconds.
            nextScan = Time.time + 2f;
            if (!TreasureMapsPlugin.BountyTableEnabled.Value || AllLocations == null || ZoneSystem.instance == null)
            {
                return;
            }

            if (!prepared)
            {
                Prepare();
            }

            if (template == null || !haveSpot)
            {
                return;
            }

            foreach (Location location in AllLocations)
            {
                // Camps that already have a child named TableName are skipped, so each camp
                // instance gets one table. Camp names are matched as substrings because spawned
                // instances carry extra text in their names.
                if (location == null || location.gameObject.name.IndexOf(CampName, StringComparison.OrdinalIgnoreCase) < 0 || location.transform.Find(TableName) != null)
                {
                    continue;
                }

                Attach(location);
            }
        }

        private static void Attach(Location location)
        {
            // The spot is in the camp's local space, so it follows the camp's own position and
            // rotation.
            Vector3 spot = location.transform.TransformPoint(SpotPosition());
            // Snaps the table to the ground. If no height is found, it keeps the y from the local
            // spot.
            if (ZoneSystem.instance.GetGroundHeight(spot, out float height))
            {
                spot.y = height;
            }

            // The template's holder is inactive, so the copy starts inactive and is turned on
            // below.
            GameObject instance = UnityEngine.Object.Instantiate(template, location.transform, false);
            instance.name = TableName;
            instance.transform.position = spot;
            // spotRotation is local to the camp too. It is combined with the camp's rotation so
            // the table keeps facing the firepit.
            instance.transform.rotation = location.transform.rotation * spotRotation;
            instance.SetActive(true);

            // Counts only enabled renderers, so the log shows whether the table can actually be
            // seen.
            int visible = 0;
            foreach (Renderer part in instance.GetComponentsInChildren<Renderer>())
            {
                if (part.enabled)
                {
                    visible++;
                }
            }

            TreasureMapsPlugin.Log.LogInfo("Placed the Bounty Table at Hildir's camp at " + spot.ToString("F1") + " (" + visible + " visible parts).");
        }

        /// <summary>
        ///     The "7 - Bounty Table" Position: a "x, y, z" given in Hildir's camp's local space, or the automatic spot if it's blank
        ///     or unreadable.
        /// </summary>
        private static Vector3 SpotPosition()
        {
            string configured = TreasureMapsPlugin.BountyTablePosition.Value;
            if (!string.IsNullOrWhiteSpace(configured))
            {
                string[] parts = configured.Split(',');
                // Needs exactly three invariant-culture numbers, for example "1.5, 0, -3". Any
                // other text falls back to the automatic spot, even when that spot came only from
                // the firepit.
                if (parts.Length == 3
                    && float.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                    && float.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float y)
                    && float.TryParse(parts[2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
                {
                    return new Vector3(x, y, z);
                }
            }

            return spotPosition;
        }

        // ---- finding the map table, the firepit and the lantern in the camp ------------------------------------

        /// <summary>
        ///     The camp's map table: the last Vegvisir whose name mentions a map or table (or the first one otherwise), taken up to
        ///     the nearest part that has a model, without going past the camp.
        /// </summary>
        private static Transform FindMapTable(Transform camp)
        {
            Vegvisir found = null;
            foreach (Vegvisir pin in camp.GetComponentsInChildren<Vegvisir>(true))
            {
                string part = pin.gameObject.name.ToLowerInvariant();
                // The first Vegvisir is always taken. After that, every later one whose name
                // mentions map or table replaces it, so the last such match wins.
                if (found == null || part.Contains("map") || part.Contains("table"))
                {
                    found = pin;
                }
            }

            if (found == null)
            {
                return null;
            }

            Transform table = found.transform;
            // Climbs from the Vegvisir until it reaches an object with a renderer below it, but
            // never climbs to the camp itself. If no model is found, it stops at the child
            // directly under the camp.
            for (; table.GetComponentsInChildren<Renderer>(true).Length == 0 && table.parent != null && table.parent != camp; table = table.parent)
            {
            }

            return table;
        }

        /// <summary>
        ///     The map table in a private, inactive holder with its behaviours stripped off, so the copies placed in the world keep
        ///     its models but act only as a Bounty Table.
        /// </summary>
        private static GameObject BuildTemplate(Transform mapTable)
        {
            GameObject source = mapTable != null ? mapTable.gameObject : null;
            if (source == null)
            {
                source = PrefabManager.Instance.GetPrefab(FallbackModel);
                TreasureMapsPlugin.Log.LogWarning("Couldn't find Hildir's map table in " + CampName + "; the Bounty Table uses the cartography table's look.");
            }

            if (source == null)
            {
                return null;
            }

            if (holder == null)
            {
                holder = new GameObject("TreasureMaps_Templates");
                // The holder is inactive and survives scene loads. Copies kept in it never wake up
                // or run until they are instantiated elsewhere.
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder);
            }

            GameObject copy = UnityEngine.Object.Instantiate(source, holder.transform, false);
            copy.name = TableName;
            copy.transform.localPosition = Vector3.zero;
            copy.transform.localRotation = Quaternion.identity;

            // DestroyImmediate removes every behaviour on the copy right away, including the map
            // table's own, before BountyTable is added. A delayed Destroy would leave them in
            // place on the template for this frame.
            foreach (MonoBehaviour part in copy.GetComponentsInChildren<MonoBehaviour>(true))
            {
                UnityEngine.Object.DestroyImmediate(part);
            }

            copy.AddComponent<BountyTable>();
            return copy;
        }

        private static bool FindSpot(Transform camp)
        {
            Transform fire = FindFirepit(camp);
            Transform hildir = FindHildir(camp);
            List<Transform> lanterns = FindLanterns(camp);
            // With a firepit but no lanterns, the table is placed 3 units along the camp's local
            // -x from the firepit, facing +x. With no firepit, no spot is set.
            if (fire == null || lanterns.Count == 0)
            {
                TreasureMapsPlugin.Log.LogWarning("Couldn't find the " + (fire == null ? "firepit" : "lanterns") + " in " + CampName + "; set Position under '7 - Bounty Table' to place the Bounty Table. Objects in the camp: " + Describe(camp));
                if (fire == null)
                {
                    return false;
                }

                spotPosition = camp.InverseTransformPoint(fire.position) + new Vector3(-3f, 0f, 0f);
                spotRotation = Quaternion.LookRotation(Vector3.right);
                return true;
            }

            Vector3 firePoint = camp.InverseTransformPoint(fire.position);

            Transform beside = null;
            // The lantern nearest Hildir is left out only when there is another lantern to choose
            // instead.
            if (hildir != null && lanterns.Count > 1)
            {
                float best = float.MaxValue;
                foreach (Transform lantern in lanterns)
                {
                    float gap = Vector3.Distance(lantern.position, hildir.position);
                    if (gap < best)
                    {
                        best = gap;
                        beside = lantern;
                    }
                }
            }

            Transform pick = null;
            float pickGap = float.MaxValue;
            foreach (Transform lantern in lanterns)
            {
                if (lantern == beside)
                {
                    continue;
                }

                float gap = Vector3.Distance(camp.InverseTransformPoint(lantern.position), firePoint);
                if (gap < pickGap)
                {
                    pickGap = gap;
                    pick = lantern;
                }
            }

            // This cannot happen once the lantern beside Hildir is skipped, since another lantern
            // always remains. It still guards the pick.
            if (pick == null)
            {
                pick = lanterns[0];
            }

            Vector3 anchor = camp.InverseTransformPoint(pick.position);
            // The lantern's x and z are used with the firepit's height, because a lantern hangs
            // above the ground. Attach snaps the height to the ground afterwards anyway.
            spotPosition = new Vector3(anchor.x, firePoint.y, anchor.z);

            Vector3 facing = firePoint - spotPosition;
            facing.y = 0f;
            // Turns the table to face the firepit on the horizontal plane. If the two are within
            // 0.1 units of each other, it uses identity.
            spotRotation = facing.sqrMagnitude > 0.01f ? Quaternion.LookRotation(facing) : Quaternion.identity;

            List<string> described = new List<string>();
            foreach (Transform lantern in lanterns)
            {
                described.Add("'" + lantern.name + "' " + camp.InverseTransformPoint(lantern.position).ToString("F2"));
            }

            string hildirSeen = hildir != null ? camp.InverseTransformPoint(hildir.position).ToString("F2") : "not found";
            TreasureMapsPlugin.Log.LogInfo("The Bounty Table goes under '" + pick.name + "' in " + CampName + " at " + spotPosition.ToString("F2") + ". Firepit " + firePoint.ToString("F2") + ", Hildir " + hildirSeen + ", lanterns: " + string.Join(", ", described.ToArray()) + ". Set Position under '7 - Bounty Table' to move it.");
            return true;
        }

        private static string Describe(Transform camp)
        {
            List<string> names = new List<string>();
            foreach (Transform part in camp.GetComponentsInChildren<Transform>(true))
            {
                // Lists only children and grandchildren of the camp, which keeps the warning
                // short.
                if (part == camp || (part.parent != camp && part.parent.parent != camp))
                {
                    continue;
                }

                Vector3 p = camp.InverseTransformPoint(part.position);
                names.Add(part.name + " " + p.ToString("F1"));
            }

            return string.Join(", ", names.ToArray());
        }

        private static Transform FindFirepit(Transform camp)
        {
            Fireplace fire = camp.GetComponentInChildren<Fireplace>(true);
            if (fire != null)
            {
                return fire.transform;
            }

            foreach (Transform part in camp.GetComponentsInChildren<Transform>(true))
            {
                string name = part.name.ToLowerInvariant();
                if (name.Contains("fire") && (name.Contains("pit") || name.Contains("place")))
                {
                    return part;
                }
            }

            return null;
        }

        private static Transform FindHildir(Transform camp)
        {
            Trader trader = camp.GetComponentInChildren<Trader>(true);
            if (trader != null)
            {
                return trader.transform;
            }

            foreach (Transform part in camp.GetComponentsInChildren<Transform>(true))
            {
                if (part != camp && part.name.Equals("Hildir", StringComparison.OrdinalIgnoreCase))
                {
                    return part;
                }
            }

            return null;
        }

        private static List<Transform> FindLanterns(Transform camp)
        {
            List<Transform> lanterns = new List<Transform>();
            foreach (Transform part in camp.GetComponentsInChildren<Transform>(true))
            {
                // Keeps only the outermost lantern-named object in each branch, so a lantern
                // model's child parts are not counted as separate lanterns.
                if (!IsLantern(part) || (part.parent != null && HasLanternAncestor(part.parent, camp)))
                {
                    continue;
                }

                lanterns.Add(part);
            }

            return lanterns;
        }

        private static bool IsLantern(Transform part)
        {
            string name = part.name.ToLowerInvariant();
            return name.Contains("lantern") || name.Contains("lamp");
        }

        private static bool HasLanternAncestor(Transform part, Transform camp)
        {
            for (Transform at = part; at != null && at != camp; at = at.parent)
            {
                if (IsLantern(at))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
