/*
 * Runs each player-facing job of the raven roost from start to finish: building the roost,
 * renaming it, feeding it, sending the raven, following its flight and its return, copying the
 * report, upgrading the roost and removing it. Each test starts from the FreshWorld base and
 * drives it with Do command strings and Set for config entries. It then checks LastMessage,
 * Player.m_messages, Pins or the roost's own state. The panel helpers below read the InventoryGui
 * container, so they only find texts and buttons after an open command. Rich-text tags are
 * stripped before any comparison.
 */
using System.Linq;
using System.Text.RegularExpressions;
using RavenScout;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>One test a job, from the player's hands to the result.</summary>
public class JobTests : FreshWorld
{
    /// <summary>
    /// Removes every span from '&lt;' to the next '&gt;', so "&lt;b&gt;Ready&lt;/b&gt;" compares as
    /// "Ready".
    /// </summary>
    private static string Plain(string text) => Regex.Replace(text, "<[^>]*>", "");

    /// <summary>
    /// Joins every Text under the panel, one per line, so a Contains check passes whichever label
    /// holds the phrase.
    /// </summary>
    private static string PanelText() => string.Join("\n", InventoryGui.instance.m_container.GetComponentsInChildren<Text>().Select(t => Plain(t.text)));

    /// <summary>
    /// Picks the button whose child Text, with tags and any leading '&gt;' and spaces removed,
    /// equals the label exactly. First throws when none matches, which fails the test.
    /// </summary>
    private static Button Button(string label) => InventoryGui.instance.m_container.GetComponentsInChildren<Button>()
        .First(b => Plain(b.GetComponentInChildren<Text>().text).TrimStart('>', ' ') == label);

    /// <summary>A roost sent 750 m north (a hungry raven, 450 s there and back) over a crypt.</summary>
    private RavenRoost SendOverCrypt()
    {
        RavenRoost roost = Build();
        Do("location Crypt2 0 800", "open", "click Send raven");
        return roost;
    }

    [Fact]
    public void Register_RoostPieceWithModelAndReportItem()
    {
        GameObject prefab = ZNetScene.instance.GetPrefab(Plugin.RoostPrefabName);
        Container box = prefab.GetComponent<Container>();
        Assert.Equal(("Raven Roost", 4, 2), (box.m_name, box.m_width, box.m_height));
        Assert.NotNull(prefab.GetComponent<RavenRoost>());
        Assert.Equal("Scout Report", ObjectDB.instance.GetItemPrefab(ScoutReportItem.PrefabName).GetComponent<ItemDrop>().m_itemData.m_shared.m_name);

        RavenRoost roost = Build();
        Transform pole = roost.transform.Find("RavenScout_Pole"), raven = roost.transform.Find("RavenScout_PerchedRaven");
        Assert.True(raven.gameObject.activeInHierarchy);
        // The top of the pole and the bottom of the perched raven must agree to three decimals, so
        // the raven sits on the pole rather than floating or sinking into it.
        Assert.Equal(RoostModel.LocalBounds(pole.gameObject, roost.transform).max.y, RoostModel.LocalBounds(raven.gameObject, roost.transform).min.y, 3);
        // LoadLog must not carry the model-building warning.
        Assert.DoesNotContain("Couldn't build the roost model", LoadLog);
    }

    [Fact]
    public void HoverText_NamesTierStateRangeAndMeals()
    {
        Build();
        string text = Plain(Player.GetHoverObject().GetComponent<Container>().GetHoverText());
        // The double spaces are part of the expected hover layout, so a change in spacing fails
        // this test.
        Assert.Contains("Raven Roost  Wooden Roost  [N] Rename", text);
        Assert.Contains("Raven ready  range 750 m", text);
        // No meals means the x0.5 hungry multiplier. Assuming the same 1500 m base for both
        // figures, x0.5 gives the 750 m above and x1.6 gives the 2.4 km in the feeding test.
        Assert.Contains("Hungry - flies short and slow (x0.5)", text);
        Assert.Contains("Use food from your hotbar on the roost to feed", text);
    }

    [Fact]
    public void Rename_WithTheKeyButNotWhileAMenuIsOpen()
    {
        RavenRoost roost = Build();
        // While a menu is visible the N key must not open the text input. The flag is cleared
        // before the check so that the second key press can work.
        Menu.m_visible = true;
        Do("key N");
        Menu.m_visible = false;
        Assert.False(TextInput.IsVisible());
        Do("key N", "type Hilltop");
        Assert.Equal("Hilltop", roost.RoostName);
        Assert.Contains("Hilltop", Player.GetHoverObject().GetComponent<Container>().GetHoverText());
    }

