using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace RavenScout;

/// <summary>
/// The scout's report: how far and which way the trip went, the biomes it crossed, and where
/// each thing seen lies, measured from where the trip started.
/// </summary>
internal static class ScoutWords
{
    /// <summary>At most this many place lines are written; the rest are only counted.</summary>
    private const int MaxPlaceLines = 10;

    /// <param name="roost">Where the trip starts.</param>
    static string Spot(Vector3 roost, Vector3 p)
    {
        string sitting = Terrain(p);
        // Empty parts are dropped so no stray spaces are left when there is no terrain or no named
        // biome.
        string where = string.Join(" ", new[] { sitting, BiomePhrase(Biome(p)) }.Where(s => s.Length > 0));
        string way = Where(Scouting.DistanceXZ(roost, p), Scouting.Heading(roost, p));
        return where.Length > 0 ? $"{where}, {way}" : way;
    }

    /// <summary>One biome stretch along the trail, and how far along it is.</summary>
    class BiomeStretch
    {
        public string Name;
        public float Distance;
    }

    public static string Write(ScoutTrip trip, List<Finding> findings, bool wildLand)
    {
        var text = new StringBuilder();

        float heading = Scouting.Heading(trip.From, trip.Target);
        text.Append($"Flew {Where(trip.Distance, heading)}");

        var along = BiomesAlong(trip.From, trip.Target);
        if (along.Count > 0)
        {
            text.Append(", over " + JoinAnd(along.Select(b => b.Name).ToList()));
        }
        text.Append('.');

        if (findings.Count == 0)
        {
            text.Append("\nSaw nothing worth a note.");
        }

        // Ore and food are counted further down, not listed place by place.
        var landmarks = findings
            .Where(f => f.Type != Finding.Kind.Ore && f.Type != Finding.Kind.Food)
            .OrderBy(f => Scouting.DistanceXZ(trip.From, f.Position))
            .ToList();

        // In the order they would be come across - nearest first. Several of one kind in the
        // same place become one line with a count.
        var places = new List<string>();
        var placeCounts = new Dictionary<string, int>();
        foreach (Finding f in landmarks)
        {
            // The key holds the label and the spot phrase joined by '|', so two finds share a line
            // only when both the label and the wording of the place match; the split below relies
            // on the first '|' ending the label.
            var key = $"{f.Label}|{Spot(trip.From, f.Position)}";
            if (!placeCounts.ContainsKey(key))
            {
                places.Add(key);
                placeCounts[key] = 0;
            }
            placeCounts[key]++;
        }

        // The nearest places get a line each; the rest are counted.
        foreach (var key in places.Take(MaxPlaceLines))
        {
            string[] parts = key.Split(new[] { '|' }, 2);
            int copies = placeCounts[key];
            text.Append($"\n- {parts[0]}{(copies > 1 ? $" x{copies}" : "")} {parts[1]}.");
        }
        if (places.Count > MaxPlaceLines)
        {
            // This counts every finding behind the unshown places, not the places themselves,
            // since each place adds its own count.
            text.Append($"\n...and {places.Skip(MaxPlaceLines).Sum(l => placeCounts[l])} more places.");
        }

        // Ore and food are counted per kind, with the nearest spot given.
        foreach (Finding.Kind kind in new[] { Finding.Kind.Ore, Finding.Kind.Food })
        {
            foreach (var group in findings.Where(f => f.Type == kind)
                .GroupBy(f => f.Label)
                .OrderBy(g => g.Min(f => Scouting.DistanceXZ(trip.From, f.Position))))
            {
                var totalCount = group.Sum(f => f.Count);
                var patches = group.Count();
                var nearest = group.OrderBy(f => Scouting.DistanceXZ(trip.From, f.Position)).First();
                // A count is shown only when it says more than the number of patches: three
                // patches of one each read as "in 3 patches", with no "x3".
                var count = totalCount > 1 && totalCount != patches ? $"{group.Key} x{totalCount}" : group.Key;
                var where = patches > 1
                    ? $" in {patches} {(kind == Finding.Kind.Food ? "patches" : "spots")}, nearest {Spot(trip.From, nearest.Position)}"
                    : $" {Spot(trip.From, nearest.Position)}";
                text.Append($"\n- {count}{where}.");
            }
        }

        // Every biome after the first gets a line saying where along the trail it begins.
        foreach (var b in along.Skip(1))
        {
            // Biome names ending in "s" are treated as plural: "The Mountains begin", "The Swamp
            // begins".
            text.Append($"\n{Capitalise(b.Name)} {(b.Name.EndsWith("s") ? "begin" : "begins")} {Where(b.Distance, heading)}.");
        }

        // The note is only written when ore or food spotting is switched on, since otherwise
        // nothing there would have been reported anyway.
        if (wildLand && (Plugin.SpotOres.Value || Plugin.SpotFood.Value))
        {
            text.Append("\nSome land was wild and unvisited: ore and plants there couldn't be seen.");
        }
        return text.ToString();
    }

