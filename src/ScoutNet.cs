/*
 * Carries raven trips over the network. A client that launches a trip tells the server through
 * TripStarted, and the server's ServerTick checks watched roosts once a second. While a raven is
 * away, the server sends the survey plan to its sender; once it is back, the server sends the
 * result and has the roost's ZDO owner save the report. Saving sets the trip's Reported flag,
 * which stops further sends and lets the watch lapse. When findings are shared with everyone, the
 * result bytes are also stored on the roost and sent once to each newly connected player. Take-off
 * broadcasts let nearby players see the flight.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RavenScout
{
    /// <summary>
    /// The network round trip:
    ///  1. the game that launches a trip tells the server, which starts
    ///     watching that roost
    ///  2. while the raven is away, the server works out the trip and sends
    ///     the plan to its sender, whose map follows the flight live
    ///  3. once it's back, the server delivers the result - to everyone when
    ///     findings are shared, otherwise to the sender alone
    ///  4. the roost's owner stores the report on the roost's ZDO
    /// Other players close to a roost see the raven take off.
    /// </summary>
    internal static class ScoutNet
    {
        /// <summary>
        /// These names must match on every peer, since RPCs are registered and invoked by name.
        /// </summary>
        private const string RpcTripStarted = "RavenScout_TripStarted";
        private const string RpcResult = "RavenScout_Result";
        private const string RpcPlan = "RavenScout_Plan";
        private const string RpcMarkReported = "RavenScout_MarkReported";
        private const string RpcServerMark = "RavenScout_ServerMark";
        private const string RpcTakeOff = "RavenScout_TakeOff";
        private const string RpcCatchUp = "RavenScout_CatchUp";

        // Other players only see a take-off within this distance.
        private const float TakeOffViewDistance = 150f;
        private const float RetryMarkSeconds = 20f;   // server: retry an unconfirmed mark
        private const float WatchGraceSeconds = 30f;  // server: keep watching after the report

        private static bool Sharing => Plugin.ShareFindings.Value == Plugin.ShareMode.Everyone;

        /// <summary>
        /// Roost id to the time watching began; the grace period is counted from this time.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> s_watched = new Dictionary<ZDOID, float>();
        /// <summary>
        /// Trip key to when its result was last sent, used to pace resends until the report is
        /// saved.
        /// </summary>
        private static readonly Dictionary<string, float> s_reported = new Dictionary<string, float>();
        /// <summary>
        /// Keys whose survey threw, so each failure is logged only once.
        /// </summary>
        private static readonly HashSet<string> s_failed = new HashSet<string>();
        /// <summary>
        /// Trip key to the connection the plan went to, so a reconnecting sender with a new id gets
        /// it again.
        /// </summary>
        private static readonly Dictionary<string, long> s_planSent = new Dictionary<string, long>();
        /// <summary>
        /// Peer ids already sent the shared backlog since Register.
        /// </summary>
        private static readonly HashSet<long> s_caughtUp = new HashSet<long>();
        private static bool s_scannedWorld;

        private static float s_nextTick;

        public static void Register()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            // Without the RPC instance nothing is registered and the old state is kept.
            if (rpc == null) return;
            s_watched.Clear();
            s_reported.Clear();
            s_failed.Clear();
            s_planSent.Clear();
            s_caughtUp.Clear();
            s_scannedWorld = false;
            ScoutLive.Reset();
            rpc.Register<ZDOID>(RpcTripStarted, OnTripStarted);
            rpc.Register<ZPackage>(RpcResult, OnResult);
            rpc.Register<ZPackage>(RpcPlan, OnPlan);
            rpc.Register<ZDOID, ZPackage>(RpcMarkReported, OnMarkReported);
            rpc.Register<ZDOID, ZPackage>(RpcServerMark, OnServerMark);
            rpc.Register<Vector3, Vector3, ZPackage>(RpcTakeOff, OnTakeOff);
            rpc.Register<ZPackage>(RpcCatchUp, OnCatchUp);
        }

        /// <summary>A trip was just launched from this roost: the server
        /// starts watching it.</summary>
        public static void TripStarted(ZDOID roost)
        {
            ZRoutedRpc.instance?.InvokeRoutedRPC(RpcTripStarted, roost);
        }

        private static void OnTripStarted(long sender, ZDOID roost)
        {
            // Only the server records roosts; watching restarts from now if the roost was already
            // watched.
            if (Scouting.IsServer) s_watched[roost] = Time.time;
        }

        /// <summary>Server tick: catch new players up, then - per watched
        /// roost - offer plans and watch for returns.</summary>
        public static void ServerTick()
        {
            if (!Scouting.IsServer || Time.time < s_nextTick) return;
            s_nextTick = Time.time + 1f;

            // On the first tick after Register, every roost with an unreported trip is watched, so
            // trips launched before a restart are still finished.
            if (!s_scannedWorld)
            {
                s_scannedWorld = true;
                foreach (ZDO zdo in Scouting.GetAllRoostZdos())
                {
                    ScoutTrip trip = Scouting.ReadTrip(zdo);
                    if (trip != null && !trip.Reported) s_watched[zdo.m_uid] = Time.time;
                }
            }
            // Catch-up runs even when no roost is being watched.
            if (Sharing) CatchUpNewPlayers();
            if (s_watched.Count == 0) return;

            double now = Scouting.Now;
            // The entries are copied because watches are removed inside the loop.
            foreach (KeyValuePair<ZDOID, float> w in new List<KeyValuePair<ZDOID, float>>(s_watched))
            {
                ZDOID id = w.Key;
                ZDO zdo = ZDOMan.instance.GetZDO(id);
                ScoutTrip trip = zdo != null && zdo.IsValid() ? Scouting.ReadTrip(zdo) : null;
                if (trip == null || trip.Reported)
                {
                    // A roost with no trip, or a reported one, is dropped once 30 seconds have
                    // passed since watching began.
                    if (Time.time - w.Value > WatchGraceSeconds) s_watched.Remove(id);
                    continue;
                }
                string key = trip.Key(id);
                if (trip.IsAway(now))
                {
                    // send the plan to the sender so their map can follow the flight
                    if (Plugin.LiveTracking.Value && MapAllowed(trip)) SendPlanIfNeeded(trip, key);
                }
                else
                {
                    // Back. Retried now and then until the report is marked.
                    if (s_reported.TryGetValue(key, out float last) && Time.time - last < RetryMarkSeconds) continue;
                    // not shared: wait until the sender is around
                    if (!Sharing && PlayerConnection(trip.Sender) == 0) continue;
                    // The survey runs only after the retry and sender checks above, so a failing
                    // trip is tried at most every 20 seconds.
                    TripResult result = TrySurvey(trip, key);
                    // The time is stamped even when the survey failed, which sets the retry pace
                    // for both failures and unconfirmed reports.
                    s_reported[key] = Time.time; // retry pacing
                    if (result == null) continue;
                    // Shared results can't follow one sender's map setting, so they use the
                    // world-wide rule.
                    result.ApplyMap = Sharing ? SharedMapAllowed : MapAllowed(trip);
                    result.GaveReport = WantsReport(trip);
                    result.RoostName = Scouting.RoostName(zdo);
                    result.Sender = trip.Sender;
                    // A report-only result is sent only to its sender, even with sharing on.
                    bool toEveryone = Sharing && result.ApplyMap; // private maps stay private
                    Plugin.Log.LogInfo($"Raven back for {trip.Sender}: {result.Report} ({result.Findings.Count} findings, " +
                        $"map {(result.ApplyMap ? "yes" : "no")}, report item {(result.GaveReport ? "yes" : "no")}, " +
                        $"{(toEveryone ? "shared with everyone" : "private")})");
                    // The bytes are kept only for shared results, so only those are stored on the
                    // roost for later arrivals.
                    byte[] shared = null;
                    if (toEveryone)
                    {
                        ZPackage pkg = Scouting.Serialize(result);
                        shared = pkg.GetArray();
                        ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcResult, pkg);
                    }
                    else Send(trip.Sender, RpcResult, result);
                    // The result is sent again if the mark isn't saved within 20 seconds;
                    // MarkApplied on the receiving side drops the repeat.
                    MarkReported(zdo, key, result.Report, result.ReportText, result.GaveReport, result.Guide, shared);
                }
            }
        }

        /// <summary>Whether trips by this sender may light up a map: never
        /// when the world has no map or the mode is report-only; in automatic
        /// mode, only if the sender has a map.</summary>
        private static bool MapAllowed(ScoutTrip trip)
        {
            Plugin.NoMapBehaviour mode = Plugin.NoMapMode.Value;
            if (Scouting.WorldHasNoMap || mode == Plugin.NoMapBehaviour.ReportOnly) return false;
            // Example: in Auto mode a sender with no map gets false; in Both mode the sender's own
            // map setting is ignored.
            return mode != Plugin.NoMapBehaviour.Auto || !trip.SenderNoMap;
        }

        // A shared trip goes to everyone, so there's no single sender whose
        // map setting to honour - only the world and the mode count.
        private static bool SharedMapAllowed =>
            !Scouting.WorldHasNoMap && Plugin.NoMapMode.Value != Plugin.NoMapBehaviour.ReportOnly;

        // --------------------------------------------------------------
        // Catching up a new arrival: the roosts keep the shared results of
        // finished trips, and each player who connects gets them once, to
        // apply quietly to their own map.
        // --------------------------------------------------------------

        private static void CatchUpNewPlayers()
        {
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                // Peers still joining, with no name or character yet, are skipped and picked up on
                // a later tick.
                if (string.IsNullOrEmpty(peer.m_playerName) || peer.m_characterID.IsNone()) continue;
                if (!s_caughtUp.Add(peer.m_uid)) continue; // already greeted this visit
                List<byte[]> news = new List<byte[]>();
                // Every stored result from every roost is sent; the receiver's MarkApplied drops
                // those it already has.
                foreach (ZDO zdo in Scouting.GetAllRoostZdos()) news.AddRange(Scouting.ReadShared(zdo));
                if (news.Count == 0) continue;
                ZPackage pkg = new ZPackage();
                // Layout: a count, then each result as its own byte array, read back in the same
                // order by OnCatchUp.
                pkg.Write(news.Count);
                foreach (byte[] one in news) pkg.Write(one);
                Plugin.Log.LogInfo($"Sending {peer.m_playerName} {news.Count} shared raven trip(s) to catch up on");
                ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, RpcCatchUp, pkg);
            }
        }

        private static void OnCatchUp(long sender, ZPackage pkg)
        {
            int count = pkg.ReadInt();
            int applied = 0;
            for (int i = 0; i < count; i++)
            {
                TripResult r = Scouting.Deserialize(new ZPackage(pkg.ReadByteArray()));
                // Quiet apply, so only the single summary message below is shown.
                if (r != null && ScoutMap.Apply(r, quiet: true)) applied++;
            }
            if (applied > 0 && Player.m_localPlayer)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                    $"Ravens brought news while you were away: {applied} trip{(applied == 1 ? "" : "s")} on your map");
        }

        private static bool WantsReport(ScoutTrip trip)
        {
            Plugin.NoMapBehaviour mode = Plugin.NoMapMode.Value;
            // Example: in Both mode a report item is made even though the map is lit too.
            return Scouting.WorldHasNoMap || mode == Plugin.NoMapBehaviour.ReportOnly ||
                   mode == Plugin.NoMapBehaviour.Both || (mode == Plugin.NoMapBehaviour.Auto && trip.SenderNoMap);
        }

        private static void SendPlanIfNeeded(ScoutTrip trip, string key)
        {
            long connection = PlayerConnection(trip.Sender);
            // The plan goes once per connection; if the sender reconnects with a new id it is sent
            // again and ScoutLive.Track replaces the old flight.
            if (connection == 0 || (s_planSent.TryGetValue(key, out long sent) && sent == connection)) return;
            s_planSent[key] = connection;
            // The whole trip is surveyed up front, so the plan's findings and route are known
            // before the raven is back.
            TripResult plan = TrySurvey(trip, key);
            if (plan != null) Send(trip.Sender, RpcPlan, plan);
        }

        private static TripResult TrySurvey(ScoutTrip trip, string key)
        {
            try { return Scouting.Survey(trip, key); }
            catch (Exception e)
            {
                // Failure yields null, which callers treat as nothing to send this time.
                if (s_failed.Add(key)) Plugin.Log.LogError($"Couldn't work out what the raven saw: {e}");
                return null;
            }
        }

        /// <summary>The connection id of the player with this name (this
        /// could be the server's own player, whose id is the local session),
        /// or 0 when they're gone.</summary>
        private static long PlayerConnection(string playerName)
        {
            // The server's own player has no peer entry, so the local session id stands for it.
            if (Player.m_localPlayer && Player.m_localPlayer.GetPlayerName() == playerName) return ZDOMan.GetSessionID();
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                if (peer.m_playerName == playerName) return peer.m_uid;
            return 0;
        }

        /// <summary>Delivers a result by name: applied here if the named
        /// player is this game's own, and routed to that player's
        /// connection otherwise.</summary>
        private static void Send(string playerName, string rpc, TripResult result)
        {
            // The server's own player is handled locally; the peer loop below still runs for any
            // peer sharing the name.
            if (Player.m_localPlayer && Player.m_localPlayer.GetPlayerName() == playerName)
            {
                // The server's own player: handled here directly.
                if (rpc == RpcPlan) ScoutLive.Track(result);
                else { ScoutLive.Finish(result.Key); ScoutMap.Apply(result); }
            }
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                if (peer.m_playerName == playerName)
                    ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, rpc, Scouting.Serialize(result));
        }

        private static void OnPlan(long sender, ZPackage pkg)
        {
            TripResult result = Scouting.Deserialize(pkg);
            if (result != null) ScoutLive.Track(result);
        }

        private static void OnResult(long sender, ZPackage pkg)
        {
            TripResult result = Scouting.Deserialize(pkg);
            if (result == null) return;
            // The live flight is dropped before the result is applied, so its marker doesn't
            // linger.
            ScoutLive.Finish(result.Key);
            ScoutMap.Apply(result);
        }

        // The report is written by the ZDO's owner: routed there when that's
        // another peer, otherwise saved here.
        private static void MarkReported(ZDO zdo, string key, string report, string reportText, bool giveItem,
            string guide, byte[] shared)
        {
            // The field order here must match the reads in SaveReport.
            ZPackage pkg = new ZPackage();
            pkg.Write(key);
            pkg.Write(report ?? "");
            pkg.Write(reportText ?? "");
            pkg.Write(giveItem);
            pkg.Write(guide ?? "");
            // An empty array means nothing to share; SaveReport skips zero-length data.
            pkg.Write(shared ?? new byte[0]);
            long owner = zdo.GetOwner();
            // Routed only when the owner is another connected peer; with no owner, a local owner
            // or a disconnected one, the report is saved here.
            if (owner != 0 && owner != ZDOMan.GetSessionID() && ZNet.instance.GetPeer(owner) != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(owner, RpcMarkReported, zdo.m_uid, pkg);
            }
            else SaveReport(zdo, pkg);
        }

        private static void OnMarkReported(long sender, ZDOID id, ZPackage pkg)
        {
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            if (zdo is { } && zdo.IsOwner()) SaveReport(zdo, pkg);
            else
            {
                // The zdo changed hands before the mark arrived - ask the
                // server to apply it instead.
                pkg.SetPos(0);
                // The package is rewound and sent with no target peer, so it goes to the server,
                // and OnServerMark acts only there.
                ZRoutedRpc.instance.InvokeRoutedRPC(RpcServerMark, id, pkg);
            }
        }

        private static void OnServerMark(long sender, ZDOID id, ZPackage pkg)
        {
            if (!Scouting.IsServer) return;
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            if (zdo != null && zdo.IsValid()) SaveReport(zdo, pkg);
        }

        private static void SaveReport(ZDO zdo, ZPackage pkg)
        {
            // The package is rewound because it may already have been read or forwarded.
            pkg.SetPos(0);
            string key = pkg.ReadString();
            string report = pkg.ReadString();
            string text = pkg.ReadString();
            bool giveItem = pkg.ReadBool();
            string guide = pkg.ReadString();
            byte[] shared = pkg.ReadByteArray();
            ScoutTrip trip = Scouting.ReadTrip(zdo);
            // A differing key means the roost has started a newer trip; with Reported already set,
            // a repeated mark changes nothing.
            if (trip == null || trip.Key(zdo.m_uid) != key || trip.Reported) return; // stale mark
            // Setting Reported is what ends ServerTick's resends for this trip.
            trip.Reported = true;
            Scouting.WriteTrip(zdo, trip);
            zdo.Set(Scouting.ReportKey, report ?? "");
            // The report's day comes from the return time, not from when the mark arrived.
            int day = Scouting.Day(trip.ReturnAt);
            zdo.Set(Scouting.LastTextKey, text ?? "");
            zdo.Set(Scouting.LastDayKey, day);
            zdo.Set(Scouting.LastGuideKey, guide ?? "");
            // kept for players who connect later
            if (shared != null && shared.Length > 0) Scouting.AddShared(zdo, shared);
            // Report items are queued on the roost only when asked for and when there is text to
            // put on them.
            if (giveItem && !string.IsNullOrEmpty(text))
            {
                List<PendingReport> pending = Scouting.ReadPending(zdo);
                pending.Add(new PendingReport { Text = text, Roost = Scouting.RoostName(zdo), Day = day, Guide = guide ?? "" });
                Scouting.WritePending(zdo, pending);
            }
        }

        /// <summary>Tells every other game that a raven took off here, so
        /// players nearby can watch it go.</summary>
        public static void BroadcastTakeOff(Vector3 from, Vector3 to, float tripSeconds, float speed)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(tripSeconds);
            pkg.Write(speed);
            // Sent to every peer; receivers drop their own broadcast and any take-off too far
            // away.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcTakeOff, from, to, pkg);
        }

        private static void OnTakeOff(long sender, Vector3 from, Vector3 to, ZPackage pkg)
        {
            if (sender == ZDOMan.GetSessionID() || !Player.m_localPlayer) return;
            // Straight 3D distance from the take-off point, so players over 150 units away see
            // nothing.
            if (Vector3.Distance(Player.m_localPlayer.transform.position, from) > TakeOffViewDistance) return;
            float tripSeconds = pkg.ReadSingle();
            float speed = pkg.ReadSingle();
            RavenFlight.Launch(from, to, tripSeconds, speed);
        }
    }
}
