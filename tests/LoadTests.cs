using System.IO;
using BepInEx.Bootstrap;
using RavenScout;
using Xunit;

public class LoadTests : Game
{
    [Fact]
    public void Load_WritesEverySectionAndUpgradesTheOldOtherNames()
    {
        Assert.Contains(Chainloader.Plugins, p => p is Plugin);
        string file = File.ReadAllText(Path.Combine("BepInEx", "config", Plugin.ModGuid + ".cfg"));
        foreach (string section in new[] { "Trip", "Report", "Keys", "Spotting", "Live", "Food", "Tiers", "Tier 0 - Wooden Roost", "Tier 7 - Deep North Roost" })
            Assert.Contains($"[{section}]", file);
        Assert.Equal(Plugin.OtherNames.DefaultValue, Plugin.OtherNames.Value);
        Assert.Contains("OtherNames = " + Plugin.OtherNames.DefaultValue, file);
    }
}