    [Fact]
    public void Feed_FoodIsEatenOtherItemsAreNotAndAFullRavenRefuses()
    {
        RavenRoost roost = Build();
        Do("give CookedMeat 2", "give Wood 1", "use CookedMeat");
        // One cooked meat is one stored meal, shown against a cap of 10.
        Assert.Equal("The raven ate Cooked meat (x1.6: 2.4 km range) - 1/10 meals", LastMessage);
        Do("use Wood");
        // Wood is not food, so using it leaves the single piece in the bag.
        Assert.Equal(1, Player.GetInventory().CountItems("$item_wood"));
        // With the cap lowered to 1, the meal already eaten fills the raven. Feeding from the
        // panel is then refused, and Meals still holds only the first 1.6.
        Set(Plugin.MaxMeals, 1);
        Do("open", "click Feed");
        Assert.Equal("The raven is full", LastMessage);
        Assert.Equal(new[] { 1.6f }, roost.Meals);
    }

    [Fact]
    public void Panel_ScoutTabButtonsAndRoostTab()
    {
        Build();
        Do("open");
        Assert.Contains("Ready to scout", PanelText());
        // NE sets 45° and +15° makes 60°. After +500 the distance reads 750 m, the hungry raven's
        // maximum.
        Do("click NE", "click +15°", "click +500");
        Assert.Contains("Direction: 60° NE", PanelText());
        Assert.Contains("Distance: 750 m  (max 750 m)", PanelText());
        Do("click Roost");
        Assert.Contains("Next: Bronze Roost", PanelText());
        Assert.Contains("Bronze: 0/5", PanelText());
        // With no bronze in the bag, the Upgrade button is shown but cannot be clicked.
        Assert.False(Button("Upgrade").interactable);
    }

    [Fact]
    public void Send_StoresTheTripEatsAMealAndSaysSo()
    {
        RavenRoost roost = Build();
        Do("give CookedMeat 1", "use CookedMeat", "open", "click Send raven");
        // The only meal moves from Meals onto the trip, and the perched model is switched off
        // while the raven is away.
        Assert.Equal("Raven flies 1.0 km N - back in 3:08", LastMessage);
        Assert.True(roost.IsAway);
        Assert.Empty(roost.Meals);
        Assert.Equal(1.6f, roost.Trip.Meal);
        Assert.False(roost.transform.Find("RavenScout_PerchedRaven").gameObject.activeSelf);
    }

    [Fact]
    public void LiveTracking_RevealsTheRouteAndPinsFindsWhileItFlies()
    {
        SendOverCrypt();
        // 110 s into the 450 s round trip, the raven is roughly halfway out along the 750 m leg.
        // So 300 m is explored but 700 m is not, and the live pins are not saved (m_save is
        // false).
        Do("wait 110");
        Assert.True(Minimap.instance.IsExplored(new Vector3(0f, 0f, 300f)));
        Assert.False(Minimap.instance.IsExplored(new Vector3(0f, 0f, 700f)));
        Assert.Contains(Minimap.instance.Pins, p => !p.m_save);
        // At 230 s, near the turning point, the crypt has been spotted and pinned exactly once.
        Do("wait 120");
        Assert.Contains("Your raven spotted: Burial Chambers", Player.m_messages);
        Assert.Single(Pins, p => p.m_name == "Burial Chambers");
    }

    [Fact]
    public void Return_SurveyRevealPinsReportAndLanding()
    {
        RavenRoost roost = SendOverCrypt();
        Do("wait 446");
        // At 446 s the flying clone is still active, so the landing plays before the return is
        // handled.
        Assert.Contains(Engine.Objects, o => o.name == "RavenScout_Raven(Clone)" && o.activeInHierarchy);
        // At 452 s, just past the 450 s trip, the trip is reported. The whole route to 750 m is
        // explored and the perched raven is shown again.
        Do("wait 6");
        Assert.Contains("Your scouting raven is back: 1 thing spotted", Player.m_messages);
        Assert.Contains("Spotted: Burial Chambers", roost.LastReport);
        Assert.True(roost.Trip.Reported);
        Assert.True(Minimap.instance.IsExplored(new Vector3(0f, 0f, 750f)));
        Assert.True(roost.transform.Find("RavenScout_PerchedRaven").gameObject.activeSelf);
        // A second full trip over the same crypt still leaves only one pin, so a repeat find is
        // not doubled.
        Do("click Send raven", "wait 460");
        Assert.Single(Pins, p => p.m_name == "Burial Chambers");
    }

