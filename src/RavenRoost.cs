/*
 * Runs a raven roost whose state lives in the networked ZDO: tier, current trip, name, meals,
 * today's trip count and reports waiting to be delivered. Send checks ownership, whether the raven
 * is away, the daily limit and hunger, then works out target and flight time from heading,
 * distance, the next meal and the tier. It writes the trip, eats one meal, counts the trip and
 * starts the takeoff visual locally and by broadcast. Two repeating timers set up in Awake keep
 * the perched bird shown or hidden and move waiting reports into the box. Hover text is built from
 * the same computed properties Send uses, so the numbers shown match what is spent.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace RavenScout
{
    /// <summary>
    /// A box that houses a raven: choose a heading and a distance, and the bird goes. While
    /// it's out it can't be sent again; reports waiting for this roost are put into the box
    /// as items when there is room.
    /// </summary>
    public class RavenRoost : MonoBehaviour, TextReceiver
    {
        /// <summary>
        /// Stored as "day:count", such as "12:3"; TripsToday reads anything malformed or from
        /// another day as zero, so the count resets each day without a write.
        /// </summary>
        private const string TripsLogKey = "ravenscout_trips";

        // How near a player must be to see the bird's return acted out.
        private const float LandingViewDistance = 80f;
        // Trips whose landing has already been shown here, so each is shown once.
        private static readonly HashSet<string> s_landingsShown = new HashSet<string>();

        private ZNetView _nview;
        private Container _container;

        public float Heading { get; private set; }                      // degrees, 0 = north
        public float Distance { get; private set; } = 1000f;            // metres

        /// <summary>
        /// The timers start only when a network view with a ZDO exists. UpdateSeat runs every 0.5 s
        /// and DeliverReports every 2 s after a 1 s delay.
        /// </summary>
        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _container = GetComponent<Container>();
            if (!_nview || _nview.GetZDO() == null) return;

            InvokeRepeating(nameof(UpdateSeat), 0.5f, 0.5f);
            InvokeRepeating(nameof(DeliverReports), 1f, 2f);
            RoostTiers.ValidateItems();
        }

        /// <summary>
        /// A missing ZDO reads as tier 0, and a stored value outside 0..Max is clamped, so 9 with
        /// Max 3 reads as 3.
        /// </summary>
        public int TierIndex => Zdo == null ? 0 : Mathf.Clamp(Zdo.GetInt(RoostTiers.TierKey, 0), 0, RoostTiers.Max);

        internal RoostTier Tier => RoostTiers.Get(TierIndex);

        /// <summary>
        /// Null at the top tier, which makes Upgrade return without doing anything.
        /// </summary>
        internal RoostTier NextTier => TierIndex < RoostTiers.Max ? RoostTiers.Get(TierIndex + 1) : null;

        public void Upgrade(Player player)
        {
            var next = NextTier;
            // Ownership is settled before payment, so a refused claim costs nothing; the tier is
            // written only after TryPay succeeds.
            if (Zdo == null || player == null || next == null || !EnsureOwner(player)) return;
            if (!Costs.TryPay(player, next.Requirements())) return;

            Zdo.Set(RoostTiers.TierKey, next.Index);
            player.Message(MessageHud.MessageType.Center,
                $"Upgraded to {next.Name}: range x{next.RangeMultiplier:0.##}, speed x{next.SpeedMultiplier:0.##}");
            Plugin.Log.LogInfo($"'{RoostName}' upgraded to {next.Name}");
        }

        /// <summary>
        /// Null whenever the view is missing or invalid; almost every member checks this first and
        /// falls back to a default.
        /// </summary>
        private ZDO Zdo => (!_nview || !_nview.IsValid()) ? null : _nview.GetZDO();

        internal ScoutTrip Trip => Zdo == null ? null : Scouting.ReadTrip(Zdo);

        /// <summary>
        /// Counts as away only while scouting is active and the trip's IsAway holds at the current
        /// time.
        /// </summary>
        public bool IsAway => Trip is { } trip && Scouting.IsActive && trip.IsAway(Scouting.Now);

        public string LastReport => Zdo?.GetString(Scouting.ReportKey, "") ?? "";

        public string RoostName => Zdo == null ? Scouting.DefaultRoostName : Scouting.RoostName(Zdo);

        // The text-receiver interface, used for naming the roost.
        public string GetText() => Zdo?.GetString(Scouting.NameKey, "") ?? "";
        public void SetText(string text)
        {
            // Renaming needs ownership by the local player; a null text is stored as an empty
            // name, and other text is trimmed.
            if (Zdo == null || !EnsureOwner(Player.m_localPlayer)) return;
            Zdo.Set(Scouting.NameKey, (text ?? "").Trim());
        }

        public bool HasReportToCopy => Zdo != null
            && !string.IsNullOrEmpty(Zdo.GetString(Scouting.LastTextKey, ""));

        public void CopyReport(Player player)
        {
            // Does nothing at all, with no message, when report sharing is turned off in the
            // config.
            if (Zdo == null || !player || !Plugin.ShareReports.Value) return;

            string body = Zdo.GetString(Scouting.LastTextKey, "");
            if (string.IsNullOrEmpty(body))
            {
                player.Message(MessageHud.MessageType.Center, "No report to copy yet - send the raven first");
                return;
            }

            var copy = ScoutReportItem.Create(body, RoostName,
                                              Zdo.GetInt(Scouting.LastDayKey, 0),
                                              Zdo.GetString(Scouting.LastGuideKey, ""));
            var bag = player.GetInventory();
            // Bag space is checked before the copy cost is taken, so a full bag never charges the
            // player.
            if (copy == null || !bag.CanAddItem(copy))
            {
                player.Message(MessageHud.MessageType.Center, "Your bag is full");
                return;
            }

            if (!Costs.TryPay(player, Costs.Parse(Plugin.CopyCost.Value))) return;

            bag.AddItem(copy);
            player.Message(MessageHud.MessageType.Center, "A copy of the report is in your bag");
        }

        /// <summary>Reports waiting until the box has room for them.</summary>
        public int PendingReports => Zdo == null ? 0 : Scouting.ReadPending(Zdo).Count;

        private void DeliverReports()
        {
            // Only the owner delivers, so two clients never both add the same report to the box.
            if (Zdo == null || !_nview.IsOwner() || !Scouting.IsActive
                || _container.GetInventory() == null) return;

            var pending = Scouting.ReadPending(Zdo);
            if (pending.Count == 0) return;

            var inv = _container.GetInventory();
            var stuck = new List<PendingReport>();
            foreach (var report in pending)
            {
                var item = ScoutReportItem.Create(report.Text, report.Roost, report.Day, report.Guide);
                // A report that cannot be built or does not fit stays in the stuck list, in its
                // original order; the others go into the box.
                if (item == null || !inv.CanAddItem(item) || !inv.AddItem(item))
                    stuck.Add(report);
            }

            // The list is rewritten only when at least one report was delivered, which avoids a
            // ZDO write every two seconds while the box stays full.
            if (stuck.Count != pending.Count) Scouting.WritePending(Zdo, stuck);
        }

        /// <summary>
        /// Rounds to a whole degree and wraps into 0..360, so -90.4 becomes -90 and then 270.
        /// </summary>
        public void SetHeading(float degrees) => Heading = Mathf.Repeat(Mathf.Round(degrees), 360f);

        /// <summary>
        /// Snaps to 50 m steps, then clamps between MinDistance and MaxRange, raising the upper
        /// bound to the minimum if the range is shorter. For example, 1234 becomes 1250, then 1000
        /// if MaxRange is 1000.
        /// </summary>
        public void SetDistance(float metres) => Distance = Mathf.Clamp(
            Mathf.Round(metres / 50f) * 50f, Plugin.MinDistance.Value, Mathf.Max(Plugin.MinDistance.Value, MaxRange));

        /// <summary>How far the next meal will carry the raven, tier upgrades applied.</summary>
        public float MaxRange => Scouting.RangeFor(NextMealSpeed * Tier.RangeMultiplier);

        /// <summary>How fast the next meal will carry it, tier upgrades applied.</summary>
        public float FlightSpeed => NextMealSpeed * Tier.SpeedMultiplier;

        /// <summary>
        /// Clamps the stored Distance again because MaxRange can shrink after it was set, for
        /// example once the best meal has been eaten.
        /// </summary>
        public float PlannedDistance =>
            Mathf.Clamp(Distance, Plugin.MinDistance.Value, Mathf.Max(Plugin.MinDistance.Value, MaxRange));

        public Vector3 PlannedTarget =>
            Scouting.TargetPoint(transform.position, Heading, PlannedDistance);

        /// <summary>
        /// Time comes from the horizontal distance to the actual target point, which can differ
        /// from PlannedDistance.
        /// </summary>
        public float PlannedSeconds =>
            Scouting.TripSeconds(Scouting.DistanceXZ(transform.position, PlannedTarget), FlightSpeed);

        // --- Food ------------------------------------------------------------------

        public List<float> Meals => Zdo == null ? new List<float>() : RavenFood.ReadMeals(Zdo);

        public float NextMealSpeed
        {
            get
            {
                // With food turned off the speed is 1. Otherwise it is the first stored meal, the
                // fastest, since ReadMeals sorts in descending order. A hungry raven gets the
                // configured hungry speed, never less than 0.05.
                if (!Plugin.UseFood.Value) return 1f;
                var meals = Meals;
                return meals.Count > 0 ? meals[0] : Mathf.Max(0.05f, Plugin.HungrySpeed.Value);
            }
        }

        public bool IsHungry => Plugin.UseFood.Value && Meals.Count == 0;
        /// <summary>
        /// A hungry raven is refused only under the Refuse setting; under any other setting it
        /// flies at the hungry speed.
        /// </summary>
        public bool RefusesToFly => IsHungry && Plugin.Hungry.Value == Plugin.HungryBehaviour.Refuse;

        public string MealsStatus
        {
            get
            {
                if (!Plugin.UseFood.Value) return "";
                var meals = Meals;
                if (meals.Count > 0)
                    return $"Meals: {meals.Count}/{Mathf.Max(1, Plugin.MaxMeals.Value)} (next {RavenFood.FormatSpeed(meals[0])})";
                return RefusesToFly
                    ? "<color=#ff6060>Hungry - won't fly until fed</color>"
                    : $"<color=#ff9a40>Hungry - flies short and slow ({RavenFood.FormatSpeed(NextMealSpeed)})</color>";
            }
        }

        /// <summary>Feeding from the E prompt or straight from the hotbar.</summary>
        public bool Feed(Player player, ItemDrop.ItemData item)
        {
            if (Zdo == null || !player) return false;
            float speed = RavenFood.SpeedFor(item);
            if (speed <= 0f) return false;
            // Returns false only for non-food or a roost without a ZDO. Once the item counts as
            // food it returns true, even when ownership, a full stockpile or failed removal stops
            // the meal.
            if (!EnsureOwner(player)) return true;

            var meals = Meals;
            int max = Mathf.Max(1, Plugin.MaxMeals.Value);
            if (meals.Count >= max)
            {
                player.Message(MessageHud.MessageType.Center, "The raven is full");
                return true;
            }

            // The item is removed before the meal is recorded, so a failed removal adds nothing.
            if (!player.GetInventory().RemoveOneItem(item)) return true;

            meals.Add(speed);
            // WriteMeals re-sorts, so the new meal takes its place by speed: [2.0, 1.4] plus 1.8
            // becomes [2.0, 1.8, 1.4].
            RavenFood.WriteMeals(Zdo, meals);
            player.Message(MessageHud.MessageType.Center,
                Localization.instance.Localize($"The raven ate {item.m_shared.m_name} " +
                $"({RavenFood.FormatSpeed(speed)}: {Scouting.FormatDistance(Scouting.RangeFor(speed * Tier.RangeMultiplier))} range) - {meals.Count}/{max} meals"));
            return true;
        }

        /// <summary>One meal from the best thing the player is carrying.</summary>
        public void FeedBest(Player player)
        {
            // BestFood picks the non-equipped item with the highest speed, taking the first of
            // equal speeds.
            var best = RavenFood.BestFood(player.GetInventory());
            if (best == null)
            {
                player.Message(MessageHud.MessageType.Center, "You have nothing the raven will eat");
                return;
            }

            Feed(player, best);
        }

        // --- The day's sorties -----------------------------------------------------

        public static bool TripsLimited => Plugin.MaxTripsPerDay.Value > 0;

        /// <summary>Sorties flown today from this roost.</summary>
        public int TripsToday
        {
            get
            {
                // On day 12, "12:3" gives 3; on day 13 the same value gives 0.
                string[] parts = (Zdo?.GetString(TripsLogKey, "") ?? "").Split(':');
                return parts.Length == 2 && int.TryParse(parts[0], out int day)
                    && int.TryParse(parts[1], out int n) && day == Scouting.Day(Scouting.Now)
                    ? n : 0;
            }
        }

        /// <summary>
        /// Without a limit this is int.MaxValue, so checks such as TripsLeft &gt; 0 always pass.
        /// </summary>
        public int TripsLeft => TripsLimited ? Mathf.Max(0, Plugin.MaxTripsPerDay.Value - TripsToday)
                                             : int.MaxValue;

        public string TripsStatus
        {
            get
            {
                if (!TripsLimited) return "";
                int max = Plugin.MaxTripsPerDay.Value;
                return TripsLeft > 0 ? $"Trips today: {TripsToday}/{max}"
                                     : $"<color=#ff6060>Tired ({max}/{max} today) - flies again tomorrow</color>";
            }
        }

        /// <summary>Takes ownership of the roost if nobody else is using it.</summary>
        private bool EnsureOwner(Player player)
        {
            if (Zdo == null) return false;
            // An owner returns at once. Otherwise ownership is claimed only if the container is
            // not open and the ZDO's in-use flag is zero.
            if (_nview.IsOwner()) return true;

            if (!_container.IsInUse() && Zdo.GetInt(ZDOVars.s_inUse, 0) == 0) _nview.ClaimOwnership();
            if (!_nview.IsOwner())
            {
                if (player) player.Message(MessageHud.MessageType.Center, "Someone else is using this roost");
                return false;
            }

            return true;
        }

        public void Send(Player player)
        {
            // Nothing is written or spent unless every check passes. The checks run in order:
            // ownership, raven away, daily limit, then hunger.
            if (Zdo == null || !player || !Scouting.IsActive || !EnsureOwner(player)) return;

            double now = Scouting.Now;
            var existing = Trip;
            // A trip still in progress gets only a message with its remaining time.
            if (existing != null && existing.IsAway(now))
            {
                player.Message(MessageHud.MessageType.Center,
                    "The raven is still out scouting - back in " + Scouting.FormatDuration(existing.ReturnAt - now));
                return;
            }

            if (TripsLimited && TripsLeft <= 0)
            {
                player.Message(MessageHud.MessageType.Center, "The raven is tired - it rests until tomorrow");
                return;
            }

            if (RefusesToFly)
            {
                player.Message(MessageHud.MessageType.Center, "Your raven is hungry - feed it first");
                return;
            }

            // What gets spent, how far it's going, how long it'll take - all from the same
            // numbers the hover text just showed, so nothing can surprise the player.
            float meal = NextMealSpeed;
            // The meal speed is kept in meal for the trip record; speed adds the tier's multiplier
            // and is used for timing and the visual.
            float speed = FlightSpeed;
            var target = PlannedTarget;
            float distance = Scouting.DistanceXZ(transform.position, target);

            // A target that ends up under half the minimum distance away is refused; with a 500 m
            // minimum, anything below 250 m.
            if (distance < Plugin.MinDistance.Value * 0.5f)
            {
                player.Message(MessageHud.MessageType.Center, "That way is the edge of the world");
                return;
            }

            float seconds = Scouting.TripSeconds(distance, speed);
            var trip = new ScoutTrip
            {
                SentAt = now,
                ReturnAt = now + seconds,
                From = transform.position,
                Target = target,
                Sender = player.GetPlayerName(),
                Meal = meal,
                SenderNoMap = Game.m_noMap,
                Tier = TierIndex
            };

            // The trip is written and announced before the meal and the trip count are spent.
            Scouting.WriteTrip(Zdo, trip);
            ScoutNet.TripStarted(Zdo.m_uid);

            // The meal is eaten once the sortie is under way.
            var meals = Meals;
            if (Plugin.UseFood.Value && meals.Count > 0)
            {
                // Index 0 is the fastest meal, the same one NextMealSpeed gave for this trip.
                meals.RemoveAt(0);
                RavenFood.WriteMeals(Zdo, meals);
            }

            // Every sortie sent counts toward today's limit.
            if (TripsLimited) Zdo.Set(TripsLogKey, $"{Scouting.Day(now)}:{TripsToday + 1}");

            // Launch shortens or lengthens the visual itself (0.8 of the trip, kept within its own
            // limits) and ignores the returned length here.
            RavenFlight.Launch(SeatPosition, target, seconds, speed);       // this end; others get the trip
            ScoutNet.BroadcastTakeOff(SeatPosition, target, seconds, speed);
            // Called at once so the perched bird disappears now rather than at the next
            // half-second tick.
            UpdateSeat();

            string heading = Scouting.CompassName(Scouting.Heading(transform.position, target));
            player.Message(MessageHud.MessageType.Center,
                $"Raven flies {Scouting.FormatDistance(distance)} {heading} - back in {Scouting.FormatDuration(seconds)}");

            Plugin.Log.LogInfo($"Scout sent {distance:0} m {heading} ({Heading:0} deg) from {transform.position}, meal {RavenFood.FormatSpeed(meal)}, {seconds:0} s");
        }

        /// <summary>
        /// Looks only for a direct child of that name; SeatPosition uses 1.5 units above the roost
        /// when there is none.
        /// </summary>
        private Transform SeatedRaven => transform.Find("RavenScout_PerchedRaven");  // one per roost

        public Vector3 SeatPosition
        {
            get
            {
                var seat = SeatedRaven;
                return seat ? seat.position : transform.position + Vector3.up * 1.5f;
            }
        }

        private void UpdateSeat()
        {
            var raven = SeatedRaven;
            if (!raven || !Scouting.IsActive) return;

            var trip = Trip;
            double now = Scouting.Now;
            bool away = trip != null && trip.IsAway(now);
            // SetActive is called only when the state actually differs.
            if (raven.gameObject.activeSelf == away) raven.gameObject.SetActive(!away);

            // While the raven is away, a player close enough sees it land shortly before
            // it's due back - once per trip.
            if (!away) return;

            var me = Player.m_localPlayer;
            double left = trip.ReturnAt - now;
            // Half the trip time, clamped to 1.5..6 s: a 20 s trip lands 6 s early, a 2 s trip 1.5
            // s early.
            float landingLead = Mathf.Clamp((float)(trip.ReturnAt - trip.SentAt) * 0.5f, 1.5f, RavenFlight.LandingSeconds);
            // HashSet.Add is false for a trip key already seen, and the static set is never
            // cleared, so each trip's landing plays once per client. The trip target is passed as
            // the start point, so the bird glides in from that side; the glide lasts the remaining
            // time, at least 0.5 s.
            if (me && left <= landingLead
                && Vector3.Distance(me.transform.position, transform.position) <= LandingViewDistance
                && s_landingsShown.Add(trip.Key(Zdo.m_uid)))
                RavenFlight.Land(SeatPosition, trip.Target, (float)Math.Max(0.5, left));
        }

        public string GetExtraHoverText()
        {
            if (Zdo == null || !Scouting.IsActive) return "";

            var extra = new StringBuilder();
            // The roost's own name comes first.
            extra.Append($"\n<color=orange>{RoostName}</color>  <color=grey>{Tier.Name}</color>  [<color=yellow><b>{Plugin.RenameKey.Value}</b></color>] Rename");
            var trip = Trip;
            double now = Scouting.Now;
            // Three states: still away, back with news not yet reported (addressed to the sender),
            // or ready with the current range.
            if (trip != null && trip.IsAway(now))
            {
                string heading = Scouting.CompassName(Scouting.Heading(trip.From, trip.Target));
                extra.Append($"\nRaven out scouting {Scouting.FormatDistance(trip.Distance)} {heading} - back in " +
                             Scouting.FormatDuration(trip.ReturnAt - now));
            }
            else if (trip != null && !trip.Reported)
            {
                extra.Append($"\n<color=yellow>Raven is back - its news is for {trip.Sender}</color>");
            }
            else
            {
                extra.Append($"\nRaven ready  <color=grey>range {Scouting.FormatDistance(MaxRange)}</color>");
            }

            if (Plugin.UseFood.Value)
            {
                extra.Append($"\n{MealsStatus}");
                extra.Append("\n<color=grey>Use food from your hotbar on the roost to feed</color>");
            }
            if (TripsLimited) extra.Append($"\n{TripsStatus}");
            int pending = PendingReports;
            if (pending > 0)
                extra.Append($"\n<color=yellow>{pending} Scout Report{(pending == 1 ? "" : "s")} waiting - make room in the box</color>");

            return extra.ToString();
        }
    }
}
