/*
 * Applies a trip's result to the local player's map. Apply first records the trip key in the
 * player's custom data so each result is used at most once. It then either sends messages only,
 * for no-map results, or reveals the straight route with repeated Minimap.Explore calls and pins
 * each finding. Reveal and AddPin are also called by ScoutLive during a flight, so a find already
 * pinned live is skipped later through AddPin's nearby-pin check. ClearFoodPins removes pins by
 * matching labels. Both private Minimap members are reached by reflection and may be null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RavenScout
{
    /// <summary>
    /// Draws a survey result onto the local player's minimap: the route from
    /// the roost out to the target is uncovered and the things the raven
    /// noticed become pins. Minimap.Explore is the game's own way to uncover
    /// the map, so the route really does light up on the map.
    /// Each sender's plan is applied at most once per player (keyed by the
    /// sender's raven trip) so repeated refreshes and rejoins don't pile up
    /// pins or spam messages.
    /// </summary>
    internal static class ScoutMap
    {
        /// <summary>
        /// The player's custom data entry holding recent trip keys joined with '|'.
        /// </summary>
        private const string AppliedKey = "RavenScout_applied";

        // how many raven trips to remember as already applied.
        private const int AppliedMemory = 300;
        // A find within this distance of an existing pin is treated as the
        // same place seen again.
        private const float SamePinDistance = 50f;

        // Minimap.Explore(Vector3, float) - private, found by reflection.
        private static readonly MethodInfo s_explore =
            AccessTools.Method(typeof(Minimap), "Explore", new[] { typeof(Vector3), typeof(float) });

        // Minimap.m_pins - every pin, private or not. Used to pick out this
        // mod's pins by label.
        private static readonly FieldInfo s_pins = AccessTools.Field(typeof(Minimap), "m_pins");

        /// <summary>Applies one result once, to this player's map. Returns
        /// false if already applied.</summary>
        public static bool Apply(TripResult result, bool quiet = false)
        {
            Player player = Player.m_localPlayer;
            Minimap map = Minimap.instance;
            if (result == null || !player || !map) return false;
            // Marking comes before anything is shown, so even a no-map result counts as applied
            // and a second Apply with the same key returns false.
            if (!MarkApplied(player, result.Key)) return false;

            // Where no map is to be lit up, the raven just delivers its
            // Scout Report.
            bool own = string.IsNullOrEmpty(result.Sender) || result.Sender == player.GetPlayerName();

            // Fall back rather than write an empty roost name.
            string roostName = string.IsNullOrEmpty(result.RoostName) ? "the roost" : result.RoostName;

            int seen = result.Findings.Count;
            // Example: 0 findings gives "nothing special spotted", 1 gives "1 thing spotted", 4
            // gives "4 things spotted".
            string spotted = seen == 1 ? "1 thing spotted"
                : seen == 0 ? "nothing special spotted" : $"{seen} things spotted";

            // Results not meant for the map, or any result in a no-map game, get messages and a
            // log line only.
            if (!result.ApplyMap || Game.m_noMap)
            {
                // Another player's report-only result is applied silently apart from the log.
                if (own && !quiet)
                {
                    player.Message(MessageHud.MessageType.Center, "Your scouting raven is back: " + spotted);
                    player.Message(MessageHud.MessageType.TopLeft, result.GaveReport
                        ? $"Your scouting raven brought a Scout Report to {roostName}"
                        : $"Your scouting raven is back - read its report at {roostName}");
                }
                Plugin.Log.LogInfo($"Trip result (no map): {result.Report}");
                return true;
            }

            // Reveals the whole route at once, including stretches the live flight already lit up.
            Reveal(map, result.From, result.Target, result.RevealRadius);

            // The route itself is not pinned - the map is lit along it instead.
            foreach (Finding f in result.Findings) AddPin(map, f);

            // Quiet applies, as used for catch-up, show no message at all.
            if (!quiet && own)
            {
                player.Message(MessageHud.MessageType.Center, "Your scouting raven is back: " + spotted);
                player.Message(MessageHud.MessageType.TopLeft, result.GaveReport
                    ? $"Your scouting raven is back - check your map and the Scout Report at {roostName}"
                    : "Your scouting raven is back - check your map");
            }
            else if (!quiet)
                player.Message(MessageHud.MessageType.Center,
                    $"{result.Sender}'s raven is back to {roostName}: {spotted} (on your map)");
            Plugin.Log.LogInfo($"Trip result applied: {result.Report}");
            return true;
        }

        /// <summary>Records the trip as applied; false if it already was.</summary>
        private static bool MarkApplied(Player player, string key)
        {
            // Without an entry existing stays null, and the ?? below turns it into an empty list.
            player.m_customData.TryGetValue(AppliedKey, out string existing);
            List<string> keys = (existing ?? "").Split('|').Where(k => k.Length > 0).ToList();
            if (keys.Contains(key)) return false;
            keys.Add(key);
            // Oldest keys go first: with 301 keys the first one recorded is dropped.
            if (keys.Count > AppliedMemory) keys.RemoveRange(0, keys.Count - AppliedMemory);
            player.m_customData[AppliedKey] = string.Join("|", keys);
            return true;
        }

        /// <summary>Steps Minimap.Explore along the route at half-radius spacing.</summary>
        public static void Reveal(Minimap map, Vector3 from, Vector3 to, float radius)
        {
            if (s_explore == null)
            {
                Plugin.Log.LogWarning("Minimap.Explore not found; can't reveal the route.");
                return;
            }
            // Radius is at least 10, so the step below never gets tiny.
            radius = Mathf.Max(10f, radius);
            float distance = Scouting.DistanceXZ(from, to);
            // Explore points are half a radius apart. Example: distance 100, radius 20 gives 10
            // steps and 11 points, both ends included. A zero-length route still makes 1 step,
            // exploring the start twice.
            int steps = Mathf.Max(1, Mathf.CeilToInt(distance / (radius * 0.5f)));
            for (int i = 0; i <= steps; i++)
                s_explore.Invoke(map, new object[] { Vector3.Lerp(from, to, (float)i / steps), radius });
        }

        /// <summary>Adds a pin unless an equivalent one is already within
        /// range. Food and ore pins carry the count when there's more than
        /// one - "Iron Scraps x12".</summary>
        public static bool AddPin(Minimap map, Finding f)
        {
            string label = f.Label ?? "";
            // Scouting.SamePinDistance decides the match distance for this kind of find, given 50
            // as the base.
            float same = Scouting.SamePinDistance(f.Type, SamePinDistance);
            // Only saved pins are compared, so the unsaved raven marker never blocks a find. If
            // m_pins can't be read, no duplicate check happens and the pin is always added.
            if (s_pins?.GetValue(map) is List<Minimap.PinData> pins &&
                pins.Any(p => p.m_save && IsPinFor(p.m_name, label) &&
                              Scouting.DistanceXZ(p.m_pos, f.Position) < same)) return false;

            // Only food and ore with a count above 1 get the "x12" suffix that IsPinFor also
            // matches.
            bool named = (f.Type == Finding.Kind.Food || f.Type == Finding.Kind.Ore) && f.Count > 1;
            map.AddPin(f.Position, PinFor(f.Type),
                named ? $"{label} x{f.Count}" : label, true, false);
            return true;
        }

        // True for a pin of this label, plain or count-stacked.
        private static bool IsPinFor(string pinName, string label) =>
            pinName == label || (pinName != null && pinName.StartsWith(label + " x", StringComparison.Ordinal));

        /// <summary>Removes every saved pin carrying one of the food labels
        /// (plain or count-stacked). Returns how many pins went.</summary>
        public static int ClearFoodPins()
        {
            Minimap map = Minimap.instance;
            // Nothing is removed when there is no minimap or m_pins can't be read.
            if (!map || !(s_pins?.GetValue(map) is List<Minimap.PinData> pins)) return 0;
            List<string> labels = Scouting.FoodLabels();
            List<Minimap.PinData> mine = pins
                .Where(p => p.m_save && labels.Any(l => IsPinFor(p.m_name, l))).ToList();
            // Matches are collected into a list first because RemovePin changes m_pins.
            foreach (Minimap.PinData p in mine) map.RemovePin(p);
            return mine.Count;
        }

        /// <summary>
        /// Finding kinds are mapped to the game's pin icons; unlisted kinds get Icon0.
        /// </summary>
        private static Minimap.PinType PinFor(Finding.Kind kind)
        {
            switch (kind)
            {
                case Finding.Kind.Boss: return Minimap.PinType.Boss;
                case Finding.Kind.Dungeon: return Minimap.PinType.Icon4;
                case Finding.Kind.Trader: return Minimap.PinType.Icon1;
                case Finding.Kind.Ore: return Minimap.PinType.Icon2;
                case Finding.Kind.Food: return Minimap.PinType.Icon3;
                default: return Minimap.PinType.Icon0;
            }
        }
    }
}
