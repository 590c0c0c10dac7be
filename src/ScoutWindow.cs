/*
 * Keeps a side panel in step with whichever raven roost's container window is open. Each call to
 * Tick finds the open container by reading InventoryGui's private field, builds the widgets once,
 * then shows, hides or redraws them. All widgets and the current roost sit in static fields, so
 * one panel serves every roost; a change of roost resets it to the Scout tab and forces an
 * immediate redraw. Redraws are throttled to every half second, except that tab switches and
 * button handlers call Refresh directly after they change the roost.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
namespace RavenScout
{
    /// <summary>
    /// The roost panel, shown beside the container window while a roost is open.
    /// It is plain UnityEngine.UI built by Jotunn.Managers.GUIManager.
    /// </summary>
    internal static class ScoutWindow
    {
        /// <summary>
        /// Widgets are placed by fixed negative y offsets from the panel's top, running down to
        /// -580. Shrinking Height would push the lowest ones past the bottom edge.
        /// </summary>
        private const float Width  = 320f;
        private const float Height = 660f;

        // How many upgrade cost lines the roost tab has room for.
        private const int CostLines = 4;

        /// <summary>
        /// Read by OpenRoost on every Tick to learn which container window is open, since
        /// InventoryGui keeps that field private.
        /// </summary>
        private static readonly FieldInfo s_currentContainer =
            AccessTools.Field(typeof(InventoryGui), "m_currentContainer");

        /// <summary>
        /// Filled by BuildRoostView with CostLines texts. Build clears it first so a rebuilt panel
        /// never keeps texts from an earlier one.
        /// </summary>
        private static readonly List<Text> s_costLines = new List<Text>();

        /// <summary>
        /// Created by Build and reused for every roost. It stays null until Build succeeds, which
        /// is how Tick knows to build.
        /// </summary>
        private static GameObject s_panel;

        private static Text s_title;
        private static Button s_scoutTab;
        private static Button s_roostTab;

        // Scout tab
        private static GameObject s_scoutView;
        private static Text s_status;
        private static Text s_direction;
        private static Text s_distance;
        private static Text s_info;
        private static Button s_feed;
        private static Button s_send;
        private static Text s_report;
        private static Button s_copy;

        // Roost tab
        private static GameObject s_roostView;
        private static Text s_tierHeader;
        private static Text s_tierStats;
        private static Text s_nextHeader;
        private static Button s_upgrade;

        /// <summary>
        /// The roost being shown. Tick compares it with the open roost to notice a change, and
        /// every button handler acts on it.
        /// </summary>
        private static RavenRoost s_roost;
        /// <summary>
        /// A Time.time value; Tick redraws once it is reached. Refresh moves it half a second
        /// ahead, and zero forces a redraw on the next Tick.
        /// </summary>
        private static float s_nextRefresh;
        private static Tab s_tab = Tab.Scout;

        /// <summary>
        /// Title and header colour; Plain is for body text.
        /// </summary>
        private static readonly Color Gold   = new Color(1f, 0.83f, 0.35f);
        private static readonly Color Plain  = new Color(0.9f, 0.9f, 0.85f);
        private static readonly Color Faded  = new Color(0.65f, 0.63f, 0.6f);

        /// <summary>
        /// Selects which of the two overlapping views Refresh activates and fills.
        /// </summary>
        private enum Tab { Scout, Roost }

        /// <summary>Shows, hides and refreshes the panel to follow the open roost.</summary>
        public static void Tick()
        {
            // Forgetting the roost when nothing is open means reopening the same roost later
            // counts as a change, so the panel starts on the Scout tab again.
            var roost = OpenRoost();
            if (roost == null)
            {
                if (s_panel != null && s_panel.activeSelf)
                {
                    s_panel.SetActive(false);
                }
                s_roost = null;
                return;
            }

            // Build fails while the inventory GUI or the font is not ready. Tick then returns and
            // tries again on its next call.
            if (s_panel == null && !Build())
            {
                return;
            }

            // A different roost: go back to the Scout tab and zero the timer so the check below
            // redraws at once.
            if (roost != s_roost)
            {
                s_roost = roost;
                s_tab = Tab.Scout;
                s_nextRefresh = 0f;
            }

            if (!s_panel.activeSelf)
            {
                s_panel.SetActive(true);
            }

            // Between timed redraws the panel keeps its last text unless a handler calls Refresh.
            if (Time.time >= s_nextRefresh)
            {
                Refresh();
            }
        }

        /// <summary>The roost whose container window is open right now, if any.</summary>
        private static RavenRoost OpenRoost()
        {
            var gui = InventoryGui.instance;
            // With scouting inactive the panel is hidden, even over a roost.
            if (gui == null || !InventoryGui.IsVisible() || !Scouting.IsActive)
            {
                return null;
            }

            // Plain containers have no RavenRoost component, so they give null and the panel stays
            // hidden.
            var container = s_currentContainer.GetValue(gui) as Container;
            return container != null ? container.GetComponent<RavenRoost>() : null;
        }

        private static bool Build()
        {
            var gui = InventoryGui.instance;
            // AddText needs the AveriaSerifBold font, and the panel is parented to the container
            // window, so both must exist before anything is created.
            if (gui == null || gui.m_container == null
                || GUIManager.Instance == null || GUIManager.Instance.AveriaSerifBold == null)
            {
                return false;
            }

            s_costLines.Clear();
            // Clearing the roost makes the first Tick after building treat the open roost as new
            // and redraw immediately.
            s_roost = null;

            // Anchored at the container window's top-right corner. The pivot set below puts the
            // panel's top-left corner there, 12 pixels to the right.
            s_panel = GUIManager.Instance.CreateWoodpanel(gui.m_container.transform,
                new Vector2(1f, 1f), new Vector2(1f, 1f), Vector2.zero, Width, Height);
            s_panel.name = "RavenScout_Window";

            // Just to the right of the container window, flush with its top.
            var transform = (RectTransform)s_panel.transform;
            transform.pivot = new Vector2(0f, 1f);
            transform.anchoredPosition = new Vector2(12f, 0f);

            var panel = s_panel.transform;
            s_title = AddText(panel, "Raven Roost", -30f, 22, Gold, 36f);

            // Both tab buttons share the row at -68, 62 pixels either side of centre; their labels
            // gain "> " when selected.
            s_scoutTab = AddButton(panel, "Scout", new Vector2(-62f, -68f), 116f, () => SwitchTab(Tab.Scout));
            s_roostTab = AddButton(panel, "Roost", new Vector2(62f, -68f), 116f, () => SwitchTab(Tab.Roost));

            BuildScoutView();
            BuildRoostView();

            // Built hidden; Tick shows it in the same call that built it.
            s_panel.SetActive(false);
            return true;
        }

        /// <summary>
        /// Each view stretches over the whole panel, so its children's top-centre anchors measure
        /// from the panel's top, the same as the title and tabs.
        /// </summary>
        private static GameObject AddView(string name)
        {
            var view = new GameObject(name, typeof(RectTransform));
            view.transform.SetParent(s_panel.transform, false);

            var rect = (RectTransform)view.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            return view;
        }

        private static void BuildScoutView()
        {
            s_scoutView = AddView("ScoutView");
            var view = s_scoutView.transform;

            s_status = AddText(view, "", -104f, 15, Plain, 40f);
            s_status.horizontalOverflow = HorizontalWrapMode.Wrap;
            s_direction = AddText(view, "", -140f, 17, Gold, 28f);

            // NW | N | NE
            AddCompassButton(view, "NW", 315f, -80f, -176f);
            // Headings run clockwise from north: N 0, E 90, S 180, W 270. The grid mirrors that
            // with 80-pixel columns and 40-pixel rows.
            AddCompassButton(view, "N", 0f, 0f, -176f);
            AddCompassButton(view,  "NE", 45f, 80f, -176f);

            // W | E
            AddCompassButton(view, "W", 270f, -80f, -216f);
            AddCompassButton(view, "E", 90f, 80f, -216f);

            // SW | S | SE
            AddCompassButton(view, "SW", 225f, -80f, -256f);
            AddCompassButton(view, "S", 180f, 0f, -256f);
            AddCompassButton(view, "SE", 135f, 80f, -256f);

            // Manual nudge
            AddButton(view, "-15°", new Vector2(-45f, -296f), 80f, () => Turn(-15f));
            // Turn adds the step to the current heading rather than setting it.
            AddButton(view, "+15°", new Vector2(45f, -296f), 80f, () => Turn(15f));

            s_distance = AddText(view, "", -336f, 17, Gold, 28f);

            // Stretch adds the amount to PlannedDistance. Max adds 100000 metres, and what
            // SetDistance does with that decides the planned distance.
            AddButton(view, "-500", new Vector2(-116f, -372f), 54f, () => Stretch(-500f));
            AddButton(view, "-100", new Vector2(-58f, -372f), 54f, () => Stretch(-100f));
            AddButton(view, "+100", new Vector2(0f, -372f), 54f, () => Stretch(100f));
            AddButton(view, "+500", new Vector2(58f, -372f), 54f, () => Stretch(500f));
            AddButton(view, "Max", new Vector2(116f, -372f), 54f, () => Stretch(100000f));

            s_info = AddText(view, "", -420f, 15, Plain, 52f);
            s_info.horizontalOverflow = HorizontalWrapMode.Wrap;

            s_feed = AddButton(view, "Feed", new Vector2(-72f, -468f), 130f, OnFeedClicked);
            // Both buttons redraw after acting. Feed is hidden and Send disabled in RefreshScout
            // depending on config and the trip.
            s_send = AddButton(view, "Send raven", new Vector2(72f, -468f), 130f, OnSendClicked);

            AddText(view, "Last report", -508f, 16, Gold, 26f).alignment = TextAnchor.MiddleLeft;
            // Shown only when ShareReports is on, and enabled only when the roost has a report to
            // copy.
            s_copy = AddButton(view, "Copy", new Vector2(8f, -508f), 76f, OnCopyClicked, 28f);
            AddButton(view, "Clear food", new Vector2(100f, -508f), 104f, OnClearFoodPinsClicked, 28f);

            // Long reports wrap and are cut off at 112 pixels rather than overflowing the panel.
            s_report = AddText(view, "", -580f, 14, Plain, 112f);
            s_report.alignment = TextAnchor.UpperLeft;
            s_report.horizontalOverflow = HorizontalWrapMode.Wrap;
            s_report.verticalOverflow = VerticalWrapMode.Truncate;
        }

        private static void BuildRoostView()
        {
            s_roostView = AddView("RoostView");
            var view = s_roostView.transform;

            s_tierHeader = AddText(view, "", -122f, 20, Gold, 30f);
            s_tierStats  = AddText(view, "", -190f, 15, Plain, 100f);
            s_tierStats.horizontalOverflow = HorizontalWrapMode.Wrap;

            s_nextHeader = AddText(view, "", -295f, 16, Gold, 72f);
            s_nextHeader.horizontalOverflow = HorizontalWrapMode.Wrap;

            // What the next tier costs, one line per requirement.
            var y = -350f;
            // RefreshRoost fills at most CostLines requirements. Any extra ones are not shown but
            // still count against affordability through Costs.Missing.
            for (var i = 0; i < CostLines; i++)
            {
                s_costLines.Add(AddText(view, "", y, 15, Plain, 24f));
                y -= 24f;
            }

            s_upgrade = AddButton(view, "Upgrade", new Vector2(0f, -460f), 160f, OnUpgradeClicked);
        }

        private static void AddCompassButton(Transform parent, string label, float degrees, float x, float y)
        {
            // Each button captures its own degrees, sets the heading outright and redraws straight
            // away.
            AddButton(parent, label, new Vector2(x, y), 70f, () =>
            {
                if (s_roost != null) { s_roost.SetHeading(degrees); Refresh(); }
            });
        }

        private static Text AddText(Transform parent, string value, float y, int size, Color color, float height)
        {
            // Every text is 280 pixels wide and centred under the panel's top edge at offset y;
            // callers change the alignment where they need to.
            var obj = GUIManager.Instance.CreateText(value, parent,
                new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, y),
                GUIManager.Instance.AveriaSerifBold, size, color, true, Color.black, 280f, height, false);
            var text = obj.GetComponent<Text>();
            text.alignment = TextAnchor.MiddleCenter;
            return text;
        }

        private static Button AddButton(Transform parent, string label, Vector2 pos, float width,
            UnityEngine.Events.UnityAction onClick, float height = 34f)
        {
            // Buttons use the same top-centre anchoring as texts, so pos.x is measured from the
            // panel's centre line.
            var obj = GUIManager.Instance.CreateButton(label, parent,
                new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), pos, width, height);
            var button = obj.GetComponent<Button>();
            button.onClick.AddListener(onClick);
            return button;
        }

        private static void SetLabel(Button button, string label)
        {
            // The label is the button's child Text, so renaming it needs no stored reference.
            var text = button.GetComponentInChildren<Text>();
            if (text != null)
            {
                text.text = label;
            }
        }

        private static void SwitchTab(Tab tab)
        {
            // Redraws at once instead of waiting for the timer.
            s_tab = tab;
            Refresh();
        }

        private static void Refresh()
        {
            // The timer moves before the null check, so a call without a roost still delays the
            // next timed redraw.
            s_nextRefresh = Time.time + 0.5f;
            if (s_roost == null)
            {
                return;
            }

            s_title.text = s_roost.RoostName;

            SetLabel(s_scoutTab, s_tab == Tab.Scout ? "> Scout" : "Scout");
            SetLabel(s_roostTab, s_tab == Tab.Roost ? "> Roost" : "Roost");

            // Only one view is active, so the hidden tab's widgets neither show nor take clicks.
            s_scoutView.SetActive(s_tab == Tab.Scout);
            s_roostView.SetActive(s_tab == Tab.Roost);

            if (s_tab == Tab.Scout)
            {
                RefreshScout();
            }
            else
            {
                RefreshRoost();
            }
        }

        private static void RefreshScout()
        {
            var trip = s_roost.Trip;
            var now = Scouting.Now;
            // Trip times are compared against Scouting.Now, not Time.time.
            var away = trip != null && trip.IsAway(now);

            // Three states: away shows distance, direction and time left (ReturnAt minus now);
            // back but unreported names the player whose news it is; otherwise ready.
            if (away)
            {
                var towards = Scouting.CompassName(Scouting.Heading(trip.From, trip.Target));
                s_status.text = "<color=#ff9a40>Out scouting " + Scouting.FormatDistance(trip.Distance)
                              + " " + towards + "</color> - back in " + Scouting.FormatDuration(trip.ReturnAt - now);
            }
            else if (trip != null && !trip.Reported)
            {
                s_status.text = "<color=yellow>Back - its news is for " + trip.Sender + "</color>";
            }
            else
            {
                s_status.text = "Ready to scout";
            }

            var heading = s_roost.Heading;
            // {0:0} rounds to whole degrees, so a heading of 44.6 shows as "45°" followed by its
            // compass name.
            s_direction.text = string.Format("Direction: {0:0}° {1}", heading, Scouting.CompassName(heading));

            var max = s_roost.MaxRange;
            // The planned distance is the horizontal gap from the roost to PlannedTarget.
            var planned = Scouting.DistanceXZ(s_roost.transform.position, s_roost.PlannedTarget);
            s_distance.text = "Distance: " + Scouting.FormatDistance(planned)
                            + "  <color=#a8a49a>(max " + Scouting.FormatDistance(max) + ")</color>";

            var info = "Trip: " + Scouting.FormatDuration(s_roost.PlannedSeconds) + " there and back";
            // Meal and trip lines appear only when those options are on; Brings adds a line only
            // when it returns text.
            if (Plugin.UseFood.Value)
            {
                info += "\n" + s_roost.MealsStatus;
            }
            if (RavenRoost.TripsLimited)
            {
                info += "\n" + s_roost.TripsStatus;
            }
            var brings = Brings();
            if (brings.Length > 0)
            {
                info += "\n<color=#a8a49a>" + brings + "</color>";
            }
            s_info.text = info;

            s_feed.gameObject.SetActive(Plugin.UseFood.Value);
            // Sending needs the raven home, willing to fly and at least one trip left.
            s_send.interactable = !away && !s_roost.RefusesToFly && s_roost.TripsLeft > 0;
            SetLabel(s_send, away ? "Raven away" : "Send raven");

            var last = s_roost.LastReport;
            // An empty LastReport shows a grey placeholder instead of a blank box.
            s_report.text = string.IsNullOrEmpty(last)
                ? "<color=#a8a49a>No trips yet.</color>"
                : last;

            s_copy.gameObject.SetActive(Plugin.ShareReports.Value);
            s_copy.interactable = s_roost.HasReportToCopy;
        }

        private static void RefreshRoost()
        {
            var tier = s_roost.Tier;
            s_tierHeader.text = tier.Name;
            // {1:0.##} drops trailing zeros: 1.5 shows as "1.5", 2.0 as "2", 1.234 as "1.23".
            s_tierStats.text = string.Format(
                "{0}\nRange x{1:0.##}  ({2} with the next meal)\n",
                tier.Biome, tier.RangeMultiplier, Scouting.FormatDistance(s_roost.MaxRange))
                + string.Format("Speed x{0:0.##}   Sight x{1:0.##}\n", tier.SpeedMultiplier, tier.SightMultiplier)
                + Sees(tier.Index);

            var next = s_roost.NextTier;
            // At the top tier the cost lines are blanked and the Upgrade button is hidden, so
            // nothing stale remains from a lower tier.
            if (next == null)
            {
                s_nextHeader.text = "Highest tier reached";
                foreach (var line in s_costLines)
                {
                    line.text = "";
                }
                s_upgrade.gameObject.SetActive(false);
                return;
            }

            // NewSight's additions fall inside the grey tag, which closes after them.
            s_nextHeader.text = string.Format("Next: {0}\n<color=#a8a49a>range x{1:0.##}, speed x{2:0.##}",
                next.Name, next.RangeMultiplier, next.SpeedMultiplier) + NewSight(tier, next) + "</color>";

            var costs = next.Requirements();
            // With no local player, have stays 0 for every line, so no line is met.
            var inventory = Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory() : null;
            // Starts from Costs.Missing over the whole list, then each shown line can only turn it
            // off.
            var affordable = Costs.Missing(costs).Count == 0;
            for (var i = 0; i < s_costLines.Count; i++)
            {
                if (i >= costs.Count)
                {
                    s_costLines[i].text = "";
                    continue;
                }

                var itemData = Costs.ItemData(costs[i].Prefab);
                // Counted by the item's shared name, so all stacks of that item in the inventory
                // add up.
                var have = itemData != null && inventory != null
                    ? inventory.CountItems(itemData.m_shared.m_name) : 0;
                // A cost whose prefab does not exist in the game is never met, and it is shown in
                // red; an item listed twice is met only when its total is.
                var met = itemData != null && have >= Costs.Needed(costs, costs[i].Prefab);
                affordable &= met;
                // Red for a prefab that does not exist, green when met, orange when short.
                var colour = itemData == null ? "#ff6060" : (met ? "#a0e080" : "#ff9a40");
                // The line shows its own Amount: with 4 held and Amount 10 it reads "Name: 4/10"
                // in orange.
                s_costLines[i].text = itemData == null
                    ? "<color=" + colour + ">" + costs[i].Prefab + " (not in this game - see config)</color>"
                    : string.Format("<color={0}>{1}: {2}/{3}</color>",
                        colour, Costs.DisplayName(costs[i].Prefab), have, costs[i].Amount);
            }

            s_upgrade.gameObject.SetActive(true);
            // Disabled unless every requirement is met.
            s_upgrade.interactable = affordable;
        }

        private static string Sees(int tier)
        {
            // Builds the sight line from the tier index: with both flags set it reads "Spots
            // places and ore and wild food".
            var spots = new List<string>();
            if (RoostTiers.SpotsOre(tier))
            {
                spots.Add("ore");
            }
            if (RoostTiers.SpotsFood(tier))
            {
                spots.Add("wild food");
            }
            return spots.Count == 0
                ? "Spots places"
                : "Spots places and " + string.Join(" and ", spots);
        }

        /// <summary>What the next tier will add over this one - nothing when nothing changes.</summary>
        private static string NewSight(RoostTier now, RoostTier next)
        {
            // Lists only gains: a flag off now and on next, or a wider sight. For 1.0 rising to
            // 1.25 with ore newly spotted it returns ", spots ore, sees wider".
            var gains = new List<string>();
            if (!RoostTiers.SpotsOre(now.Index) && RoostTiers.SpotsOre(next.Index))
            {
                gains.Add("spots ore");
            }
            if (!RoostTiers.SpotsFood(now.Index) && RoostTiers.SpotsFood(next.Index))
            {
                gains.Add("spots wild food");
            }
            // The 0.001 margin keeps tiny float differences from counting as a gain.
            if (next.SightMultiplier > now.SightMultiplier + 0.001f)
            {
                gains.Add("sees wider");
            }
            return gains.Count == 0 ? "" : ", " + string.Join(", ", gains);
        }

        private static string Brings()
        {
            // A world without a map overrides the NoMapMode setting.
            if (Scouting.WorldHasNoMap)
            {
                return "No-map world: it brings a Scout Report";
            }
            switch (Plugin.NoMapMode.Value)
            {
                case Plugin.NoMapBehaviour.ReportOnly:
                    return "It brings a Scout Report (no map changes)";
                case Plugin.NoMapBehaviour.Both:
                    return "Map pins and a Scout Report";
                default:
                    // Returns an empty string when the map is on, and RefreshScout then adds no
                    // line.
                    return Game.m_noMap ? "Your map is off: it brings a Scout Report" : "";
            }
        }

        private static void Turn(float degrees)
        {
            if (s_roost != null)
            {
                // Adds the step to the current heading; SetHeading decides how values past 360 or
                // below 0 are stored.
                s_roost.SetHeading(s_roost.Heading + degrees);
                Refresh();
            }
        }

        private static void Stretch(float metres)
        {
            if (s_roost != null)
            {
                // Adds to PlannedDistance; SetDistance decides any limit.
                s_roost.SetDistance(s_roost.PlannedDistance + metres);
                Refresh();
            }
        }

        private static void OnFeedClicked()
        {
            var player = Player.m_localPlayer;
            if (s_roost != null && player != null)
            {
                // FeedBest gets the local player so it can act on that player's items.
                s_roost.FeedBest(player);
                Refresh();
            }
        }

        private static void OnCopyClicked()
        {
            // No Refresh follows, so the Copy button's state updates on the next timed redraw.
            var player = Player.m_localPlayer;
            if (s_roost != null && player != null)
            {
                s_roost.CopyReport(player);
            }
        }

        private static void OnClearFoodPinsClicked()
        {
            // Needs only a local player, not a roost; it acts on the map's food pins.
            var player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            var removed = ScoutMap.ClearFoodPins();
            // The message pluralises: 1 gives "Removed 1 food pin", 3 gives "Removed 3 food pins".
            player.Message(
                MessageHud.MessageType.Center,
                removed == 0
                    ? "No food pins on your map"
                    : string.Format("Removed {0} food pin{1} from your map", removed, removed == 1 ? "" : "s"));
        }

        private static void OnSendClicked()
        {
            var player = Player.m_localPlayer;
            if (s_roost != null && player != null)
            {
                // Redraws right after sending so the status and the Send button update without
                // waiting for the timer.
                s_roost.Send(player);
                Refresh();
            }
        }

        private static void OnUpgradeClicked()
        {
            var player = Player.m_localPlayer;
            if (s_roost != null && player != null)
            {
                // Redraws at once so the new tier, costs and button state show immediately.
                s_roost.Upgrade(player);
                Refresh();
            }
        }
    }
}
