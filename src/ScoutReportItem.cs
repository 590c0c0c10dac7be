using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
namespace RavenScout
{
    /// <summary>
    /// The tradeable reports. A paper item whose text and originating roost travel
    /// with it in the item's custom data, and it shows the text as a tooltip.
    /// </summary>
    internal static class ScoutReportItem
    {
        /// <summary>Prefab name of the report item, cloned from "LeatherScraps".</summary>
        public const string PrefabName = "RavenScoutReport";

        private const string TextKey = "ravenscout_text";
        private const string RoostKey = "ravenscout_roost";
        private const string DayKey = "ravenscout_day";

        /// <summary>Custom data key: the finds its feather guide points to, "label|x|z;label|x|z".</summary>
        public const string GuideKey = "ravenscout_guide";

        /// <summary>Custom data key: how many more tries its feather guide allows.</summary>
        public const string GuideUsesKey = "ravenscout_guideuses";

        // The report's own shared data, so a report can be recognised by it.
        private static ItemDrop.ItemData.SharedData s_shared;

        public static void Register()
        {
            var config = new ItemConfig
            {
                Name        = "Scout Report",
                Description = "What a scouting raven saw on its trip, written down at the roost.",
                Icon        = CreateIcon()
            };
            var item = new CustomItem(PrefabName, "LeatherScraps", config);

            // These settings live on the shared data, so every report made from this prefab gets
            // them; a stack size of 1 keeps two reports with different text from merging.
            var shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_maxStackSize      = 1;
            shared.m_weight            = 0.1f;
            shared.m_teleportable      = true;
            shared.m_value             = 0;
            // Kept so IsReport can recognise a report by reference even when its drop prefab is
            // not set.
            s_shared = shared;

            ItemManager.Instance.AddItem(item);
        }

        /// <summary>
        /// Whether this item is a report, either by its drop prefab's name or by its
        /// shared data.
        /// </summary>
        public static bool IsReport(ItemDrop.ItemData item)
        {
            // Either test suffices: a clone made by Create carries the prefab as its drop prefab,
            // while an item whose drop prefab is unset still shares the registered shared data.
            return item != null
                && ((item.m_dropPrefab != null && item.m_dropPrefab.name == PrefabName)
                    || (s_shared != null && item.m_shared == s_shared));
        }

        /// <summary>
        /// Builds a report holding the text, the roost's name and the day.
        /// <paramref name="guide"/> is optional: when given, the report also carries
        /// a feather guide with its number of uses.
        /// </summary>
        public static ItemDrop.ItemData Create(string text, string roost, int day, string guide)
        {
            // Before ObjectDB exists, or when the prefab was never registered, no report can be
            // made and callers get null.
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(PrefabName) : null;
            var itemDrop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (itemDrop == null)
            {
                return null;
            }

            // A clone, so the custom data written below belongs to this report alone and not to
            // the prefab's item.
            var item = itemDrop.m_itemData.Clone();
            item.m_stack = 1;
            // Setting the drop prefab lets IsReport match by name and lets the item be dropped
            // into the world as this prefab.
            item.m_dropPrefab = prefab;
            // Null text and roost are stored as empty strings, which Tooltip then treats as
            // missing.
            item.m_customData[TextKey] = text ?? "";
            item.m_customData[RoostKey] = roost ?? "";
            item.m_customData[DayKey] = day.ToString();
            if (!string.IsNullOrEmpty(guide))
            {
                item.m_customData[GuideKey] = guide;
                // A negative configured count is stored as 0 uses.
                item.m_customData[GuideUsesKey] = Mathf.Max(0, Plugin.FeatherGuideUses.Value).ToString();
            }
            return item;
        }

