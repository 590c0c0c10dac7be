using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace RavenScout
{
    // The scouting rules, pure apart from reading the world. No RPCs in here.
    internal static class Scouting
    {
        public const string TripKey = "ravenscout_trip";
        public const string ReportKey = "ravenscout_report";
        public const string NameKey = "ravenscout_name";
        public const string PendingKey = "ravenscout_pending";
        public const string LastTextKey = "ravenscout_lasttext";
        public const string LastDayKey = "ravenscout_lastday";
        public const string LastGuideKey = "ravenscout_lastguide";
        public const string SharedKey = "ravenscout_shared";

        public const int SharedHistory = 10;

        /// <summary>
        /// A leading int equal to this marks the versioned pending layout with a guide string per
        /// entry; any other leading int is read as the entry count of the older layout without
        /// guides. A count can't be negative, so -2 never collides with one.
        /// </summary>
        private const int PendingVersionMarker = -2;

        public const string DefaultRoostName = "Raven Roost";

        // v2 added the sender's report guide. v3 added the roost tier.
        private const int TripVersion = 3;
        private const int ResultVersion = 4;

        // The edge of the world; flights are shortened to stay within it.
        private const float WorldRadius = 10000f;

        // Finds a report's feather guide can point to, at most.
        private const int GuideTargets = 8;

        // Merges patches this close, so a ruin and its chest are one pin
        // rather than two.
        private const float ClusterDistance = 60f;

        // Places the game knows the names of but we decided not to pin, reported once each.
        private static readonly HashSet<string> s_reportedUnknownLocations = new HashSet<string>();

        // ZDOMan's per-sector object index. Internal and unstable between versions, but it
        // spares a survey of every ore and plant in the world, so miss it and you just pay
        // the slower way.
        private static readonly FieldInfo s_objectsBySector = AccessTools.Field(typeof(ZDOMan), "m_objectsBySector");

        // Warnings per config value, so broken boxes are reported once rather than on every scouting.
        private static readonly HashSet<string> s_checkedNames = new HashSet<string>();

        // One parsed search rule: a prefab name and the text to pin it with.
        private class NameRule
        {
            public readonly Finding.Kind Kind;
            public readonly Dictionary<string, string> Names;

            public NameRule(Finding.Kind kind, string names) { Kind = kind; Names = ParseNames(names); }
        }

        // A food plant the game scatters singly rather than grouping. The count is how
        // many it takes to call it a patch and pin one at the middle.
        private class ObjectRule
        {
            public Finding.Kind Kind;
            public string Label;
            public int MinCount;
        }

        public static bool IsActive => ZNet.instance && ZDOMan.instance != null && ZRoutedRpc.instance != null;
        public static bool IsServer => ZNet.instance && ZNet.instance.IsServer();
        public static double Now => ZNet.instance.GetTimeSeconds();

        public static int Day(double time) => EnvMan.instance ? EnvMan.instance.GetDay(time) : 0;

        // The Raven Roost piece's trip state, or null if there is none.
        public static ScoutTrip ReadTrip(ZDO zdo)
        {
            byte[] data = zdo?.GetByteArray(TripKey);
            if (data == null || data.Length == 0) return null;
            var pkg = new ZPackage(data);
            int version = pkg.ReadInt();
            // Version 0, negative or newer than this build is refused rather than misread, since
            // later fields would shift.
            if (version < 1 || version > TripVersion)
            {
                Plugin.Log.LogWarning($"Unknown trip version {version}; ignoring.");
                return null;
            }
            var trip = new ScoutTrip
            {
                SentAt = pkg.ReadDouble(),
                ReturnAt = pkg.ReadDouble(),
                From = pkg.ReadVector3(),
                Target = pkg.ReadVector3(),
                Sender = pkg.ReadString(),
                Meal = pkg.ReadSingle(),
                Reported = pkg.ReadBool(),
            };
            // Fields added in later versions are read only when present; older trips keep the
            // defaults, which means tier 0 and a sender with a map.
            if (version >= 2) trip.SenderNoMap = pkg.ReadBool();
            if (version >= 3) trip.Tier = pkg.ReadInt();
            return trip;
        }

        public static void WriteTrip(ZDO zdo, ScoutTrip trip)
        {
            var pkg = new ZPackage();
            // Always written at the newest version with every field, so ReadTrip must keep
            // accepting all older versions for roosts saved earlier.
            pkg.Write(TripVersion);
            pkg.Write(trip.SentAt);
            pkg.Write(trip.ReturnAt);
            pkg.Write(trip.From);
            pkg.Write(trip.Target);
            pkg.Write(trip.Sender ?? "");
            pkg.Write(trip.Meal);
            pkg.Write(trip.Reported);
            pkg.Write(trip.SenderNoMap);
            pkg.Write(trip.Tier);
            zdo.Set(TripKey, pkg.GetArray());
        }

        public static string RoostName(ZDO zdo)
        {
            string name = zdo?.GetString(NameKey);
            return string.IsNullOrEmpty(name) ? DefaultRoostName : name;
        }

        public static List<PendingReport> ReadPending(ZDO zdo)
        {
            var list = new List<PendingReport>();
            byte[] data = zdo?.GetByteArray(PendingKey);
            if (data == null || data.Length == 0) return list;
            var pkg = new ZPackage(data);
            int first = pkg.ReadInt();
            // Old records start directly with the count, so the first int decides which layout
            // follows.
            bool versioned = first == PendingVersionMarker;
            int count = versioned ? pkg.ReadInt() : first;
            for (int i = 0; i < count; i++)
            {
                var pending = new PendingReport { Text = pkg.ReadString(), Roost = pkg.ReadString(), Day = pkg.ReadInt() };
                if (versioned) pending.Guide = pkg.ReadString();
                list.Add(pending);
            }
            return list;
        }

        public static void WritePending(ZDO zdo, List<PendingReport> list)
        {
            var pkg = new ZPackage();
            // Always writes the versioned layout, so a record read in the old form is upgraded on
            // its next save.
            pkg.Write(PendingVersionMarker);
            pkg.Write(list.Count);
            foreach (var p in list) { pkg.Write(p.Text ?? ""); pkg.Write(p.Roost ?? ""); pkg.Write(p.Day); pkg.Write(p.Guide ?? ""); }
            zdo.Set(PendingKey, pkg.GetArray());
        }

        // --- The record of everything brought home ---------------------------------------------

        // The serialised results the roosts have shared with this world, oldest first, capped at
        // SharedHistory. A caller writing the record must treat this as load-all, trim-one-end,
        // save-all, and do it on the main thread, since there is no locking around it.
        public static List<byte[]> ReadShared(ZDO zdo)
        {
            var list = new List<byte[]>();
            byte[] data = zdo?.GetByteArray(SharedKey);
            if (data == null || data.Length == 0) return list;
            var pkg = new ZPackage(data);
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++) list.Add(pkg.ReadByteArray());
            return list;
        }

        public static void AddShared(ZDO zdo, byte[] result)
        {
            var list = ReadShared(zdo);
            list.Add(result);
            // Drops the oldest entries from the front so at most SharedHistory remain; with 10
            // stored and one added, entry 0 goes.
            if (list.Count > SharedHistory) list.RemoveRange(0, list.Count - SharedHistory);
            var pkg = new ZPackage();
            pkg.Write(list.Count);
            foreach (var item in list) pkg.Write(item);
            zdo.Set(SharedKey, pkg.GetArray());
        }

        public static bool WorldHasNoMap => ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoMap);

        // Every valid roost piece in the world.
        public static List<ZDO> GetAllRoostZdos()
        {
            var list = new List<ZDO>();
            var state = 0;
            // The iterative call returns false until it has walked every roost, filling the list a
            // batch at a time; the loop body stays empty on purpose.
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(Plugin.RoostPrefabName, list, ref state))
            {
            }

            // Entries can be null or already destroyed by the time the walk finishes.
            list.RemoveAll(z => z == null || !z.IsValid());
            return list;
        }

        public static float DistanceXZ(Vector3 a, Vector3 b) => Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z));

        public static float RangeFor(float meal) => Mathf.Max(Plugin.MinDistance.Value, Plugin.BaseRange.Value * meal);

        // Out and back, times the configured pace.
        public static float TripSeconds(float distance, float meal) =>
            Mathf.Max(Plugin.MinTripSeconds.Value, 2f * distance / 100f * Plugin.SecondsPer100m.Value / Mathf.Max(0.05f, meal));

        public static Vector3 TargetPoint(Vector3 from, float degrees, float distance)
        {
            float radians = degrees * Mathf.Deg2Rad;
            // Degrees are a compass heading: 0 is +z (north), 90 is +x (east), matching Heading
            // below.
            var direction = new Vector3(Mathf.Sin(radians), 0f, Mathf.Cos(radians));
            var point = from + direction * distance;

            // Ravens don't get back from the edge of the world.
            int guard = 0;
            // Pulls the target back 50 m at a time until it is inside WorldRadius. The guard caps
            // this at 400 steps, 20 km, and distance stops at zero, so a roost already outside the
            // edge ends at the roost.
            while (guard++ < 400 && new Vector2(point.x, point.z).magnitude > WorldRadius && distance > 0f)
            {
                distance = Mathf.Max(0f, distance - 50f);
                point = from + direction * distance;
            }
            // The target keeps the roost's height; only x and z matter to the route.
            point.y = from.y;
            return point;
        }

        public static string CompassName(float degrees)
        {
            string[] names = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
            // Each name covers 45 degrees centred on its heading; 350 rounds to 8, and % 8 wraps
            // it back to N.
            return names[Mathf.RoundToInt(Mathf.Repeat(degrees, 360f) / 45f) % 8];
        }

        public static float Heading(Vector3 from, Vector3 to) => Mathf.Repeat(Mathf.Atan2(to.x - from.x, to.z - from.z) * Mathf.Rad2Deg, 360f);

        public static string FormatDuration(double seconds)
        {
            if (seconds < 0) seconds = 0;
            // Rounds up so a trip with 0.2 s left shows 0:01 rather than 0:00. 3725 s reads "1h
            // 02m".
            int s = Mathf.CeilToInt((float)seconds);
            return s < 3600 ? $"{s / 60}:{s % 60:00}" : $"{s / 3600}h {s % 3600 / 60:00}m";
        }

        public static string FormatDistance(float metres) => metres >= 1000f ? $"{metres / 1000f:0.0} km" : $"{Mathf.RoundToInt(metres)} m";

        // --- Surveying -------------------------------------------------------------------------

        private static float DistanceToRoute(Vector3 p, Vector3 a, Vector3 b)
        {
            var ap = new Vector2(p.x - a.x, p.z - a.z);
            var ab = new Vector2(b.x - a.x, b.z - a.z);
            // Projects onto the segment and clamps to its ends, so points past either end measure
            // to the nearest end. A route shorter than 0.1 m is treated as a point.
            float t = ab.sqrMagnitude < 0.01f ? 0f : Mathf.Clamp01(Vector2.Dot(ap, ab) / ab.sqrMagnitude);
            return (ap - ab * t).magnitude;
        }

        /// <summary>What is worth pinning along a trip: named places from the location
        /// list, and ore and food patches from the objects the sectors
        /// already hold.</summary>
        public static TripResult Survey(ScoutTrip trip, string key)
        {
            var result = new TripResult
            {
                Key = key,
                SentAt = trip.SentAt,
                ReturnAt = trip.ReturnAt,
                From = trip.From,
                Target = trip.Target,
                RevealRadius = Plugin.RevealRadius.Value * RoostTiers.Get(trip.Tier).SightMultiplier,
            };
            float radius = Mathf.Max(0f, Plugin.SpotRadius.Value * RoostTiers.Get(trip.Tier).SightMultiplier);
            FindPlaces(trip, radius, result.Findings);
            bool wildLand = FindObjects(trip, radius, result.Findings);
            result.Report = Report(trip, result.Findings, wildLand);
            result.ReportText = ScoutWords.Write(trip, result.Findings, wildLand);
            result.Guide = GuideFor(result.Findings);
            return result;
        }

        /// <summary>The pins the flight had for the sender's reader, encoded for the way home.</summary>
        public static string GuideFor(List<Finding> findings)
        {
            var order = new[] { Finding.Kind.Boss, Finding.Kind.Dungeon, Finding.Kind.Trader, Finding.Kind.Other, Finding.Kind.Ore, Finding.Kind.Food };
            // OrderBy is stable, so within a kind the findings keep their survey order; only the
            // first GuideTargets survive.
            var chosen = findings.OrderBy(f => Array.IndexOf(order, f.Type)).Take(GuideTargets);
            // Each pin is label|x|z, pins joined by ';', with invariant culture so a decimal comma
            // never appears. A pin at x 120.34 reads "Label|120.3|...".
            return string.Join(";", chosen.Select(f => $"{GuideLabel(f)}|{f.Position.x.ToString("0.#", CultureInfo.InvariantCulture)}|{f.Position.z.ToString("0.#", CultureInfo.InvariantCulture)}"));
        }

        // A `;` inside a label would split the pair the receiving roost builds its pins from.
        private static string GuideLabel(Finding f) => (f.Label ?? "").Replace("|", "/").Replace(";", ",");

        private static void FindPlaces(ScoutTrip trip, float radius, List<Finding> findings)
        {
            var rules = new List<NameRule>();
            if (Plugin.SpotDungeons.Value) rules.Add(new NameRule(Finding.Kind.Dungeon, Plugin.DungeonNames.Value));
            if (Plugin.SpotBosses.Value) rules.Add(new NameRule(Finding.Kind.Boss, Plugin.BossNames.Value));
            if (Plugin.SpotTraders.Value) rules.Add(new NameRule(Finding.Kind.Trader, Plugin.TraderNames.Value));
            if (Plugin.SpotOther.Value) rules.Add(new NameRule(Finding.Kind.Other, Plugin.OtherNames.Value));
            if (rules.Count == 0 || !ZoneSystem.instance) return;

            var unknown = new HashSet<string>();
            foreach (ZoneSystem.LocationInstance inst in ZoneSystem.instance.GetLocationList())
            {
                if (inst.m_location == null || DistanceToRoute(inst.m_position, trip.From, trip.Target) > radius) continue;

                // Prefers the prefab's own name, then the stored name, then empty; an empty prefab
                // matches no rule and lands in the unknown set.
                string prefab = inst.m_location.m_prefab.Name ?? inst.m_location.m_prefabName ?? "";
                if (!Match(rules, prefab, out Finding.Kind kind, out string label)) { unknown.Add(prefab); continue; }

                findings.Add(new Finding { Type = kind, Label = label, Position = inst.m_position });
            }

            // The shared set makes each unmatched prefab logged once per session, across all
            // scoutings.
            var noticed = unknown.Where(n => s_reportedUnknownLocations.Add(n)).OrderBy(n => n).ToList();
            if (noticed.Count > 0) Plugin.Log.LogInfo("Raven flew past places it doesn't pin: " + string.Join(", ", noticed));
        }

        // The longest matching prefab wins, so "Swamp1_Hut" and "Swamp1" can have different names.
        private static bool Match(List<NameRule> rules, string prefab, out Finding.Kind kind, out string label)
        {
            kind = Finding.Kind.Other;
            label = null;
            int best = -1;
            foreach (NameRule rule in rules)
                foreach (KeyValuePair<string, string> name in rule.Names)
                    if (name.Key.Length > best && prefab.StartsWith(name.Key, StringComparison.OrdinalIgnoreCase))
                    {
                        best = name.Key.Length;
                        kind = rule.Kind;
                        label = name.Value;
                    }
            return label != null;
        }

        // Ore lodes and food are not locations: they are single objects scattered in the
        // world. This reads them out of the sectors the flight crossed.
        //
        // Returns whether any of the land crossed was wild and unvisited, because such
        // sectors hold no objects yet and the report should say so.
        private static bool FindObjects(ScoutTrip trip, float radius, List<Finding> findings)
        {
            var rules = new Dictionary<int, ObjectRule>();
            if (RoostTiers.SpotsOre(trip.Tier)) AddObjectRules(rules, Finding.Kind.Ore, Plugin.OreNames.Value, nameof(Plugin.OreNames));
            if (RoostTiers.SpotsFood(trip.Tier)) AddObjectRules(rules, Finding.Kind.Food, Plugin.FoodNames.Value, nameof(Plugin.FoodNames));
            if (rules.Count == 0) return false;

            var things = new List<Finding>();
            // Food near anything a player built is taken to be their own planting and
            // is not pinned.
            var builtSectors = new HashSet<uint>();
            bool wildLand = false;
            var perSector = s_objectsBySector?.GetValue(ZDOMan.instance) as List<ZDO>[];
            if (perSector != null)
            {
                // Only the sectors along the flight, not all of the world's.
                // The walk is spaced so no sector can be stepped over.
                var seen = new HashSet<uint>();
                float metres = DistanceXZ(trip.From, trip.Target);
                // Samples every 32 m and checks a ring of zones around each, so a zone the route
                // clips is never skipped between samples.
                int steps = Mathf.Max(1, Mathf.CeilToInt(metres / 32f));
                // The ring widens with the sighting radius: 64 m of radius adds a zone each way,
                // plus one for the edge.
                int ring = Mathf.CeilToInt(radius / 64f) + 1;
                for (int i = 0; i <= steps; i++)
                {
                    Vector2s zone = ZoneSystem.GetZone(Vector3.Lerp(trip.From, trip.Target, (float)i / steps));
                    for (int dy = -ring; dy <= ring; dy++)
                        for (int dx = -ring; dx <= ring; dx++)
                        {
                            uint sector = ZoneSystem.SectorToIndex(zone.x + dx, zone.y + dy).Sector;
                            // Index 0 and indexes past the array are skipped, and each sector is
                            // read once even though neighbouring samples share rings.
                            if (sector == 0 || sector >= (uint)perSector.Length || !seen.Add(sector)) continue;
                            List<ZDO> objects = perSector[sector];
                            // An empty list is a sector Valheim never loaded, so whether this
                            // centre one is wild or tame is not known, only that it was crossed.
                            if (objects == null || objects.Count == 0) { if (dx == 0 && dy == 0) wildLand = true; continue; }
                            foreach (ZDO z in objects)
                            {
                                // A player's own object, not terrain or generated content.
                                if (z.GetLong(ZDOVars.s_creator, 0L) != 0) builtSectors.Add(sector);
                                AddObject(z, rules, trip, radius, things);
                            }
                        }
                }
            }
            else
            {
                // Valheim moved this, and a reflection miss isn't worth losing the feature
                // for.
                Plugin.Log.LogWarning("Couldn't read the world's object list; searching every ore and plant instead.");
                foreach (string prefab in AllNames())
                {
                    var all = new List<ZDO>();
                    int state = 0;
                    // Same empty-bodied iterative walk as GetAllRoostZdos, once per configured
                    // prefab.
                    while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, all, ref state)) { }
                    foreach (ZDO z in all) AddObject(z, rules, trip, radius, things);
                }
            }

            // Built sectors are only known on the sector path; on the fallback the set stays empty
            // and no food is dropped.
            things.RemoveAll(f => f.Type == Finding.Kind.Food && NearBuilt(f.Position, builtSectors));

            findings.AddRange(things.Where(f => GroupingFor(f.Type) == Plugin.PinGrouping.Each));

            // Clusters count the matched things; a cluster smaller than its rule's minimum
            // is not a patch.
            var patches = new List<Finding>();
            foreach (Finding cluster in Cluster(things.Where(f => GroupingFor(f.Type) != Plugin.PinGrouping.Each).ToList(), ClusterDistance))
            {
                ObjectRule rule = rules.Values.FirstOrDefault(r => r.Kind == cluster.Type && r.Label == cluster.Label);
                // Things whose label matches no rule, or clusters at or above the minimum, are
                // kept; with "Raspberry:3", a cluster of 2 bushes is dropped.
                if (rule == null || cluster.Count >= rule.MinCount) patches.Add(cluster);
            }
            findings.AddRange(patches.Where(p => GroupingFor(p.Type) == Plugin.PinGrouping.Patch));

            // Area grouping merges nearby patches of the same thing into one pin.
            findings.AddRange(Spread(patches.Where(p => GroupingFor(p.Type) == Plugin.PinGrouping.Area).ToList()));

            return wildLand;
        }

        public static Plugin.PinGrouping GroupingFor(Finding.Kind kind)
        {
            if (kind == Finding.Kind.Food) return Plugin.FoodPinGrouping.Value;
            return Plugin.OrePinGrouping.Value;
        }

        // The distance that counts as the same pin, for removing a scouting's own. Patch pins
        // use a wider distance, Each pins stay close to exact, and Area pins use their spacing.
        public static float SamePinDistance(Finding.Kind kind, float placeDistance)
        {
            // Places keep the caller's distance whatever the grouping setting.
            if (kind != Finding.Kind.Food && kind != Finding.Kind.Ore) return placeDistance;
            switch (GroupingFor(kind))
            {
                case Plugin.PinGrouping.Patch: return 30f;
                case Plugin.PinGrouping.Each: return 2f;
                default: return Mathf.Max(placeDistance, kind == Finding.Kind.Food ? Plugin.FoodPinSpacing.Value : Plugin.OrePinSpacing.Value);
            }
        }

        // Largest patches first; a patch within the pin spacing of a kept one of the same
        // label is folded into it.
        private static List<Finding> Spread(List<Finding> patches)
        {
            var kept = new List<Finding>();
            foreach (var patch in patches.OrderByDescending(p => p.Count))
            {
                float spacing = patch.Type == Finding.Kind.Food ? Plugin.FoodPinSpacing.Value : Plugin.OrePinSpacing.Value;
                var near = kept.FirstOrDefault(k => k.Label == patch.Label && DistanceXZ(k.Position, patch.Position) < spacing);
                // The folded patch adds its count to the kept one but its position is not moved.
                if (near != null) near.Count += patch.Count;
                else kept.Add(patch);
            }
            return kept;
        }

        private static void AddObject(ZDO zdo, Dictionary<int, ObjectRule> rules, ScoutTrip trip, float radius, List<Finding> found)
        {
            // Rules are keyed by the prefab name's stable hash, the same value GetPrefab returns.
            if (!rules.TryGetValue(zdo.GetPrefab(), out ObjectRule rule)) return;
            if (DistanceToRoute(zdo.GetPosition(), trip.From, trip.Target) > radius) return;
            // A plant that has already been picked is no food.
            if (rule.Kind == Finding.Kind.Food && zdo.GetBool(ZDOVars.s_picked)) return;
            found.Add(new Finding { Type = rule.Kind, Label = rule.Label, Position = zdo.GetPosition() });
        }

        private static bool NearBuilt(Vector3 position, HashSet<uint> builtSectors)
        {
            if (builtSectors.Count == 0) return false;
            Vector2s zone = ZoneSystem.GetZone(position);
            for (int dy = -1; dy <= 1; dy++)
                for (int dx = -1; dx <= 1; dx++)
                    if (builtSectors.Contains(ZoneSystem.SectorToIndex(zone.x + dx, zone.y + dy).Sector)) return true;
            return false;
        }

        public static List<string> FoodLabels()
        {
            var rules = new Dictionary<int, ObjectRule>();
            AddObjectRules(rules, Finding.Kind.Food, Plugin.FoodNames.Value, nameof(Plugin.FoodNames));
            return rules.Values.Select(r => r.Label).Distinct().ToList();
        }

        // Only for the slower object searches.
        private static IEnumerable<string> AllNames() => ParseNames(Plugin.OreNames.Value).Keys.Concat(ParseNames(Plugin.FoodNames.Value).Keys).Distinct();

        // ParseNames takes the second section of a value as the pin's name. For ore and food a
        // trailing ":number" on that name is the minimum count for a patch. The number comes
        // off the name.
        private static void AddObjectRules(Dictionary<int, ObjectRule> rules, Finding.Kind kind, string text, string setting)
        {
            Dictionary<string, string> names = ParseNames(text);
            foreach (KeyValuePair<string, string> name in names)
            {
                string label = name.Value;
                int minimum = 1;
                int colon = label.LastIndexOf(':');
                // colon > 0 keeps a label that starts with ':' intact; a non-number after the
                // colon leaves the whole text as the label and the minimum at 1.
                if (colon > 0 && int.TryParse(label.Substring(colon + 1).Trim(), out int typed))
                {
                    label = label.Substring(0, colon).Trim();
                    // Zero or negative minimums become 1.
                    minimum = Mathf.Max(1, typed);
                }
                // Two names with the same hash would overwrite each other; the later one wins.
                rules[name.Key.GetStableHashCode()] = new ObjectRule { Kind = kind, Label = label, MinCount = minimum };
            }
            CheckNames(names.Keys, setting);
        }

        private static List<Finding> Cluster(List<Finding> things, float distance)
        {
            var patches = new List<Finding>();
            foreach (Finding thing in things)
            {
                Finding patch = patches.FirstOrDefault(p => p.Label == thing.Label && DistanceXZ(p.Position, thing.Position) < distance);
                if (patch == null) patches.Add(thing);
                else { patch.Position = (patch.Position * patch.Count + thing.Position) / (patch.Count + 1); patch.Count += 1; }
            }
            return patches;
        }

        // A name that matches nothing in the game finds nothing. Warned once per setting per
        // session.
        private static void CheckNames(IEnumerable<string> names, string setting)
        {
            // Skipped while no scene exists, and then the setting isn't marked, so it is checked
            // on a later call.
            if (!ZNetScene.instance || !s_checkedNames.Add(setting)) return;
            var missing = names.Where(n => !ZNetScene.instance.GetPrefab(n)).ToList();
            if (missing.Count > 0) Plugin.Log.LogWarning(setting + " lists objects this game doesn't have: " + string.Join(", ", missing));
        }

        // "Swamp1_Hut=Hut, InfestedMine": comma-separated entries of prefab=label, where the
        // label defaults to the prefab itself.
        public static Dictionary<string, string> ParseNames(string text)
        {
            var names = new Dictionary<string, string>();
            foreach (string entry in (text ?? "").Split(','))
            {
                string[] parts = entry.Split('=');
                string prefab = parts[0].Trim();
                if (prefab.Length == 0) continue;
                // Only text before the second '=' counts; an empty label falls back to the prefab.
                // A repeated prefab keeps its last entry.
                names[prefab] = parts.Length > 1 && parts[1].Trim().Length > 0 ? parts[1].Trim() : prefab;
            }
            return names;
        }

        public static string Report(ScoutTrip trip, List<Finding> findings, bool wildLand)
        {
            var sb = new StringBuilder();
            float heading = Heading(trip.From, trip.Target);
            sb.Append($"Day {Day(trip.ReturnAt)}: flew {FormatDistance(trip.Distance)} {CompassName(heading)}");
            var biomes = BiomesAlong(trip.From, trip.Target);
            if (biomes.Count > 0) sb.Append(" over " + string.Join(", ", biomes));
            sb.Append('.');

            var places = Summary(findings.Where(f => !IsOpenWorld(f.Type)));
            var ores = Summary(findings.Where(f => f.Type == Finding.Kind.Ore));
            var food = Summary(findings.Where(f => f.Type == Finding.Kind.Food));
            if (places.Count == 0 && ores.Count == 0 && food.Count == 0) sb.Append(" Nothing special spotted.");
            if (places.Count > 0) sb.Append(" Spotted: " + string.Join(", ", places) + ".");
            if (ores.Count > 0) sb.Append(" Ore: " + string.Join(", ", ores) + ".");
            if (food.Count > 0) sb.Append(" Food: " + string.Join(", ", food) + ".");
            if (wildLand)
            {
                // Only when looking for them too.
                if (Plugin.SpotOres.Value || Plugin.SpotFood.Value) sb.Append(" Some land was wild and unvisited, so its ore and plants can't be seen yet.");
            }
            return sb.ToString();
        }

        // "Cliffside Cave", or "3 x Ruins" when one spotting turned up several of a kind.
        private static List<string> Summary(IEnumerable<Finding> findings) =>
            findings.GroupBy(f => f.Label).Select(g => g.Count() == 1 ? g.Key : $"{g.Count()} x {g.Key}").ToList();

        private static bool IsOpenWorld(Finding.Kind kind) => kind == Finding.Kind.Ore || kind == Finding.Kind.Food;

        // The biomes under the route, sampled every 50 m, in the order first crossed.
        private static List<string> BiomesAlong(Vector3 from, Vector3 to)
        {
            var biomes = new List<string>();
            if (WorldGenerator.instance == null) return biomes;
            // Always samples both ends, so a zero-length flight still names the roost's biome.
            int samples = Mathf.Max(1, Mathf.CeilToInt(DistanceXZ(from, to) / 50f));
            for (int i = 0; i <= samples; i++)
            {
                Vector3 p = Vector3.Lerp(from, to, (float)i / samples);
                string name = BiomeName(WorldGenerator.instance.GetBiome(p.x, p.z));
                // Unnamed biomes are left out; each name appears once, at its first crossing.
                if (name != null && !biomes.Contains(name)) biomes.Add(name);
            }
            return biomes;
        }

        /// <summary>The biomes' display names.</summary>
        private static string BiomeName(Heightmap.Biome biome)
        {
            switch (biome)
            {
                case Heightmap.Biome.Meadows: return "Meadows";
                case Heightmap.Biome.BlackForest: return "Black Forest";
                case Heightmap.Biome.Swamp: return "Swamp";
                case Heightmap.Biome.Mountain: return "Mountains";
                case Heightmap.Biome.Plains: return "Plains";
                case Heightmap.Biome.Ocean: return "Ocean";
                case Heightmap.Biome.Mistlands: return "Mistlands";
                case Heightmap.Biome.AshLands: return "Ashlands";
                case Heightmap.Biome.DeepNorth: return "Deep North";
                default: return null;
            }
        }

        // --- The packet -------------------------------------------------------------------------

        public static ZPackage Serialize(TripResult r)
        {
            var pkg = new ZPackage();
            pkg.Write(ResultVersion);
            pkg.Write(r.Key ?? "");
            pkg.Write(r.SentAt);
            pkg.Write(r.ReturnAt);
            pkg.Write(r.From);
            pkg.Write(r.Target);
            pkg.Write(r.RevealRadius);
            pkg.Write(r.Report ?? "");
            pkg.Write(r.ApplyMap);
            pkg.Write(r.GaveReport);
            pkg.Write(r.RoostName ?? "");
            pkg.Write(r.Sender ?? "");
            pkg.Write(r.Findings.Count);
            foreach (Finding f in r.Findings)
            {
                pkg.Write((int)f.Type);
                pkg.Write(f.Label ?? "");
                pkg.Write(f.Position);
                pkg.Write(f.Count);
            }
            return pkg;
        }

        public static TripResult Deserialize(ZPackage pkg)
        {
            pkg.SetPos(0);
            // Any other version returns null rather than guessing at the layout; sender and
            // receiver must agree on ResultVersion exactly.
            if (pkg.ReadInt() != ResultVersion) return null;
            var r = new TripResult
            {
                Key = pkg.ReadString(),
                SentAt = pkg.ReadDouble(),
                ReturnAt = pkg.ReadDouble(),
                From = pkg.ReadVector3(),
                Target = pkg.ReadVector3(),
                RevealRadius = pkg.ReadSingle(),
                Report = pkg.ReadString(),
                ApplyMap = pkg.ReadBool(),
                GaveReport = pkg.ReadBool(),
                RoostName = pkg.ReadString(),
                Sender = pkg.ReadString(),
            };
            int count = pkg.ReadInt();
            // Fields are read in the exact order Serialize writes them; adding a field means
            // bumping ResultVersion on both sides.
            for (int i = 0; i < count; i++) r.Findings.Add(new Finding { Type = (Finding.Kind)pkg.ReadInt(), Label = pkg.ReadString(), Position = pkg.ReadVector3(), Count = pkg.ReadInt() });
            return r;
        }
    }
}
