/*
 * Pins down the rules behind the jobs one by one: cost parsing and payment, food speed and stored
 * meals, target points, range and trip time, the versioned trip and pending-report layouts, how
 * places are worded, survey grouping, pins, the feather guide, refused sends and shared findings.
 * Most tests call RavenScout helpers directly, either on a fresh ZDO from NewZdo or on the
 * player's inventory. Config is changed through Set, and the results are compared as exact strings
 * or numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RavenScout;
using UnityEngine;
using Xunit;

public class RuleTests : FreshWorld
{
    /// <summary>
    /// Each call gives a new ZDO at the origin, so stored keys start with no earlier values.
    /// </summary>
    private static ZDO NewZdo() => ZDOMan.instance.CreateNewZDO(Vector3.zero, 0);

    /// <summary>
    /// Counts by the item's token such as "$item_wood", not by prefab name.
    /// </summary>
    private int Count(string token) => Player.GetInventory().CountItems(token);

    [Fact]
    public void Costs_ParseKeepsOnlyWellFormedEntries()
    {
        // Trace: " Feathers : 2 " is kept after trimming. "x" is not a number, 0 and -1 are not
        // positive, ":3" has no name, "LeatherScraps" has no amount and "Wood:1:2" has three
        // parts, so all of these are dropped. BronzeNails:5 is kept, and the order is kept.
        List<Cost> costs = Costs.Parse(" Feathers : 2 ,Wood:x,Bronze:0,FineWood:-1,:3,LeatherScraps,Wood:1:2, BronzeNails:5");
        Assert.Equal(new[] { "Feathers:2", "BronzeNails:5" }, costs.Select(c => $"{c.Prefab}:{c.Amount}"));
        Assert.Empty(Costs.Parse(""));
        Assert.Empty(Costs.Parse(null));
    }

    [Fact]
    public void Costs_TryPayTakesAllOrNothing()
    {
        Do("give Wood 5", "give Feathers 1");
        // Wood 3 is affordable but 2 feathers are not (only 1 is held), and nothing at all is
        // taken, so every entry is checked before anything is paid.
        Assert.False(Costs.TryPay(Player, Costs.Parse("Wood:3,Feathers:2")));
        Assert.Equal("Not enough Feathers (2 needed)", LastMessage);
        Assert.Equal((5, 1), (Count("$item_wood"), Count("$item_feathers")));

        // An unknown prefab stops the payment before the affordable wood is touched.
        Assert.False(Costs.TryPay(Player, Costs.Parse("Wood:1,Iron:2")));
        Assert.Equal("Needs items this game doesn't have (Iron) - see the config", LastMessage);
        Assert.Equal(5, Count("$item_wood"));

        // Duplicate entries add up: 3 + 3 = 6 wood needed against 5 held.
        Assert.False(Costs.TryPay(Player, Costs.Parse("Wood:3,Wood:3")));
        Assert.Equal("Not enough Wood (6 needed)", LastMessage);
        Assert.Equal(5, Count("$item_wood"));

        // The successful payment leaves 5 - 3 = 2 wood and 1 - 1 = 0 feathers.
        Assert.True(Costs.TryPay(Player, Costs.Parse("Wood:3,Feathers:1")));
        Assert.Equal((2, 0), (Count("$item_wood"), Count("$item_feathers")));
    }

    [Fact]
    public void Food_SpeedForCookedRawAndNonFood()
    {
        Do("give CookedMeat", "give RawMeat", "give Wood");
        ItemDrop.ItemData Item(string prefab) => Player.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == prefab);
        Set(Plugin.MaxFoodSpeed, 4f);
        Set(Plugin.RawMeatSpeed, 1.25f);
        Assert.Equal(1.6f, RavenFood.SpeedFor(Item("CookedMeat")), 4);
        Assert.Equal(1.25f, RavenFood.SpeedFor(Item("RawMeat")));
        Assert.Equal(0f, RavenFood.SpeedFor(Item("Wood")));
        Set(Plugin.MaxFoodSpeed, 1.5f);
        // Lowering MaxFoodSpeed to 1.5 caps cooked meat's 1.6 at 1.5.
        Assert.Equal(1.5f, RavenFood.SpeedFor(Item("CookedMeat")));
        Set(Plugin.RawMeatItems, "DeerMeat, WolfMeat");
        // Once RawMeat is left out of RawMeatItems, it no longer counts as food and gives 0.
        Assert.Equal(0f, RavenFood.SpeedFor(Item("RawMeat")));
    }

    [Fact]
    public void Food_MealsRoundTripBestFirstAndDropJunk()
    {
        ZDO zdo = NewZdo();
        RavenFood.WriteMeals(zdo, new List<float> { 1.25f, 2.5f, 1.6f });
        // ReadMeals returns the meals best first, whatever order they were written in.
        Assert.Equal(new[] { 2.5f, 1.6f, 1.25f }, RavenFood.ReadMeals(zdo));
        zdo.Set(RavenFood.MealsKey, "1.5;junk;;-2;0;2");
        // From "1.5;junk;;-2;0;2" only the positive numbers 1.5 and 2 survive, sorted as 2 then
        // 1.5.
        Assert.Equal(new[] { 2f, 1.5f }, RavenFood.ReadMeals(zdo));
    }

    [Fact]
    public void TargetPoint_StaysInsideTheWorldsEdgeAndKeepsHeight()
    {
        // A bearing of 90 points along +x, and the starting height of 7 is kept.
        Vector3 east = Scouting.TargetPoint(new Vector3(0f, 7f, 0f), 90f, 1000f);
        Assert.Equal((1000f, 7f, 0f), (Mathf.Round(east.x), east.y, Mathf.Round(east.z)));

        // From z 9000, a 1500 m flight north would end at 10500. The point is pulled back to
        // between 9950 and 10000 from the centre.
        Vector3 north = Scouting.TargetPoint(new Vector3(0f, 7f, 9000f), 0f, 1500f);
        Assert.InRange(new Vector2(north.x, north.z).magnitude, 9950f, 10000f);
        Assert.Equal(7f, north.y);

        // A roost already past the edge sends nowhere.
        Assert.Equal(new Vector3(0f, 3f, 10100f), Scouting.TargetPoint(new Vector3(0f, 3f, 10100f), 0f, 1000f));
    }

    [Fact]
    public void RangeAndTripSeconds_AreFloored()
    {
        Set(Plugin.BaseRange, 1500f);
        Set(Plugin.MinDistance, 200f);
        Set(Plugin.SecondsPer100m, 15f);
        Set(Plugin.MinTripSeconds, 30f);
        // Range is base times speed: 1500 × 1.6 = 2400. At speed 0.1, 1500 × 0.1 = 150, which is
        // floored to MinDistance 200.
        Assert.Equal(2400f, Scouting.RangeFor(1.6f), 2);
        Assert.Equal(200f, Scouting.RangeFor(0.1f));
        // The time covers the way there and back: 2 × 1000 m / 100 × 15 s = 300 s. Speed 2 halves
        // that to 150 s, and for 50 m the 15 s result is floored to MinTripSeconds 30.
        Assert.Equal(300f, Scouting.TripSeconds(1000f, 1f), 2);
        Assert.Equal(150f, Scouting.TripSeconds(1000f, 2f), 2);
        Assert.Equal(30f, Scouting.TripSeconds(50f, 1f));
    }

    [Theory]
    [InlineData(3725, "1h 02m")]
    [InlineData(125, "2:05")]
    [InlineData(0.2, "0:01")]
    [InlineData(-5, "0:00")]
    public void FormatDuration_RoundsUp(double seconds, string expected) =>
        Assert.Equal(expected, Scouting.FormatDuration(seconds));

    [Theory]
    [InlineData(1)]
    [InlineData(2)]
    public void ReadTrip_OlderVersionsKeepTheNewerFieldsDefault(int version)
    {
        // Layout: version, sent and return times as doubles, start and target vectors, sender
        // name, meal, reported flag, and from version 2 the sender's no-map flag.
        var pkg = new ZPackage();
        pkg.Write(version);
        pkg.Write(10.0);
        pkg.Write(70.0);
        pkg.Write(new Vector3(1f, 2f, 3f));
        pkg.Write(new Vector3(4f, 5f, 6f));
        pkg.Write("Ann");
        pkg.Write(1.6f);
        pkg.Write(true);
        if (version >= 2) pkg.Write(true);
        ZDO zdo = NewZdo();
        zdo.Set(Scouting.TripKey, pkg.GetArray());

        ScoutTrip trip = Scouting.ReadTrip(zdo);
        Assert.Equal((10.0, 70.0, new Vector3(1f, 2f, 3f), new Vector3(4f, 5f, 6f), "Ann", 1.6f, true),
            (trip.SentAt, trip.ReturnAt, trip.From, trip.Target, trip.Sender, trip.Meal, trip.Reported));
        Assert.Equal(version >= 2, trip.SenderNoMap);
        // Tier is not part of either layout and stays 0, so fields beyond a version's layout keep
        // their defaults.
        Assert.Equal(0, trip.Tier);
    }

    [Theory]
    [InlineData(0)]
    [InlineData(99)]
    public void ReadTrip_UnknownVersionIsIgnoredWithAWarning(int version)
    {
        var pkg = new ZPackage();
        pkg.Write(version);
        pkg.Write(10.0);
        ZDO zdo = NewZdo();
        zdo.Set(Scouting.TripKey, pkg.GetArray());
        // Versions 0 and 99 are unknown. ReadTrip returns null and logs a warning instead of
        // reading on.
        Assert.Null(Scouting.ReadTrip(zdo));
        Assert.Contains($"[Warning:Raven Scout] Unknown trip version {version}; ignoring.", Log);
    }

    [Fact]
    public void Pending_ReadsTheOldLayoutAndRoundTrips()
    {
        // The old layout is a count (2) followed by text, roost name and day for each report, with
        // no guide.
        var pkg = new ZPackage();
        pkg.Write(2);
        pkg.Write("Saw a crypt.");
        pkg.Write("Hill");
        pkg.Write(3);
        pkg.Write("Saw nothing.");
        pkg.Write("Dale");
        pkg.Write(4);
        ZDO zdo = NewZdo();
        zdo.Set(Scouting.PendingKey, pkg.GetArray());
        string Text(PendingReport p) => $"{p.Text}/{p.Roost}/{p.Day}/{p.Guide}";

        List<PendingReport> old = Scouting.ReadPending(zdo);
        Assert.Equal(new[] { "Saw a crypt./Hill/3/", "Saw nothing./Dale/4/" }, old.Select(Text));

        old[0].Guide = "Crypt|0|500";
        Scouting.WritePending(zdo, old);
        // After writing, the guide set on the first report reads back, and the second report's
        // guide stays empty.
        Assert.Equal(new[] { "Saw a crypt./Hill/3/Crypt|0|500", "Saw nothing./Dale/4/" }, Scouting.ReadPending(zdo).Select(Text));
    }

    [Theory]
    [InlineData("Vague", 100f, 0f, "close by, to the north")]
    [InlineData("Vague", 420f, 90f, "about 400 m east")]
    [InlineData("Vague", 700f, 180f, "about 700 m south")]
    [InlineData("Vague", 1260f, 270f, "about 1.5 km west")]
    [InlineData("Vague", 2500f, 45f, "far to the north-east, over 2 km")]
    [InlineData("Rough", 40f, 350f, "about 100 m north")]
    [InlineData("Rough", 1260f, 135f, "about 1.3 km south-east")]
    [InlineData("Exact", 1234.4f, 45f, "1234 m NE (45°)")]
    public void Where_WordsDistanceAndDirectionInEachPrecision(string precision, float metres, float degrees, string expected)
    {
        Set(Plugin.ReportPrecision, Enum.Parse<Plugin.Precision>(precision));
        // Vague wording calls 100 m "close by", rounds 420 to 400 m, shows 1260 as 1.5 km and
        // gives only "over 2 km" past that. Rough wording lifts 40 to 100 m, rounds 1260 to 1.3 km
        // and reads 350° as north. Exact wording rounds 1234.4 to 1234 m and adds the compass
        // letters and degrees.
        Assert.Equal(expected, ScoutWords.Where(metres, degrees));
    }

    /// <summary>
    /// Surveys a trip from the origin to 1000 m north and keeps the findings of one kind, or all of
    /// them when kind is null.
    /// </summary>
    private static List<Finding> Survey(Finding.Kind? kind = null) =>
        Scouting.Survey(new ScoutTrip { From = Vector3.zero, Target = new Vector3(0f, 0f, 1000f) }, "test")
            .Findings.Where(f => kind == null || f.Type == kind).ToList();

    [Fact]
    public void Survey_NamesPlacesByTheLongestMatchingPrefix()
    {
        Set(Plugin.DungeonNames, "Crypt=Burial Chambers");
        Set(Plugin.OtherNames, "Crypt4=Old Tomb");
        Do("location crypt2 20 300", "location Crypt4_Big 0 600", "location Crypt2 400 600", "location RuleTest_Menhir 0 800");
        // Crypt4_Big matches both the "Crypt" and the "Crypt4" prefixes; the longer one wins, so
        // it is named Old Tomb.
        Assert.Equal(new[] { "Dungeon Burial Chambers", "Other Old Tomb" }, Survey().Select(f => $"{f.Type} {f.Label}"));
        // The menhir matches no name, so it is logged as passed over rather than pinned.
        Assert.Contains("Raven flew past places it doesn't pin: RuleTest_Menhir", Log);
    }

    [Fact]
    public void Survey_PinsFoodOnlyFromTheMinimumCount()
    {
        Set(Plugin.SpotFood, true);
        Set(RoostTiers.FoodFromTier, 0);
        Set(Plugin.FoodNames, "RaspberryBush=Raspberries:3");
        Do("object RaspberryBush 10 500", "object RaspberryBush 20 510");
        // The ":3" in FoodNames is a minimum count, so two bushes are not enough for a finding.
        Assert.Empty(Survey(Finding.Kind.Food));
        Do("object RaspberryBush 0 520");
        Finding food = Assert.Single(Survey(Finding.Kind.Food));
        // The third bush makes one finding labelled Raspberries with a count of 3.
        Assert.Equal(("Raspberries", 3), (food.Label, food.Count));
    }

    [Theory]
    [InlineData("Area", "Copper x4")]
    [InlineData("Patch", "Copper x2, Copper x2")]
    [InlineData("Each", "Copper x1, Copper x1, Copper x1, Copper x1")]
    public void Survey_GroupsOreByTheOreSetting(string grouping, string expected)
    {
        Set(RoostTiers.OresFromTier, 0);
        Set(Plugin.OreNames, "rock4_copper=Copper");
        Set(Plugin.OrePinSpacing, 100f);
        Set(Plugin.OrePinGrouping, Enum.Parse<Plugin.PinGrouping>(grouping));
        // Two patches 80 m apart: too far for one patch, close enough for one area.
        Do("object rock4_copper 0 300", "object rock4_copper 10 300", "object rock4_copper 0 380", "object rock4_copper 10 380");
        // Food keeps its own (Area) grouping meanwhile.
        Set(Plugin.SpotFood, true);
        Set(RoostTiers.FoodFromTier, 0);
        Set(Plugin.FoodPinGrouping, Plugin.PinGrouping.Area);
        Do("object RaspberryBush 0 700", "object RaspberryBush 10 700", "object RaspberryBush 20 700");

        // Rocks 10 m apart form a patch and the two patches are 80 m apart. So Area gives one x4,
        // Patch gives two x2 and Each gives four x1.
        Assert.Equal(expected, string.Join(", ", Survey(Finding.Kind.Ore).Select(f => $"{f.Label} x{f.Count}")));
        Finding food = Assert.Single(Survey(Finding.Kind.Food));
        Assert.Equal(3, food.Count);
    }

    [Fact]
    public void AddPin_DoesNotDoubleAPinOfTheSameLabelNearby()
    {
        // Builds an ore finding 100 m north at the given x, with a count of 1 unless stated.
        Finding Ore(string label, float x, int count = 1) =>
            new Finding { Type = Finding.Kind.Ore, Label = label, Position = new Vector3(x, 0f, 100f), Count = count };
        Assert.True(ScoutMap.AddPin(Minimap.instance, Ore("Copper", 100f, 3)));
        // Another Copper 20 m from the first is refused. Tin at the same spot and Copper 500 m
        // away are both accepted.
        Assert.False(ScoutMap.AddPin(Minimap.instance, Ore("Copper", 120f)));
        Assert.True(ScoutMap.AddPin(Minimap.instance, Ore("Tin", 120f)));
        Assert.True(ScoutMap.AddPin(Minimap.instance, Ore("Copper", 600f)));
        // A count above 1 is added to the pin's name; a count of 1 adds nothing.
        Assert.Equal(new[] { "Copper x3", "Tin", "Copper" }, Pins.Select(p => p.m_name));
    }

    /// <summary>
    /// Guide entries are separated by ';', and each entry is a name followed by two coordinates.
    /// </summary>
    private static ItemDrop.ItemData Report(string guide) => ScoutReportItem.Create("Saw a crypt.", "Hill", 1, guide);

    [Theory]
    [InlineData(0, "ahead")]
    [InlineData(180, "behind you")]
    [InlineData(270, "to your right")]
    [InlineData(90, "to your left")]
    public void Feather_PointsToTheNearestFindFromWhereThePlayerFaces(int degrees, string way)
    {
        Set(Plugin.FeatherGuideUses, 3);
        Set(Plugin.ReportPrecision, Plugin.Precision.Vague);
        ItemDrop.ItemData report = Report("Far Crypt|0|3000;Crypt|0|500");
        Do("goto 0 0", $"face {degrees}");
        FeatherGuide.Use(Player, report);
        // The feather picks the Crypt at 500 m over the one at 3000 m. Facing 0 puts the find
        // ahead and 180 behind, 270 puts it to the right and 90 to the left.
        Assert.Equal($"The raven's feather points {way}, toward the Crypt (not far)  -  2 more times", LastMessage);
        // One use takes the stored count from 3 to 2, kept as a string in the item's custom data.
        Assert.Equal("2", report.m_customData[ScoutReportItem.GuideUsesKey]);
    }

    [Fact]
    public void Feather_RightHereSpendsNothingAndGoesStillWhenUsedUp()
    {
        Set(Plugin.FeatherGuideUses, 1);
        ItemDrop.ItemData report = Report("Crypt|0|500");
        Do("goto 0 470");
        FeatherGuide.Use(Player, report);
        // Standing 30 m from the find counts as right here, and no use is spent.
        Assert.Equal("The feather trembles: Crypt is right here", LastMessage);
        Assert.Equal("1", report.m_customData[ScoutReportItem.GuideUsesKey]);

        Do("goto 0 0");
        FeatherGuide.Use(Player, report);
        // The last use still points the way, but its message ends by saying the feather goes
        // still.
        Assert.EndsWith("-  it goes still", LastMessage);
        FeatherGuide.Use(Player, report);
        Assert.Equal("The feather has gone still - it can't show the way any more", LastMessage);

        Set(Plugin.FeatherGuideOn, false);
        FeatherGuide.Use(Player, Report("Crypt|0|500"));
        // With the guide switched off, using a report only points to its tooltip.
        Assert.Equal("Read it in the tooltip", LastMessage);
    }

    [Theory]
    [InlineData("out", "The raven is still out scouting - back in ")]
    [InlineData("tired", "The raven is tired - it rests until tomorrow")]
    [InlineData("hungry", "Your raven is hungry - feed it first")]
    [InlineData("edge", "That way is the edge of the world")]
    public void Send_RefusesAndSpendsNothing(string why, string message)
    {
        Set(Plugin.SecondsPer100m, 0.1f);
        Set(Plugin.MinTripSeconds, 1f);
        // Trips are made very short so a few seconds of waiting is enough. Only the tired case
        // caps trips per day, and only the hungry case refuses to fly unfed.
        Set(Plugin.MaxTripsPerDay, why == "tired" ? 1 : 0);
        Set(Plugin.Hungry, why == "hungry" ? Plugin.HungryBehaviour.Refuse : Plugin.HungryBehaviour.FlySlowly);
        // At z 9950 the roost is too close to the edge for a flight north.
        if (why == "edge") Do("goto 0 9950");
        RavenRoost roost = Build();
        if (why != "hungry") Do("give CookedMeat 3", "use CookedMeat", "use CookedMeat", "use CookedMeat");
        if (why == "out" || why == "tired") roost.Send(Player);
        // Five seconds is longer than the 1 s minimum trip, so the first raven is home before the
        // refused send.
        if (why == "tired") Do("wait 5");
        List<float> meals = roost.Meals;
        double? sentAt = roost.Trip?.SentAt;
        // Meals, sent time and trip count are snapshot before the second send so the test can
        // prove none of them changes.
        int trips = roost.TripsToday;

        roost.Send(Player);
        Assert.StartsWith(message, LastMessage);
        Assert.Equal(meals, roost.Meals);
        Assert.Equal(sentAt, roost.Trip?.SentAt);
        Assert.Equal(trips, roost.TripsToday);
    }

    [Fact]
    public void Shared_KeepsTheLastTenOldestDropped()
    {
        ZDO zdo = NewZdo();
        for (byte i = 1; i <= 11; i++) Scouting.AddShared(zdo, new[] { i });
        // Eleven entries go in (bytes 1 to 11); only the last ten remain, so byte 1 is dropped.
        Assert.Equal(Enumerable.Range(2, 10).Select(i => (byte)i), Scouting.ReadShared(zdo).Select(b => b.Single()));
    }

    [Fact]
    public void Reports_WaitForRoomInTheBoxThenLand()
    {
        RavenRoost roost = Build();
        Container box = roost.GetComponent<Container>();
        // Eight stacks of 50 wood fill every slot of the 4 × 2 box, so the report has to wait.
        for (int i = 0; i < 8; i++) box.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 50);
        Do("nomap", "location Crypt2 0 800", "open", "click Send raven", "wait 455");
        Assert.Contains("1 Scout Report waiting - make room in the box", roost.GetExtraHoverText());
        Do("take 1", "wait 3");
        // Taking one stack frees a slot, and within three seconds the waiting report lands in the
        // box.
        Assert.Equal(0, roost.PendingReports);
        Assert.Contains(box.GetInventory().GetAllItems(), ScoutReportItem.IsReport);
    }

    [Fact]
    public void Copy_NothingToCopyYetAndAFullBagTakeNothing()
    {
        RavenRoost roost = Build();
        roost.CopyReport(Player);
        Assert.Equal("No report to copy yet - send the raven first", LastMessage);
        Do("location Crypt2 0 800", "open", "click Send raven", "wait 455");
        for (int i = 0; i < 32; i++) Player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Feathers"), 50);
        Do("click Copy");
        Assert.Equal("Your bag is full", LastMessage);
        // Thirty-two stacks of 50 feathers fill the bag (32 × 50 = 1600). The copy is refused and
        // no feathers are taken.
        Assert.Equal(1600, Count("$item_feathers"));
    }

    [Fact]
    public void Shared_PrivateFindingsReachNoOneWhoJoinsLater()
    {
        RavenRoost roost = Build();
        // ShareFindings is not set here, so the trip's findings stay private and Bob gets no
        // messages and no pins.
        Do("location Crypt2 0 800", "open", "click Send raven", "wait 455", "join Bob", "wait 2");
        Assert.Empty(Scouting.ReadShared(roost.GetComponent<ZNetView>().GetZDO()));
        Assert.Empty(Player.m_messages);
        Assert.Empty(Minimap.instance.Pins);
    }
}
