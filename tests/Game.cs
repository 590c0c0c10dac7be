using System;
using System.IO;
using System.Reflection;
using RavenScout;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The plugin loaded once per run as the host loads it (first over a config that still holds the
/// old shipped OtherNames), and a fresh world for each test. Log lines and messages are captured.
/// </summary>
public abstract class Game : IDisposable
{
    private static readonly StringWriter s_log = new StringWriter();
    private static bool s_started;

    protected readonly Host Host;

    protected Game()
    {
        if (!s_started)
        {
            s_started = true;
            System.Console.SetOut(s_log);
            string dir = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
            Directory.CreateDirectory(dir);
            string old = (string)typeof(Plugin).GetField("OtherNamesV1", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            File.WriteAllText(Path.Combine(dir, Plugin.ModGuid + ".cfg"), "[Spotting]\nOtherNames = " + old + "\n");
        }
        s_log.GetStringBuilder().Clear();
        Host = Host.Start();
    }

    protected Player Player => Host.Player;

    /// <summary>What was printed since the test began.</summary>
    protected static string Log => s_log.ToString();

    protected void Do(params string[] lines)
    {
        foreach (string line in lines) Host.Do(line);
    }

    public virtual void Dispose() { }
}
