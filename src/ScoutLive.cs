/*
 * Follows raven flights on the local minimap using only the plan sent once at launch. Track turns
 * each finding into a fraction along the straight route, and Tick, called every frame but run four
 * times a second, works out each flight's progress from the current time between the plan's send
 * and return times. During the outward half of the trip, Tick reveals the route and pins finds as
 * the raven's reach passes them. During the return half, it only moves the marker back. Finish or
 * the expiry time drops a flight and its marker, and all flights share one dictionary keyed by
 * trip key.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
namespace RavenScout
{
    /// <summary>
    /// Watching the raven(s) go. A tracked flight keeps a marker on the client's
    /// minimap at wherever the raven is along the route right now, reveals the
    /// map as it crosses, and calls out each find the moment it goes by.
    /// All driven off the round-trip's own schedule, so nothing more needs to
    /// arrive over the network after the plan.
    /// </summary>
    internal static class ScoutLive
    {
        /// <summary>
        /// Per-trip state; Along and Pinned are parallel to Plan.Findings, one slot per finding.
        /// </summary>
        private class Flight
        {
            public TripResult Plan;
            public float[] Along;        // 0..1 along the route for each finding
            public bool[] Pinned;
            /// <summary>
            /// Tick explores only from this fraction up to the new reach, so each stretch is
            /// explored once.
            /// </summary>
            public float Revealed;       // how much of the route is on the map, 0..1
            public Minimap.PinData Marker;
        }
        /// <summary>
        /// Keyed by trip key, so tracking the same trip again replaces its entry instead of adding
        /// a second flight.
        /// </summary>
        private static readonly Dictionary<string, Flight> s_flights = new Dictionary<string, Flight>();

        // Minimap.m_pinUpdateRequired - set after moving the marker so the
        // pins are redrawn at its new position.
        private static readonly FieldInfo s_pinUpdateRequired =
            AccessTools.Field(typeof(Minimap), "m_pinUpdateRequired");

        private const float TickSeconds = 0.25f;

        // Even a borked flight must not pin up a marker forever.
        private const float ForgetAfterReturnSeconds = 60f;

        // More finds than this in one tick are announced as a count only.
        private const int MessagesPerTick = 3;

        /// <summary>
        /// One throttle shared by all flights, so every tracked flight updates on the same tick.
        /// </summary>
        private static float s_nextTick;
        private static Sprite s_feather;

        // --------------------------------------------------------------
        // Flight list
        // --------------------------------------------------------------

        public static void Reset() { s_flights.Clear(); }

        /// <summary>Follow this round trip. Several flights can be tracked
        /// at once, keyed by the trip's key.</summary>
        public static void Track(TripResult plan)
        {
            // The old flight's marker is removed first, otherwise its pin would stay on the map
            // with nothing left to move or remove it.
            if (s_flights.TryGetValue(plan.Key, out Flight old)) RemoveMarker(old);
            Flight flight = new Flight
                { Plan = plan, Along = new float[plan.Findings.Count], Pinned = new bool[plan.Findings.Count] };
            for (int i = 0; i < plan.Findings.Count; i++)
                flight.Along[i] = Along(plan.Findings[i].Position, plan.From, plan.Target);
            s_flights[plan.Key] = flight;
            Plugin.Log.LogInfo($"Tracking raven live: {plan.Findings.Count} finding(s) on the way");
        }

        public static void Finish(string key)
        {
            if (s_flights.TryGetValue(key, out Flight flight))
            {
                RemoveMarker(flight);
                s_flights.Remove(key);
            }
        }

        // A finding's position along the route: the dot product of its
        // offset from the start with the route direction, over the route's
        // squared length, clamped to 0..1.
        private static float Along(Vector3 p, Vector3 from, Vector3 to)
        {
            Vector2 route = new Vector2(to.x - from.x, to.z - from.z);
            Vector2 rel = new Vector2(p.x - from.x, p.z - from.z);
            // Example: route (0,0) to (100,0), finding at (30,20): dot is 3000, squared length
            // 10000, giving 0.3. Points behind the start clamp to 0 and past the target to 1. A
            // route under 0.1 units long returns 0 rather than dividing by almost nothing.
            return route.sqrMagnitude < 0.01f ? 0f :
                Mathf.Clamp01(Vector2.Dot(rel, route) / route.sqrMagnitude);
        }

        // --------------------------------------------------------------
        // Ticking - called every frame, throttled here
        // --------------------------------------------------------------

        public static void Tick()
        {
            // The next tick time is set before the map and player checks, so a skipped tick still
            // waits the full quarter second.
            if (s_flights.Count == 0 || Time.time < s_nextTick) return;
            s_nextTick = Time.time + TickSeconds;

            Minimap map = Minimap.instance;
            Player player = Player.m_localPlayer;
            if (!map || !player || !Scouting.IsActive) return;
            double now = Scouting.Now;

            // The keys are copied because Finish removes entries from the dictionary inside this
            // loop.
            foreach (string key in new List<string>(s_flights.Keys))
            {
                Flight flight = s_flights[key];
                TripResult plan = flight.Plan;
                // A flight is forgotten once it is a minute past its return time, even if no
                // result ever arrived.
                if (now > plan.ReturnAt + ForgetAfterReturnSeconds) { Finish(key); continue; }
                // In a no-map game the flight stays tracked but nothing is revealed, pinned or
                // shown.
                if (Game.m_noMap) { RemoveMarker(flight); continue; }

                // Progress over the whole round trip; Math.Max keeps a zero or negative duration
                // from dividing by zero. Example: sent at 100, back at 300, now 150 gives 0.25.
                float progress = Mathf.Clamp01((float)((now - plan.SentAt) / Math.Max(1, plan.ReturnAt - plan.SentAt)));
                // The outward half is stretched to 0..1: progress 0.25 gives reach 0.5, and from
                // progress 0.5 onward reach stays 1.
                float reach = Mathf.Clamp01(progress * 2f);

                // Reveal the route - and only the route - as the raven covers it.
                if (reach > flight.Revealed)
                {
                    ScoutMap.Reveal(map,
                        Vector3.Lerp(plan.From, plan.Target, flight.Revealed),
                        Vector3.Lerp(plan.From, plan.Target, reach),
                        plan.RevealRadius);
                    flight.Revealed = reach;
                }

                // Announce each find once the raven has gone by it.
                List<string> spotted = new List<string>();
                for (int i = 0; i < plan.Findings.Count; i++)
                {
                    // A find counts as passed once the reach meets its fraction along the route.
                    if (flight.Pinned[i] || flight.Along[i] > reach) continue;
                    flight.Pinned[i] = true;
                    // It is marked pinned even when AddPin refuses it as a duplicate, so it is
                    // neither retried nor announced.
                    if (ScoutMap.AddPin(map, plan.Findings[i])) spotted.Add(plan.Findings[i].Label);
                }
                if (spotted.Count > 0 && Plugin.LiveMessages.Value)
                    player.Message(MessageHud.MessageType.Center, spotted.Count <= MessagesPerTick
                        ? "Your raven spotted: " + string.Join(", ", spotted)
                        : $"Your raven spotted {spotted.Count} things (see map)");

                // On the way back the marker runs from target to start: progress 0.75 puts it
                // halfway home.
                Vector3 ravenAt = progress < 0.5f
                    ? Vector3.Lerp(plan.From, plan.Target, reach)
                    : Vector3.Lerp(plan.Target, plan.From, (progress - 0.5f) * 2f);
                // At progress 1 the marker goes, though the flight stays tracked until Finish or
                // expiry.
                MoveMarker(map, flight, ravenAt, progress < 1f && Plugin.ShowRavenOnMap.Value);
            }
        }

        // --------------------------------------------------------------
        // The raven's marker - one pin object per flight, repositioned each
        // quarter of a second. Saved:false keeps it out of the world save.
        // --------------------------------------------------------------

        private static void MoveMarker(Minimap map, Flight flight, Vector3 position, bool show)
        {
            if (!show) { RemoveMarker(flight); return; }
            // The pin is created once per flight; later ticks only move it.
            if (flight.Marker == null)
            {
                flight.Marker = map.AddPin(position, Minimap.PinType.Icon3, "", false, false);
                Sprite icon = FeatherIcon();
                if (icon) flight.Marker.m_icon = icon;
            }
            flight.Marker.m_pos = position;
            // If the field wasn't found, the marker still moves but no redraw is requested.
            s_pinUpdateRequired?.SetValue(map, true);
        }

        private static void RemoveMarker(Flight flight)
        {
            // Marker is cleared even when the minimap is gone, so a later MoveMarker makes a fresh
            // pin.
            if (flight.Marker != null && Minimap.instance) Minimap.instance.RemovePin(flight.Marker);
            flight.Marker = null;
        }

        // The game's own Feathers icon for the marker, fetched once from the
        // feather's prefab.
        private static Sprite FeatherIcon()
        {
            // Looked up only while nothing is cached; if ObjectDB isn't ready, the marker keeps
            // its default icon and the lookup is tried again next time.
            if (!s_feather && ObjectDB.instance)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab("Feathers");
                ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
                s_feather = drop ? drop.m_itemData.GetIcon() : null;
            }
            return s_feather;
        }
    }
}
