using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using RavenScout;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("UnloadLast", "tests")]

/// <summary>
/// The plugin loaded once per run as the host loads it (first over a config that still holds the
/// old shipped OtherNames), then a fresh world for each test; log lines and messages are kept, and
/// the settings a test changes are put back.
/// </summary>
public abstract class FreshWorld : IDisposable
{
    private static readonly StringWriter s_log = new StringWriter();
    private readonly List<Action> _restore = new List<Action>();

    protected static string LoadLog { get; private set; }
    protected readonly Host Host;

    protected FreshWorld()
    {
        if (LoadLog == null)
        {
            System.Console.SetOut(s_log);
            string dir = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
            Directory.CreateDirectory(dir);
            string old = (string)typeof(Plugin).GetField("OtherNamesV1", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            File.WriteAllText(Path.Combine(dir, Plugin.ModGuid + ".cfg"), "[Spotting]\nOtherNames = " + old + "\n");
            Host = Host.Start();
            LoadLog = s_log.ToString();
        }
        else Host = Host.Start();
        s_log.GetStringBuilder().Clear();
    }

    protected Player Player => Host.Player;

    /// <summary>What was printed since the test began.</summary>
    protected static string Log => s_log.ToString();

    protected void Do(params string[] lines)
    {
        foreach (string line in lines) Host.Do(line);
    }

    protected void Set<T>(ConfigEntry<T> entry, T value)
    {
        T old = entry.Value;
        _restore.Add(() => entry.Value = old);
        entry.Value = value;
    }

    /// <summary>A roost built 3 m north of the player, who looks at it.</summary>
    protected RavenRoost Build()
    {
        Do("give Wood 10", "give Feathers 4", "give FineWood 4", "build");
        return Player.GetHoverObject().GetComponent<RavenRoost>();
    }

    protected string LastMessage => Player.m_messages.LastOrDefault();

    protected static List<Minimap.PinData> Pins => Minimap.instance.Pins.Where(p => p.m_save).ToList();

    public void Dispose()
    {
        for (int i = _restore.Count - 1; i >= 0; i--) _restore[i]();
    }
}

/// <summary>Quitting unloads the plugin, so its test class runs after every other.</summary>
public class UnloadLast : ITestCollectionOrderer
{
    public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections) =>
        collections.OrderBy(c => c.DisplayName.Contains(nameof(UnloadTests)) ? 1 : 0);
}