        public static string Tooltip(ItemDrop.ItemData item)
        {
            string text;
            // A report without text shows only the empty-page line, without a caption or guide
            // line.
            if (!item.m_customData.TryGetValue(TextKey, out text) || string.IsNullOrEmpty(text))
            {
                return "\n\n<color=grey>The page is empty.</color>";
            }

            string roost, day;
            item.m_customData.TryGetValue(RoostKey, out roost);
            item.m_customData.TryGetValue(DayKey, out day);

            // Roost and day are optional; for example roost "Hill" and day "12" give "Scout report
            // from Hill, Day 12".
            var caption = string.IsNullOrEmpty(roost) ? "Scout report" : "Scout report from " + roost;
            if (!string.IsNullOrEmpty(day))
            {
                caption += ", Day " + day;
            }

            // Both the caption and the report text are escaped, since either can hold a roost name
            // or text that contains tags.
            return "\n\n<color=orange>" + Escape(caption) + "</color>\n"
                 + "<color=#e8dcc0>" + Escape(text) + "</color>" + FeatherGuide.TooltipLine(item);
        }

        /// <summary>
        /// Tooltips render rich text, so every &lt; is broken up with a zero-width
        /// space to keep it from being read as a tag.
        /// </summary>
        private static string Escape(string text)
        {
            return text.Replace("<", "<\u200B");
        }

        /// <summary>A parchment icon with a quill and a seal, drawn pixel by pixel.</summary>
        private static Sprite CreateIcon()
        {
            var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            var clear = new Color(0f, 0f, 0f, 0f);
            var paper = new Color(0.86f, 0.77f, 0.56f);
            var shadow = new Color(0.74f, 0.63f, 0.42f);
            var ink = new Color(0.22f, 0.15f, 0.09f);
            var rule = new Color(0.55f, 0.43f, 0.26f);
            var seal = new Color(0.7f, 0.12f, 0.08f);

            for (var y = 0; y < 64; y++)
            {
                for (var x = 0; x < 64; x++)
                {
                    var color = clear;
                    // Shifts each row by up to one pixel left or right, which gives the page its
                    // wavy sides.
                    var shake = (int)(Mathf.Sin(y * 0.45f) * 1.5f);
                    if (x >= 8 + shake && x <= 55 + shake && y >= 7 && y <= 56)
                    {
                        // A wavy edge, with speckles across the page.
                        color = (x <= 9 + shake || x >= 54 + shake || y <= 8 || y >= 55)
                            ? rule : (((x + y) % 11 == 0) ? shadow : paper);
                    }
                    texture.SetPixel(x, y, color);
                }
            }

            // The quill: a dashed curve from lower left to upper right.
            for (var i = 0; i <= 40; i++)
            {
                // Skips the last two steps of every six, which draws the quill as dashes.
                if (i % 6 >= 4)
                {
                    continue;
                }
                var t = i / 40f;
                var qx = Mathf.RoundToInt(Mathf.Lerp(15f, 44f, t));
                var qy = Mathf.RoundToInt(Mathf.Lerp(16f, 44f, t) + Mathf.Sin(t * Mathf.PI) * 6f);
                texture.SetPixel(qx, qy, ink);
                texture.SetPixel(qx + 1, qy, ink);
                texture.SetPixel(qx, qy + 1, ink);
            }

            // A seal in the upper right.
            for (var d = -4; d <= 4; d++)
            {
                texture.SetPixel(46 + d, 46 + d, seal);
                texture.SetPixel(47 + d, 46 + d, seal);
                texture.SetPixel(46 + d, 46 - d, seal);
                texture.SetPixel(47 + d, 46 - d, seal);
            }
            // A cross in the lower right.
            for (var d = -5; d <= 5; d++)
            {
                texture.SetPixel(44 + d, 18, ink);
                texture.SetPixel(44, 18 + d, ink);
            }
            // And its diagonals.
            for (var d = -2; d <= 2; d++)
            {
                texture.SetPixel(44 + d, 18 + d, ink);
                texture.SetPixel(44 + d, 18 - d, ink);
            }

            texture.Apply();
            texture.filterMode = FilterMode.Bilinear;
            return Sprite.Create(texture, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
        }
    }
}