    /// <summary>
    /// Distance and compass point in the player's chosen precision. Exact gives the
    /// figures; Rough buckets to a hundred metres or a tenth of a kilometre.
    /// </summary>
    public static string Where(float metres, float degrees)
    {
        string direction = Direction(degrees);
        switch (Plugin.ReportPrecision.Value)
        {
            case Plugin.Precision.Exact:
                return $"{Mathf.RoundToInt(metres)} m {Scouting.CompassName(degrees)} ({Mathf.RoundToInt(degrees)}°)";
            case Plugin.Precision.Rough:
                // Rough distances under 1000 m never go below 100 m: 40 m still reads as "about
                // 100 m".
                return metres < 1000
                    ? $"about {Mathf.Max(100, Mathf.RoundToInt(metres / 100) * 100)} m {direction}"
                    : $"about {metres / 1000:0.0} km {direction}";
        }

        // Reached when the precision setting is neither Exact nor Rough, giving worded distances
        // instead of figures.
        if (metres < 150)
        {
            return $"close by, to the {direction}";
        }
        if (metres < 650)
        {
            return $"about {Mathf.RoundToInt(metres / 100) * 100} m {direction}";
        }
        if (metres < 2000)
        {
            // Rounds to the nearest half kilometre: 1240 m gives 1 km, 1260 m gives 1.5 km. Values
            // from 650 m up to 749 m round to 0.5 km, so they fall back to hundreds of metres,
            // "about 700 m".
            float km = Mathf.Round(metres / 500) * 0.5f;
            return km >= 1f
                ? $"about {km:0.#} km {direction}"
                : $"about {Mathf.RoundToInt(metres / 100) * 100} m {direction}";
        }
        return $"far to the {direction}, over {Mathf.FloorToInt(metres / 1000)} km";
    }

    /// <summary>Eight points is plenty for a line between two places this far apart.</summary>
    static string Direction(float degrees)
    {
        string[] points = { "north", "north-east", "east", "south-east", "south", "south-west", "west", "north-west" };
        // Repeat brings any angle into 0 to 360 first; the % 8 folds 337.5° and above back to
        // north, e.g. 350 / 45 rounds to 8, and 8 % 8 is 0.
        return points[Mathf.RoundToInt(Mathf.Repeat(degrees, 360f) / 45f) % 8];
    }

