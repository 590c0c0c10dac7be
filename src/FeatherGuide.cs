/*
 * Turns a Scout Report's stored list of finds into a spoken hint: ahead, behind, left or right.
 * Use parses the report's guide text into targets, picks the one nearest the player on the ground
 * plane, and spends one of the report's uses before naming the direction and a distance. The
 * remaining uses live as text in the item's m_customData, so they travel with the report.
 * TooltipLine reads the same data, so the count it shows matches what Use allows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace RavenScout
{
    // The raven's feather as a guide: using a report points it at the nearest thing the report
    // lists. A pointing direction only - no marker, no compass, no distance on the minimap.
    internal static class FeatherGuide
    {
        // Close enough to count as having arrived.
        private const float ArrivedDistance = 40f;

        public static void Use(Player player, ItemDrop.ItemData item)
        {
            // The checks run in this order so that a disabled guide, an empty report and a spent
            // feather each get their own message, and none of them costs a use.
            if (!Plugin.FeatherGuideOn.Value)
            {
                player.Message(MessageHud.MessageType.Center, "Read it in the tooltip");
                return;
            }
            var targets = Targets(item);
            if (targets.Count == 0)
            {
                player.Message(MessageHud.MessageType.Center, "This report has nothing for the feather to point to");
                return;
            }
            var left = UsesLeft(item);
            if (left <= 0)
            {
                player.Message(MessageHud.MessageType.Center,
                    "The feather has gone still - it can't show the way any more");
                return;
            }

            var from = player.transform.position;
            Target nearest = null;
            var nearestDist = float.MaxValue;
            // Nearest is judged by horizontal distance only; on a tie the earlier entry in the
            // stored list wins, because the comparison is strict.
            foreach (var t in targets)
            {
                var d = Scouting.DistanceXZ(from, t.Position);
                if (d < nearestDist)
                {
                    nearestDist = d;
                    nearest = t;
                }
            }

            // Arrival is checked before the count is lowered, so standing within 40 m of the
            // nearest find never spends a use.
            if (nearestDist < ArrivedDistance)
            {
                player.Message(MessageHud.MessageType.Center,
                    $"The feather trembles: {nearest.Label} is right here");
                return;
            }

            item.m_customData[ScoutReportItem.GuideUsesKey] = (left - 1).ToString();
            var toward = nearest.Position - from;
            toward.y = 0f;
            var forward = player.transform.forward;
            forward.y = 0f;
            // Both vectors were flattened so that height doesn't skew the angle. SignedAngle
            // around the up axis is positive for a clockwise turn seen from above, so 45 gives "to
            // your right", -45 gives "to your left" and 160 or -160 gives "behind you".
            var angle = UnityEngine.Vector3.SignedAngle(forward, toward, UnityEngine.Vector3.up);
            var way = Math.Abs(angle) <= 30f ? "ahead"
                : Math.Abs(angle) >= 150f ? "behind you"
                : angle > 0f ? "to your right" : "to your left";
            var remaining = left - 1;
            var spend = remaining == 0 ? "it goes still"
                : remaining == 1 ? "1 more time" : $"{remaining} more times";
            player.Message(MessageHud.MessageType.Center,
                $"The raven's feather points {way}, toward the {nearest.Label} ({Far(nearestDist)})  -  {spend}");
        }

        // The line a report's tooltip gets about its feather.
        public static string TooltipLine(ItemDrop.ItemData item)
        {
            // Returns empty in the two cases where Use refuses without touching the count, so a
            // report the feather can't use shows no feather line.
            if (!Plugin.FeatherGuideOn.Value || Targets(item).Count == 0) return "";
            var left = UsesLeft(item);
            return left <= 0
                ? "\n\n<color=grey>The feather has gone still.</color>"
                : $"\n\n<color=grey>Use it: the raven's feather points toward the nearest find " +
                  $"({left} use{(left == 1 ? "" : "s")} left).</color>";
        }

        // Distance wording: metres when reports are exact, otherwise in words.
        private static string Far(float metres)
        {
            // Outside Exact the distance bands are fixed: 500 m reads "not far", 1500 m "a good
            // walk" and 2500 m "far away".
            if (Plugin.ReportPrecision.Value == Plugin.Precision.Exact) return $"{UnityEngine.Mathf.RoundToInt(metres)} m";
            return metres < 150f ? "close" : metres < 700f ? "not far" : metres < 2000f ? "a good walk" : "far away";
        }

        /// <summary>
        /// A missing or unparsable count reads as 0, so such a report's feather is already still.
        /// </summary>
        private static int UsesLeft(ItemDrop.ItemData item) =>
            item.m_customData.TryGetValue(ScoutReportItem.GuideUsesKey, out var uses) && int.TryParse(uses, out var v) ? v : 0;

        // ----- Stored with the report: ravenscout_guide = "name|x|z;name|x|z"

        private class Target
        {
            public string Label;
            public UnityEngine.Vector3 Position;
        }

        private static List<Target> Targets(ItemDrop.ItemData item)
        {
            var all = new List<Target>();
            // Entries without exactly three fields, or with numbers that don't parse, are skipped
            // rather than failing the whole list. Invariant culture keeps a decimal point readable
            // whatever the player's locale. y is set to 0 because every use of a target ignores
            // height.
            if (!item.m_customData.TryGetValue(ScoutReportItem.GuideKey, out var data) || string.IsNullOrEmpty(data)) return all;
            foreach (var part in data.Split(';'))
            {
                var p = part.Split('|');
                if (p.Length != 3) continue;
                if (float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                    && float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var z))
                    all.Add(new Target { Label = p[0], Position = new UnityEngine.Vector3(x, 0f, z) });
            }
            return all;
        }
    }
}
