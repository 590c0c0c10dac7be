/*
 * Plain data carriers for a scouting flight. ScoutTrip is a roost's current flight, Finding is one
 * spotted thing, TripResult is what a finished flight yields, and PendingReport is a report
 * waiting at a roost.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RavenScout;

internal class ScoutTrip
{
    public double SentAt;
    public double ReturnAt;
    public Vector3 From;
    public Vector3 Target;
    public string Sender = "";
    public bool Reported;
    public bool SenderNoMap;
    public float Meal = 1f;
    public int Tier;

    /// <summary>
    /// The raven counts as away only while now is strictly before ReturnAt.
    /// </summary>
    public bool IsAway(double now) => now < ReturnAt;
    /// <summary>
    /// The round-trip "R" format keeps the full SentAt value, so two sends from the same roost get
    /// distinct keys.
    /// </summary>
    public string Key(ZDOID roost) => $"{roost}:{SentAt:R}";
    public float Distance => Scouting.DistanceXZ(From, Target);
}

/// <summary>Something a raven spotted on its trip.</summary>
internal class Finding
{
    public Kind Type;
    public string Label;
    public Vector3 Position;
    /// <summary>
    /// Count starts at 1 for a single object and grows as objects are merged into it.
    /// </summary>
    public int Count = 1;

    /// <summary>
    /// These values are written as ints in packets, so the numbers must stay fixed.
    /// </summary>
    public enum Kind
    {
        Dungeon = 0,
        Boss = 1,
        Trader = 2,
        Other = 3,
        Ore = 4,
        Food = 5,
    }
}

/// <summary>The outcome of a finished trip.</summary>
internal class TripResult
{
    public string Key;
    public double SentAt;
    public double ReturnAt;
    public Vector3 From;
    public Vector3 Target;
    public string Sender = "";
    public float RevealRadius;
    public bool ApplyMap = true;
    public string RoostName = "";
    public string Report;
    public bool GaveReport;
    public string ReportText;
    public string Guide;
    public List<Finding> Findings = new();
}

/// <summary>A raven's report waiting at a roost.</summary>
internal class PendingReport
{
    public string Text;
    public string Roost;
    public int Day;
    public string Guide = "";
}