    [Fact]
    public void NoMap_TheReportLandsInTheBoxWithItsText()
    {
        // With no map the crypt is not pinned; the report arrives as an item in the roost box
        // instead.
        Do("nomap");
        SendOverCrypt();
        Do("wait 455");
        Assert.Contains("Your scouting raven brought a Scout Report to Raven Roost", Player.m_messages);
        Assert.Empty(Pins);
        // take 1 moves the report from the box into the player's bag so its tooltip can be read.
        Do("take 1");
        ItemDrop.ItemData report = Player.GetInventory().GetAllItems().Single(ScoutReportItem.IsReport);
        string tooltip = ItemDrop.ItemData.GetTooltip(report, 1, false, 0f);
        Assert.Contains("Scout report from Raven Roost, Day 1", tooltip);
        Assert.Contains("Burial Chambers in the Meadows", tooltip);
        Assert.Contains("(3 uses left)", tooltip);
    }

    [Fact]
    public void FeatherGuide_UsingAReportPointsTheWayAndSpendsAUse()
    {
        // The guide string holds a name followed by two coordinates. Facing 180 turns the player
        // away from a find to the north, so the feather points behind.
        Player.GetInventory().AddItem(ScoutReportItem.Create("A crypt.", "Hill", 1, "Burial Chambers|0|800"));
        Do("face 180", "use Scout Report");
        Assert.Equal("The raven's feather points behind you, toward the Burial Chambers (a good walk)  -  2 more times", LastMessage);
    }

    [Fact]
    public void Copy_PaysTheCostAndPutsACopyInTheBag()
    {
        SendOverCrypt();
        // One feather pays for the copy here, so after copying the bag holds the report and no
        // feathers.
        Do("wait 455", "give Feathers 1", "click Copy");
        Assert.Equal("A copy of the report is in your bag", LastMessage);
        Assert.Single(Player.GetInventory().GetAllItems(), ScoutReportItem.IsReport);
        Assert.Equal(0, Player.GetInventory().CountItems("$item_feathers"));
    }

    [Fact]
    public void Upgrade_PaysAndRaisesTheTier()
    {
        RavenRoost roost = Build();
        // The bronze and nails are exactly the cost, which leaves the bag empty after paying.
        Do("give Bronze 5", "give BronzeNails 10", "open", "click Roost", "click Upgrade");
        Assert.Equal("Upgraded to Bronze Roost: range x1.25, speed x1.1", LastMessage);
        Assert.Equal(1, roost.TierIndex);
        Assert.Empty(Player.GetInventory().GetAllItems());
        Assert.Contains("Bronze Roost", roost.GetExtraHoverText());
    }

    [Fact]
    public void ClearFood_RemovesTheFoodPins()
    {
        Set(Plugin.SpotFood, true);
        // Food spotting is switched on from the first tier, and the three nearby bushes become one
        // "Raspberries x3" pin.
        Set(RoostTiers.FoodFromTier, 0);
        Do("object RaspberryBush 20 400", "object RaspberryBush 25 410", "object RaspberryBush 15 420");
        SendOverCrypt();
        Do("wait 455");
        Assert.Single(Pins, p => p.m_name == "Raspberries x3");
        Do("click Clear food");
        Assert.Equal("Removed 1 food pin from your map", LastMessage);
        // Only the food pin goes; the crypt pin from the same trip stays.
        Assert.Equal(new[] { "Burial Chambers" }, Pins.Select(p => p.m_name));
    }

    [Fact]
    public void Remove_ARoostWhoseRavenIsOutStays()
    {
        RavenRoost roost = SendOverCrypt();
        Do("close", "remove");
        Assert.Equal("You can't remove this right now", LastMessage);
        // The roost is checked through the Unity object truth test: it still exists.
        Assert.True(roost);
    }

    [Fact]
    public void SharedFindings_KeptOnTheRoostAndAJoiningPlayerIsCaughtUp()
    {
        // Sharing with everyone keeps the findings on the roost's ZDO. This test contrasts with
        // the RuleTests case where no share mode is set and a joining player hears nothing.
        Set(Plugin.ShareFindings, Plugin.ShareMode.Everyone);
        RavenRoost roost = SendOverCrypt();
        Do("wait 455");
        Assert.Single(Scouting.ReadShared(roost.GetComponent<ZNetView>().GetZDO()));
        Do("join Bob", "wait 2");
        Assert.Equal("Bob", Player.GetPlayerName());
        Assert.Contains("Ravens brought news while you were away: 1 trip on your map", Player.m_messages);
        Assert.Single(Pins, p => p.m_name == "Burial Chambers");
    }

    [Fact]
    public void TripsPerDay_TiredUntilTheNextDay()
    {
        Set(Plugin.MaxTripsPerDay, 1);
        RavenRoost roost = SendOverCrypt();
        Do("wait 455");
        roost.Send(Player);
        Assert.Equal("The raven is tired - it rests until tomorrow", LastMessage);
        // With one trip a day the second send is refused. The extra 1050 s must carry the clock
        // into the next day for the raven to fly again.
        Do("wait 1050");
        roost.Send(Player);
        Assert.StartsWith("Raven flies", LastMessage);
    }
}