    /// <summary>
    /// The biomes along the trail, sampled evenly - one every fifty metres. Each biome is
    /// listed once, where it is first met.
    /// </summary>
    static List<BiomeStretch> BiomesAlong(Vector3 from, Vector3 to)
    {
        var stretches = new List<BiomeStretch>();
        if (WorldGenerator.instance == null)
        {
            return stretches;
        }

        float distance = Scouting.DistanceXZ(from, to);
        // At least one step, so a zero-length trip still samples both ends without dividing by
        // zero. A 120 m trip gives 3 steps, with samples at 0, 40, 80 and 120 m.
        int steps = Mathf.Max(1, Mathf.CeilToInt(distance / 50f));
        for (int i = 0; i <= steps; i++)
        {
            Vector3 p = Vector3.Lerp(from, to, (float)i / steps);
            string name = BiomeName(Biome(p));
            // A biome met again later along the trail is not listed a second time, so its start
            // distance is where it was first met.
            if (name != null && stretches.All(b => b.Name != name))
            {
                // The first biome always starts at distance 0, which is why the start lines in
                // Write skip it.
                stretches.Add(new BiomeStretch { Name = name, Distance = distance * i / steps });
            }
        }
        return stretches;
    }

    static Heightmap.Biome Biome(Vector3 p) =>
        WorldGenerator.instance == null
            ? Heightmap.Biome.None
            : WorldGenerator.instance.GetBiome(p.x, p.z, 0.02f, false);

    /// <summary>Biomes without a name here are left out of the report.</summary>
    static string BiomeName(Heightmap.Biome biome)
    {
        switch (biome)
        {
            case Heightmap.Biome.Meadows: return "the Meadows";
            case Heightmap.Biome.BlackForest: return "the Black Forest";
            case Heightmap.Biome.Swamp: return "the Swamp";
            case Heightmap.Biome.Mountain: return "the Mountains";
            case Heightmap.Biome.Plains: return "the Plains";
            case Heightmap.Biome.Ocean: return "open sea";
            case Heightmap.Biome.Mistlands: return "the Mistlands";
            case Heightmap.Biome.AshLands: return "the Ashlands";
            case Heightmap.Biome.DeepNorth: return "the Deep North";
            default: return null;
        }
    }

    /// <summary>"in the Meadows", "on the Plains" - "on" is used for the Plains only.</summary>
    static string BiomePhrase(Heightmap.Biome biome)
    {
        if (biome == Heightmap.Biome.Ocean)
        {
            return "at sea";
        }
        var name = BiomeName(biome);
        if (name == null)
        {
            return "";
        }
        return biome == Heightmap.Biome.Plains ? $"on {name}" : $"in {name}";
    }

    /// <summary>
    /// What the ground there looks like beyond its biome: near water, or on a hill. Compares the
    /// height at the spot with eight samples on a fifty-metre circle around it.
    /// </summary>
    static string Terrain(Vector3 p)
    {
        WorldGenerator world = WorldGenerator.instance;
        // Open sea gets no terrain phrase, since BiomePhrase already says "at sea".
        if (world == null || !ZoneSystem.instance || Biome(p) == Heightmap.Biome.Ocean)
        {
            return "";
        }
        float water = ZoneSystem.instance.m_waterLevel;
        float centre = world.GetHeight(p.x, p.z);
        float around = 0f;
        // The centre counts as wet within one metre above the water level; the ring samples count
        // only when below it.
        bool wet = centre < water + 1f;
        for (int i = 0; i < 8; i++)
        {
            float a = i * Mathf.PI * 2f / 8;
            float h = world.GetHeight(p.x + Mathf.Sin(a) * 50f, p.z + Mathf.Cos(a) * 50f);
            around += h;
            wet |= h < water;
        }
        if (wet)
        {
            return "by the water";
        }
        // A hill means the spot stands more than six metres above the mean of the eight ring
        // samples.
        return centre - around / 8f > 6f ? "on a hill" : "";
    }

    /// <summary>"the Meadows, the Plains and the Black Forest" - and for two, "the Meadows and the Plains".</summary>
    static string JoinAnd(List<string> items)
    {
        // A single item is returned as is, and an empty list gives an empty string.
        return items.Count > 1
            ? string.Join(", ", items.Take(items.Count - 1)) + " and " + items.Last()
            : string.Join("", items);
    }

    static string Capitalise(string text)
    {
        return string.IsNullOrEmpty(text) ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);
    }
}
