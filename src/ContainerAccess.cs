using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimCraftFromContainers
{
    /// <summary>
    /// Locates within-range containers and exposes aggregate queries/mutations as if they were
    /// one inventory.
    ///
    /// The container list is rescanned at most every few seconds, the per-player query is
    /// memoised for the current frame, and stations are read from CraftingStation's static
    /// list rather than a physics overlap.
    /// </summary>
    internal static class ContainerAccess
    {
        /// <summary>
        /// Snapshot of every live Container from the last rescan; it may hold entries destroyed
        /// since then, so readers skip nulls.
        /// </summary>
        private static readonly List<Container> All = new List<Container>();
        /// <summary>
        /// Time.time at or after which Find rescans; starting at -1 forces a scan on the first
        /// call.
        /// </summary>
        private static float _nextScan = -1f;

        /// <summary>
        /// Frame and player the Cache contents belong to; a change in either makes the next Find
        /// recompute.
        /// </summary>
        private static int _cacheFrame = -1;
        private static Player _cachePlayer;
        /// <summary>
        /// Reused result list returned to callers, so its contents change on the next cache miss;
        /// callers must not hold it across frames or modify it.
        /// </summary>
        private static readonly List<Container> Cache = new List<Container>();
        /// <summary>
        /// Shared empty result for a null player, so callers can test Count without a null check.
        /// </summary>
        private static readonly List<Container> Empty = new List<Container>();

        /// <summary>
        /// A search centre and radius; a container counts as in range if it is within any one
        /// origin.
        /// </summary>
        private struct Origin
        {
            public Vector3 Pos;
            public float Range;
        }

        private static readonly List<Origin> Origins = new List<Origin>();

        private static readonly List<CraftingStation> Stations = new List<CraftingStation>();
        /// <summary>
        /// Reused by GetCoveringStations; a later call clears it, so read it before calling again.
        /// </summary>
        private static readonly List<CraftingStation> Covering = new List<CraftingStation>();

        /// <summary>The player's placement ghost (the piece being placed), read by reflection.</summary>
        public static GameObject GetPlacementGhost(Player player)
        {
            if (player == null)
                return null;

            // The field is looked up once and cached; if lookup fails it stays null and is retried
            // on each call, and the ghost reads as null.
            if (_fPlacementGhost == null)
                _fPlacementGhost = AccessTools.Field(typeof(Player), "m_placementGhost");

            return _fPlacementGhost?.GetValue(player) as GameObject;
        }

        /// <summary>The point build range is measured from: the active ghost, else the player.</summary>
        public static Vector3 GetBuildPoint(Player player)
        {
            var ghost = GetPlacementGhost(player);
            // An inactive ghost is left over from placement mode, so it is ignored and the
            // player's position is used instead.
            if (ghost != null && ghost.activeInHierarchy)
                return ghost.transform.position;
            // With no player the origin is returned so callers never receive a null position.
            return player != null ? player.transform.position : Vector3.zero;
        }

        private static FieldInfo _fPlacementGhost;
        private static FieldInfo _fAllStations;

        /// <summary>All built crafting stations, excluding null entries.</summary>
        public static List<CraftingStation> GetAllStations()
        {
            // The returned list is the shared Stations buffer and is rebuilt on every call, so
            // callers must not keep it.
            Stations.Clear();

            if (_fAllStations == null)
                _fAllStations = AccessTools.Field(typeof(CraftingStation), "m_allStations");

            if (_fAllStations != null)
            {
                // The field is static, hence GetValue(null); a missing field or non-list value
                // yields an empty result.
                var raw = _fAllStations.GetValue(null) as List<CraftingStation>;
                if (raw != null)
                {
                    for (var i = 0; i < raw.Count; i++)
                    {
                        var s = raw[i];
                        // Unity-null check drops stations destroyed but still listed.
                        if (s != null)
                            Stations.Add(s);
                    }
                }
            }

            return Stations;
        }

        /// <summary>
        /// Stations whose build range covers the point, measured horizontally.
        /// name=null covers all stations.
        /// </summary>
        public static List<CraftingStation> GetCoveringStations(Vector3 point, string name)
        {
            Covering.Clear();

            var all = GetAllStations();
            for (var i = 0; i < all.Count; i++)
            {
                var s = all[i];
                // A null or empty name matches any station; otherwise the name must match exactly.
                if (s == null || (!string.IsNullOrEmpty(name) && s.m_name != name))
                    continue;

                var range = s.GetStationBuildRange();
                var p = point;

                // Moving the point to the station's height makes the distance horizontal, so a
                // ghost above or below a bench still counts. For example, a station at (0,0,0)
                // with range 20 covers a point at (10,30,0).
                p.y = s.transform.position.y;
                // The boundary is strict: a point exactly at the build range is not covered.
                if (Vector3.Distance(s.transform.position, p) < range)
                    Covering.Add(s);
            }

            return Covering;
        }

        /// <summary>
        /// Like GetCoveringStations but stops at the first match and requires an exact name, so a
        /// null name matches nothing.
        /// </summary>
        public static bool IsStationCovering(Vector3 point, string name)
        {
            var all = GetAllStations();
            for (var i = 0; i < all.Count; i++)
            {
                var s = all[i];
                if (s == null || s.m_name != name)
                    continue;

                var range = s.GetStationBuildRange();
                var p = point;
                
                p.y = s.transform.position.y;
                if (Vector3.Distance(s.transform.position, p) < range)
                    return true;
            }

            return false;
        }

        private static void Rescan()
        {
            // FindObjects is costly, so the next scan is scheduled before running; containers
            // built within the 5 s window are missed until then.
            _nextScan = Time.time + 5f; // rescan existing containers at most every 5 s
            All.Clear();
            try
            {
                // FindObjectsByType is tried first; if it is unavailable or throws, the older
                // FindObjectsOfType below fills the list instead.
                foreach (var c in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
                    if (c != null)
                        All.Add(c);
            }
            catch
            {
                foreach (var c in UnityEngine.Object.FindObjectsOfType<Container>())
                    if (c != null)
                        All.Add(c);
            }
        }

        /// <summary>
        /// All containers within range of any origin — the player, the current crafting station
        /// and, while a placement ghost is active, the stations covering it. Station origins use
        /// the larger of the configured range and the station's build range.
        /// </summary>
        public static List<Container> Find(Player player)
        {
            if (player == null)
                return Empty;

            // Memoise for the current frame. On a cache miss we recompute and store state;
            // every later call this frame is a cheap hit with identical contents.
            if (player == _cachePlayer && Time.frameCount == _cacheFrame)
                return Cache;
            
            // The rescan runs before the cache fields are set, so All is current for this
            // computation.
            if (Time.time >= _nextScan)
                Rescan();

            Cache.Clear();
            _cacheFrame = Time.frameCount;
            _cachePlayer = player;

            // The range is clamped to at least 0.5 m, so a zero or negative setting still finds
            // containers next to the player.
            var range = Mathf.Max(0.5f, CraftFromContainersPlugin.Range.Value);
            var useStation = CraftFromContainersPlugin.UseStationBuildRange.Value;

            Origins.Clear();
            Origins.Add(new Origin { Pos = player.transform.position, Range = range });

            var station = player.GetCurrentCraftingStation();
            if (station != null && useStation)
                Origins.Add(new Origin { Pos = station.transform.position, Range = Mathf.Max(range, station.GetStationBuildRange()) });

            var ghost = GetPlacementGhost(player);
            if (ghost != null && ghost.activeInHierarchy && useStation)
            {
                var covering = GetCoveringStations(ghost.transform.position, null);
                for (var i = 0; i < covering.Count; i++)
                {
                    var s = covering[i];
                    // The current crafting station was already added above, so it is skipped here
                    // to avoid a duplicate origin.
                    if (s != null && s != station)
                        Origins.Add(new Origin { Pos = s.transform.position, Range = Mathf.Max(range, s.GetStationBuildRange()) });
                }
            }

            var playerId = player.GetPlayerID();
            for (var i = 0; i < All.Count; i++)
            {
                var c = All[i];
                if (c == null)
                    continue;
                
                if (c.GetInventory() == null)
                    continue; // replaced/destroyed inventory
                
                // Privacy is checked only when RequireAccess is on; otherwise private containers
                // of other players are also used.
                if (CraftFromContainersPlugin.RequireAccess.Value && !Accessible(c, playerId))
                    continue;
                
                var pos = c.transform.position;
                bool inRange = false;
                for (var j = 0; j < Origins.Count; j++)
                {
                    // Unlike station coverage, this is a full 3D distance and the boundary is
                    // inclusive.
                    if (Vector3.Distance(pos, Origins[j].Pos) <= Origins[j].Range)
                    {
                        inRange = true;
                        break;
                    }
                }
                
                if (inRange)
                    Cache.Add(c);
            }
            
            return Cache;
        }

        /// <summary>Public containers are anyone's; private ones only their builder's; others are not used.</summary>
        public static bool Accessible(Container c, long playerId)
        {
            // Privacy settings other than Public and Private, including any added later, deny
            // access.
            switch (c.m_privacy)
            {
                case Container.PrivacySetting.Public:
                    return true;
                case Container.PrivacySetting.Private:
                    // Own buildings only.
                    var p = c.GetComponent<Piece>();
                    // Only the piece's creator ID is compared; a container without a Piece
                    // component is treated as inaccessible.
                    return p != null && p.GetCreator() == playerId;
                default:
                    return false;
            }
        }

        /// <summary>Combined amount of a resource in the player's inventory and the container(s).</summary>
        public static int CountCombined(Player player, List<Container> containers, string name, int quality)
        {
            // The player's inventory is counted too, so the total is everything usable and not
            // just the containers' share.
            var total = player.GetInventory().CountItems(name, quality, true);
            for (var i = 0; i < containers.Count; i++)
            {
                var inv = containers[i].GetInventory();
                if (inv != null)
                    total += inv.CountItems(name, quality, true);
            }
            return total;
        }

        /// <summary>Max combined count over qualities 1..maxQuality.</summary>
        public static int MaxByQuality(Player player, List<Container> containers, string name, int maxQuality)
        {
            var best = 0;
            // Items are counted one quality at a time, so stacks of different qualities are never
            // pooled. For example, 3 at q1 and 2 at q2 give 3, not 5.
            for (var q = 1; q <= maxQuality; q++)
            {
                var count = CountCombined(player, containers, name, q);
                if (count > best)
                    best = count;
            }

            return best;
        }

        /// <summary>Remove from containers until satisfied; returns false on shortfall.</summary>
        public static bool TakeFromContainers(Player player, List<Container> containers, string name, int quality, int amount)
        {
            var remaining = amount;
            // Containers are drained in list order and the loop stops once the amount is met, so
            // earlier containers empty first.
            for (var i = 0; i < containers.Count && remaining > 0; i++)
            {
                var inv = containers[i].GetInventory();
                if (inv == null)
                    continue;
                var have = inv.CountItems(name, quality, true);
                // Containers without the item are skipped before Claim, so ownership is only taken
                // from containers that will change.
                if (have <= 0)
                    continue;
                var take = Mathf.Min(have, remaining);
                // Ownership is claimed before removal so the change is made by the owner; the
                // removal itself then follows immediately, without waiting.
                Claim(containers[i]);
                inv.RemoveItem(name, take, quality, true);
                remaining -= take;
            }

            // A shortfall still leaves partial removals in place; nothing is rolled back.
            return remaining <= 0;
        }

        /// <summary>Claim network ownership of the container before changing its inventory.</summary>
        public static void Claim(Container c)
        {
            try
            {
                // A missing or invalid ZNetView, or any exception, is swallowed so a failed claim
                // never aborts crafting.
                var zn = c.GetComponent<ZNetView>();
                if (zn != null && zn.IsValid() && !zn.IsOwner())
                    zn.ClaimOwnership();
            }
            catch
            {
            }
        }
    }
}
