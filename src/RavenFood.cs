using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace RavenScout
{
    /// <summary>
    /// Food items and the little stockpile of meals the raven's roost builds up, speed by speed.
    /// </summary>
    internal static class RavenFood
    {
        public const string MealsKey = "ravenscout_meals";

        // Raw meats named in the config; they have no food value of their own, so they get a set speed.
        private static HashSet<string> s_rawMeats;
        private static string s_rawMeatsSource;

        /// <summary>The flight speed an item buys, or 0 for non-food.</summary>
        public static float SpeedFor(ItemDrop.ItemData item)
        {
            if (item == null) return 0f;

            var shared = item.m_shared;
            if (shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable && shared.m_food > 0f)
            {
                // Food value 50 adds x1: 50 gives x2, 30 gives x1.6, held at the configured max.
                return Mathf.Min(Plugin.MaxFoodSpeed.Value, 1f + shared.m_food / 50f);
            }

            string prefab = item.m_dropPrefab ? item.m_dropPrefab.name : "";
            return RawMeats().Contains(prefab) ? Plugin.RawMeatSpeed.Value : 0f;
        }

        private static HashSet<string> RawMeats()
        {
            string raw = Plugin.RawMeatItems.Value ?? "";
            // The set is rebuilt only when the config text changes, so edits while running take
            // effect.
            if (s_rawMeats == null || raw != s_rawMeatsSource)
            {
                s_rawMeatsSource = raw;
                s_rawMeats = new HashSet<string>(raw.Split(',').Select(x => x.Trim())
                                                    .Where(x => x.Length > 0));
            }

            return s_rawMeats;
        }

        /// <summary>The best thing the raven will eat from an inventory, or null.</summary>
        public static ItemDrop.ItemData BestFood(Inventory inventory)
        {
            ItemDrop.ItemData best = null;
            float bestSpeed = 0f;
            foreach (var item in inventory.GetAllItems())
            {
                float speed = SpeedFor(item);
                // Equipped items are never picked, and ties keep the earlier item.
                if (speed > bestSpeed && !item.m_equipped)
                {
                    best = item;
                    bestSpeed = speed;
                }
            }

            return best;
        }


        public static List<float> ReadMeals(ZDO zdo)
        {
            var meals = new List<float>();
            string raw = zdo.GetString(MealsKey, "");
            foreach (string part in raw.Split(';'))
            {
                // Blank parts, parse failures and non-positive values are dropped, so an empty or
                // damaged string gives no meals.
                if (float.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out float speed)
                    && speed > 0f)
                {
                    meals.Add(speed);
                }
            }

            // Best food first.
            meals.Sort((a, b) => b.CompareTo(a));
            return meals;
        }

        public static void WriteMeals(ZDO zdo, List<float> meals)
        {
            // Sorts the caller's list in place, so the first meal stays the best one after
            // writing.
            meals.Sort((a, b) => b.CompareTo(a));
            // Invariant culture with up to 3 decimals keeps the text readable by ReadMeals
            // whatever the locale.
            zdo.Set(MealsKey, string.Join(";", meals.Select(m =>
                m.ToString("0.###", CultureInfo.InvariantCulture))));
        }

        /// <summary>"x2.2" style, for messages.</summary>
        public static string FormatSpeed(float speed)
        {
            return $"x{speed:0.##}";
        }
    }
}
