/*
 * Exercises the running plugin through the shared Plugin fixture, covering the log and settings
 * file from its start, addon enabling, priority, reloading and settings cleanup. Each test writes
 * addons, changes settings through Game.SetConfig, reloads, and checks how many samples the Clip
 * target plays. A replacement shows up as its own sample count, and no replacement as 44100.
 */
using System.IO;
using Cyneno.SideloaderMint.Patchers.Extensions;
using Example;
using UnityEngine;
using Xunit;
using static Cyneno.SideloaderMint.Tests.PluginFixture;

namespace Cyneno.SideloaderMint.Tests;

[Collection("Plugin")]
public class StartTests(PluginFixture fixture)
{
    private const string ClipMapping = """{ "type": "AudioClip", "target": "Clip", "path": "a.wav" }""";

    /// <summary>
    /// The sample count of the clip played for Clip shows which addon, if any, replaced it.
    /// </summary>
    private static int PlayedSamples() => Game.Play("Clip").clip.samples;

    [Fact]
    public void Start_LoadsTheValidAddon_LogsTheBrokenOne_AndWritesTheSettings()
    {
        // At start the fixture saw a Broken addon with the misspelt assetMapings key and one valid
        // addon. The failure is logged, and the count shows that only the valid addon loaded.
        Assert.Contains("Failed to load addon", fixture.StartLog);
        Assert.Contains("Broken", fixture.StartLog);
        Assert.Contains("assetMapings", fixture.StartLog);
        Assert.Contains("Found 1 addons, loaded 1", fixture.StartLog);

        foreach (var setting in new[] { "Enable keybind for addon reloading = True", "Clear uninstalled addons = True", "Verbose debug logs = False",
                     "Reload addons = False", "Disable all addons = False", "Addon Enabled: Pkg/Valid = True", "Addon Priority: Pkg/Valid = 0" })
            Assert.Contains(setting, fixture.StartConfig);
    }

    [Fact]
    public void AnAddonDisabledInTheSettings_AndDisableAllAddons_KeepItsReplacementsOut()
    {
        fixture.Load("A", Manifest(ClipMapping), ("a.wav", Wav.Pcm16(10, 8000)));
        Assert.Equal(10, PlayedSamples());

        Game.SetConfig("Addons - Enabled addons", "Addon Enabled: Pkg/A", "false");
        Reload();
        Assert.Equal(44100, PlayedSamples());

        // The addon is re-enabled first, so the 44100 below can only come from Disable all addons.
        Game.SetConfig("Addons - Enabled addons", "Addon Enabled: Pkg/A", "true");
        Game.SetConfig("Addons - All", "Disable all addons", "true");
        Reload();
        Assert.Equal(44100, PlayedSamples());
    }

    [Fact]
    public void Priority_DecidesWhichOfTwoAddonsClaimingOneTargetWins()
    {
        var folder = fixture.UseNewFolder();
        WriteAddon(folder, "Pkg", "A", Manifest(ClipMapping), ("a.wav", Wav.Pcm16(10, 8000)));
        WriteAddon(folder, "Pkg", "B", Manifest(5, ClipMapping), ("a.wav", Wav.Pcm16(20, 8000)));
        // B's priority 5 beats A's default 0, so B's 20-sample clip wins. Raising A to 9 reverses
        // this.
        Assert.Contains("1 target conflicts", Reload());
        Assert.Equal(20, PlayedSamples());

        Game.SetConfig("Addons - Priorities of addons", "Addon Priority: Pkg/A", "9");
        Reload();
        Assert.Equal(10, PlayedSamples());
    }

    [Fact]
    public void ReloadAddonsSetting_AndCtrlR_EachPickUpAnAddonAddedAfterTheStart()
    {
        var folder = fixture.UseNewFolder();
        // Reloading before the addon exists ensures that only the setting change below can pick it
        // up.
        Reload();
        WriteAddon(folder, "Pkg", "A", Manifest(ClipMapping), ("a.wav", Wav.Pcm16(10, 8000)));

        Capture(() => Game.SetConfig("Addons - All", "Reload addons", "true"));
        Assert.Equal(10, PlayedSamples());
        // The setting acts once and is written back as False.
        Assert.Contains("Reload addons = False", File.ReadAllText(ConfigFilePath));

        WriteAddon(folder, "Pkg", "B", Manifest(5, ClipMapping), ("a.wav", Wav.Pcm16(20, 8000)));
        // The key press only takes effect on the next engine frame.
        EngineLoop.PressKeys(KeyCode.LeftControl, KeyCode.R);
        Capture(EngineLoop.Frame);
        Assert.Equal(20, PlayedSamples());
    }

    [Fact]
    public void ClearUninstalledAddons_DropsARemovedAddonsEntries_WhileAnotherSettingKeepsItsValue()
    {
        var folder = fixture.UseNewFolder();
        WriteAddon(folder, "Pkg", "A", Manifest(ClipMapping), ("a.wav", Wav.Pcm16(10, 8000)));
        var removed = WriteAddon(folder, "Pkg", "Removed", Manifest(ClipMapping), ("a.wav", Wav.Pcm16(10, 8000)));
        Reload();
        Assert.Contains("Addon Enabled: Pkg/Removed", File.ReadAllText(ConfigFilePath));

        // Verbose debug logs is changed to show that a non-addon setting survives the cleanup. A's
        // priority is changed to show that a kept addon keeps its value.
        Game.SetConfig("_Developer Settings", "Verbose debug logs", "true");
        Game.SetConfig("Addons - Priorities of addons", "Addon Priority: Pkg/A", "3");
        Directory.Delete(removed, true);
        Reload();

        var config = File.ReadAllText(ConfigFilePath);
        Assert.DoesNotContain("Pkg/Removed", config);
        Assert.Contains("Verbose debug logs = True", config);
        Assert.Contains("Addon Priority: Pkg/A = 3", config);
    }
}
