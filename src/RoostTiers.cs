/*
 * Builds the roost's upgrade ladder from config. Each Add call in Bind appends one tier whose
 * Index is its position in the list and binds that tier's cost and multipliers in their own config
 * section. Get and Max only make sense after Bind has filled the list. SpotsOre and SpotsFood gate
 * ore and food spotting by a tier threshold. ValidateItems checks the upgrade costs once the item
 * database exists.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace RavenScout;

/// <summary>One roost tier: what upgrading to it costs and how much it multiplies the raven's range, speed and sight.</summary>
internal class RoostTier
{
    public int Index;
    public string Name;
    public string Biome;
    public ConfigEntry<string> Cost;
    public ConfigEntry<float> Range;
    public ConfigEntry<float> Speed;
    public ConfigEntry<float> Sight;    // multiplies RevealRadius and SpotRadius: how wide a strip this raven maps and sees

    /// <summary>
    /// Each multiplier is floored at 0.1, so a config value of 0 or below becomes 0.1 rather than
    /// zero.
    /// </summary>
    public float RangeMultiplier => Mathf.Max(0.1f, Range.Value);
    public float SpeedMultiplier => Mathf.Max(0.1f, Speed.Value);
    public float SightMultiplier => Mathf.Max(0.1f, Sight.Value);

    /// <summary>
    /// The cost string is parsed again on every call, so a config change is picked up the next time
    /// it is read.
    /// </summary>
    public List<Cost> Requirements() => Costs.Parse(Cost.Value);
}

/// <summary>
/// The roost's upgrade ladder. Every step is a config item - cost, range, speed, sight.
/// </summary>
internal static class RoostTiers
{
    public const string TierKey = "ravenscout_tier";

    internal static ConfigEntry<int> OresFromTier;
    internal static ConfigEntry<int> FoodFromTier;

    private static readonly List<RoostTier> s_tiers = new();
    private static bool s_validated;

    public static IReadOnlyList<RoostTier> All => s_tiers;
    /// <summary>
    /// An out-of-range index is clamped. A stored tier of 12 gives index 7 (Deep North Roost), and
    /// -1 gives Wooden.
    /// </summary>
    public static RoostTier Get(int index) => s_tiers[Mathf.Clamp(index, 0, s_tiers.Count - 1)];
    /// <summary>
    /// Max is the highest index, so it is 7 for the eight tiers Bind adds.
    /// </summary>
    public static int Max => s_tiers.Count - 1;

    public static void Bind(ConfigFile config)
    {
        OresFromTier = config.Bind("Tiers", "OresFromTier", 1,
            Plugin.Synced("Lowest roost tier whose raven spots ore (0 = Wooden, 1 = Bronze, ...). 0 = every roost."));
        FoodFromTier = config.Bind("Tiers", "FoodFromTier", 2,
            Plugin.Synced("Lowest roost tier whose raven spots wild food (also needs SpotFood = true). 0 = every roost."));

        // The order of these calls sets each tier's index, and the index is part of the section
        // name, so reordering them renames config sections.
        Add(config, "Wooden Roost", "Meadows", "", 1.0f, 1.0f, 1.0f);
        Add(config, "Bronze Roost", "Black Forest", "Bronze:5,BronzeNails:10", 1.25f, 1.1f, 1.0f);
        Add(config, "Iron Roost", "Swamp", "Iron:10,Guck:5", 1.5f, 1.2f, 1.25f);
        Add(config, "Silver Roost", "Mountains", "Silver:10,WolfPelt:4", 1.75f, 1.35f, 1.25f);
        Add(config, "Black Metal Roost", "Plains", "BlackMetal:10,LinenThread:10", 2.0f, 1.5f, 1.25f);
        Add(config, "Eitr Roost", "Mistlands", "BlackCore:2,Eitr:10,Carapace:10", 2.5f, 1.75f, 1.5f);
        Add(config, "Flametal Roost", "Ashlands", "FlametalNew:10,CelestialFeather:3", 3.0f, 2.0f, 1.5f);
        Add(config, "Deep North Roost", "Deep North", "FlametalNew:30,MoltenCore:2", 4.0f, 2.5f, 1.5f);
    }

    private static void Add(ConfigFile config, string name, string biome, string cost, float range, float speed, float sight)
    {
        // The count is read before adding, so it equals the new tier's position in the list.
        int index = s_tiers.Count;
        string section = $"Tier {index} - {name}";
        s_tiers.Add(new RoostTier
        {
            Index = index,
            Name = name,
            Biome = biome,
            Cost = config.Bind(section, "UpgradeCost", cost,
                Plugin.Synced(index == 0 ? "Not used: this is the tier you build." : "Items to upgrade to this tier, as PrefabName:Amount, comma-separated.")),
            Range = config.Bind(section, "Range", range,
                Plugin.Synced("Range multiplier; multiplies with BaseRange and the meal.")),
            Speed = config.Bind(section, "Speed", speed,
                Plugin.Synced("Speed multiplier; multiplies with the meal.")),
            Sight = config.Bind(section, "Sight", sight,
                Plugin.Synced("Multiplies RevealRadius and SpotRadius: how wide a strip this raven maps and sees.")),
        });
    }

    /// <summary>
    /// With OresFromTier at 1, the Wooden roost (tier 0) spots no ore, and Bronze and above do,
    /// provided SpotOres is on.
    /// </summary>
    public static bool SpotsOre(int tier) => Plugin.SpotOres.Value && tier >= OresFromTier.Value;
    public static bool SpotsFood(int tier) => Plugin.SpotFood.Value && tier >= FoodFromTier.Value;

    /// <summary>Once the items exist, warn once about upgrade costs that resolve to nothing.</summary>
    public static void ValidateItems()
    {
        // Returning before setting the flag while ObjectDB is missing lets a later call run the
        // check once the items exist.
        if (s_validated || !ObjectDB.instance) return;
        s_validated = true;

        // Tier 0 is skipped because its cost is not used.
        foreach (RoostTier tier in s_tiers.Skip(1))
        {
            List<string> missing = Costs.Missing(tier.Requirements());
            if (missing.Count > 0)
                Plugin.Log.LogWarning(
                    $"{tier.Name}: unknown upgrade item(s) {string.Join(", ", missing)} - this tier can't be reached until its UpgradeCost is changed in the config.");
        }
    }
}
