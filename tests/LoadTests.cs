/*
 * Checks the plugin's load and unload. After FreshWorld starts, the chainloader holds the plugin
 * and its config file has every section, tiers 0 to 7 included. An outdated OtherNames value is
 * replaced by the current default, both in memory and in the file. Quitting removes every Harmony
 * patch owned by the mod's guid.
 */
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using RavenScout;
using Xunit;

public class LoadTests : FreshWorld
{
    [Fact]
    public void Load_WritesEverySectionAndUpgradesTheOldOtherNames()
    {
        Assert.Contains(Chainloader.Plugins, p => p is Plugin);
        string file = File.ReadAllText(Path.Combine("BepInEx", "config", Plugin.ModGuid + ".cfg"));
        foreach (string section in new[] { "Trip", "Report", "Keys", "Spotting", "Live", "Food", "Tiers", "Tier 0 - Wooden Roost", "Tier 7 - Deep North Roost" })
            Assert.Contains($"[{section}]", file);
        Assert.Contains("OtherNames: updated to the new default list", LoadLog);
        Assert.Equal(Plugin.OtherNames.DefaultValue, Plugin.OtherNames.Value);
        Assert.Contains("OtherNames = " + Plugin.OtherNames.DefaultValue, file);
    }
}

public class UnloadTests : FreshWorld
{
    [Fact]
    public void Quit_RemovesThePluginsPatches()
    {
        // This precondition keeps the later DoesNotContain check from passing only because nothing
        // was patched.
        Assert.Contains(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.ModGuid));
        Do("quit");
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.ModGuid));
    }
}
