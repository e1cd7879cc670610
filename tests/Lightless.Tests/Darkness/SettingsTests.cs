/*
 * Checks the config file the mod writes and its migration. Blocks splits the file text into a
 * block per key. The first test compares every ConfigEntry property of Settings with its block:
 * description, default, range line and current value. The theories check that a value written
 * before load is read and clamped, and that migration steps run only above the file's
 * ConfigVersion stamp, and only once.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace Lightless.Tests;

public class DarknessSettingsTests : ModRun
{
    // The file's blocks, by section and key: the comment lines above each "Key = value" line and that line.
    static Dictionary<(string, string), List<string>> Blocks(string text)
    {
        // Comment lines collect in pending until a key line closes the block, and a blank line or
        // a new section drops them, so only comments directly above a key count. For the lines
        // "[A]", "# x", "K = 1" the result is (A, K) mapped to ["# x", "K = 1"].
        var blocks = new Dictionary<(string, string), List<string>>();
        string section = "";
        var pending = new List<string>();
        // Trimming a trailing carriage return lets files with Windows line endings split the same
        // way.
        foreach (string line in text.Split('\n').Select(l => l.TrimEnd('\r')))
        {
            if (line.StartsWith("[")) { section = line.Trim('[', ']'); pending = []; }
            else if (line.Length == 0) pending = [];
            else if (line.StartsWith("#")) pending.Add(line);
            else { pending.Add(line); blocks[(section, line.Split('=')[0].Trim())] = pending; pending = []; }
        }
        return blocks;
    }

    [Fact]
    public void TheConfigFileHoldsEveryEntryWithItsDefaultDescriptionAndRange()
    {
        GameScene.Island();
        Load();

        // Reflects over the public properties of Settings and keeps those of ConfigEntryBase type,
        // so a newly added entry is checked without editing this test.
        var entries = typeof(Settings).GetProperties()
            .Where(p => typeof(ConfigEntryBase).IsAssignableFrom(p.PropertyType))
            .Select(p => (ConfigEntryBase)p.GetValue(Plugin.Settings)).ToList();
        var blocks = Blocks(File.ReadAllText(ConfigFile));

        // This is a lower bound, so adding settings keeps the test passing.
        Assert.True(entries.Count >= 148);
        // No two settings share a section and key.
        Assert.Equal(entries.Count, entries.Select(e => e.Definition).Distinct().Count());
        foreach (var entry in entries)
        {
            Assert.True(blocks.TryGetValue((entry.Definition.Section, entry.Definition.Key), out var block), entry.Definition + " is missing");
            Assert.NotEmpty(entry.Description.Description);
            // Only the first line of a multi-line description is checked, behind the two hash
            // marks BepInEx writes.
            Assert.Contains("## " + entry.Description.Description.Split('\n')[0], block);
            Assert.Contains("# Default value: " + TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType), block);
            if (entry.Description.AcceptableValues != null)
                Assert.Contains(block, l => l.StartsWith("# Acceptable value range: From "));
            // The key line must be the last line of its block and show the serialized current
            // value.
            Assert.Equal($"{entry.Definition.Key} = {entry.GetSerializedValue()}", block[^1]);
        }
    }

    [Theory]
    [InlineData("0.25", 0.25f, "0.25")]
    [InlineData("5", 1f, "1")] // above the 0..1 range: clamped
    public void AValueInTheFileBeforeLoadIsWhatTheMoonUses(string written, float moon, string stored)
    {
        // ConfigVersion 2 stamps the file, so no migration step changes the moon value.
        File.WriteAllText(ConfigFile, $"[General]\nConfigVersion = 2\n\n[Darkness]\nMoonIntensity = {written}\n");
        GameScene.Island(hour: 12f);

        Load();
        Frames(2);

        Assert.Equal(moon, GameScene.DayNight.moon.intensity, 4);
        Assert.Contains($"MoonIntensity = {stored}", File.ReadAllText(ConfigFile));
    }

    [Theory]
    [InlineData(null, Rarity.Disabled, -3.11f)] // a fresh file gets both steps
    [InlineData(0, Rarity.Disabled, -3.11f)]
    [InlineData(1, Rarity.Common, -3.11f)]      // only the second step
    [InlineData(2, Rarity.Common, 0f)]          // already stamped: left alone
    [InlineData(3, Rarity.Common, 0f)]          // stamped by a newer build
    public void MigrationAppliesOnlyTheStepsAboveTheFilesStamp(int? version, Rarity batteries, float standRight)
    {
        // With no version the file is never written and load starts fresh. Otherwise the file
        // carries a stamp, BatteriesRarity Common and Stand Right 0, which are the values the
        // migration steps overwrite.
        if (version != null)
            File.WriteAllText(ConfigFile, $"[General]\nConfigVersion = {version}\n\n[Refills]\nBatteriesRarity = Common\n\n[Stand]\nRight = 0\n");
        GameScene.Island();

        Load();

        Assert.Equal(batteries, Plugin.Settings.BatteriesRarity.Value);
        Assert.Equal(standRight, Plugin.Settings.StandRight.Value);
        // The stamp is raised to 2 but never lowered, so a file stamped 3 keeps 3.
        Assert.Contains($"ConfigVersion = {System.Math.Max(version ?? 0, 2)}", File.ReadAllText(ConfigFile));
    }

    [Fact]
    public void MigrationRunsOnceSoALaterChangeSurvivesTheNextLoad()
    {
        GameScene.Island();
        Load();
        Assert.Equal(Rarity.Disabled, Plugin.Settings.LampOilRarity.Value);
        Plugin.Settings.LampOilRarity.Value = Rarity.Rare;
        Unload();

        // The second load must not rerun the step that set LampOilRarity to Disabled.
        Load();

        Assert.Equal(Rarity.Rare, Plugin.Settings.LampOilRarity.Value);
        Assert.Contains("LampOilRarity = Rare", File.ReadAllText(ConfigFile));
    }
}
