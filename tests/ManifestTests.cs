/*
 * Checks how addon manifests are read, either by the Addon constructor on folders written to disk
 * or by AddonManifestParser.ParseJson on a string. NewAddon writes a manifest into a Pkg/A folder.
 * It then gives Addon that folder plus the folder two levels above it as the base. So relative
 * paths resolve against the addon folder and must stay inside the base. Paths flattens a mapping's
 * references into strings so a whole list can be compared in one assertion.
 */
using System;
using System.IO;
using System.Linq;
using Cyneno.SideloaderMint.Addons;
using Cyneno.SideloaderMint.Addons.Data;
using Xunit;
using static Cyneno.SideloaderMint.Addons.AddonManifest;
using static Cyneno.SideloaderMint.Tests.PluginFixture;

namespace Cyneno.SideloaderMint.Tests;

/// <summary>Manifests read through Addon's constructor (on folders written here) or ParseJson.</summary>
[Collection("Plugin")]
public class ManifestTests
{
    /// <summary>The fixture starts the plugin, which sets Plugin.Log for the "$schema" debug log.</summary>
    public ManifestTests(PluginFixture fixture)
    {
    }

    private static (Addon Addon, string Folder) NewAddon(string manifest)
    {
        var folder = WriteAddon(NewFolder(), "Pkg", "A", manifest);
        // Path.GetFullPath resolves the two ".." steps, so the base is a plain absolute folder.
        // Seen from the addon folder, "../../" lands on the base and "../../../" leaves it.
        return (new Addon(folder, Path.GetFullPath(Path.Combine(folder, "..", ".."))), folder);
    }

    /// <summary>
    /// Any reference that is not a File becomes the literal "silence", so a muted entry shows up
    /// among real paths in the same array.
    /// </summary>
    private static string[] Paths(AssetMapping mapping) =>
        mapping.ResourceReferences.Select(r => r is AssetReference.File f ? f.FullPath : "silence").ToArray();

    [Fact]
    public void Revision1_GivesItsMappings_AndIgnoresPropertiesItDoesNotRead()
    {
        var (addon, folder) = NewAddon("""
            { "manifestRevision": "1", "name": "Old", "version": 3, "assetMappings": [
              { "type": "Texture", "path": "steel.png", "target": "guns:Steel:albedo", "note": "x" },
              { "type": "AudioClip", "path": "_mute", "target": "Beep" } ] }
            """);

        Assert.Equal("1", addon.Manifest.ManifestRevision);
        // With no disabled or priority fields the addon is enabled with priority 0. The name,
        // version and note fields are accepted but have no effect on these results.
        Assert.True(addon.Enabled);
        Assert.Equal(0, addon.Priority);
        Assert.Equal([AssetType.Texture, AssetType.AudioClip], addon.Manifest.AssetMappings.Select(m => m.AssetType));
        Assert.Equal(["guns:Steel:albedo"], addon.Manifest.AssetMappings[0].Targets);
        Assert.Equal([Path.Combine(folder, "steel.png")], Paths(addon.Manifest.AssetMappings[0]));
        // Revision 1 knows no silence: "_mute" stays a file.
        Assert.Equal([Path.Combine(folder, "_mute")], Paths(addon.Manifest.AssetMappings[1]));
    }

    [Fact]
    public void Revision2_MergesTargetsAndPaths_DropsDisabledMappings_KeepsRangesAndMutes()
    {
        // The top-level disabled and priority fields feed Addon.Enabled and Priority. The GunSound
        // mapping with its own disabled true is dropped, which is why only two mappings remain.
        var (addon, folder) = NewAddon("""
            { "$schema": "s.json", "manifestRevision": "2", "disabled": true, "priority": 7, "assetMappings": [
              { "type": "AudioClip", "targets": ["A", "B"], "target": "C", "paths": ["x.wav", "_mute"], "path": "y.wav",
                "soundVolume": [0.5, 1], "soundVolumeMultiplier": [2, 3], "soundPitch": [0.8, 0.9], "soundPitchMultiplier": [1.1, 1.2] },
              { "type": "GunSound", "target": "M4A1:Shot", "path": "shot.wav", "disabled": true },
              { "type": "Texture", "target": "T", "path": "_mute", "disabled": false } ] }
            """);

        Assert.Equal("2", addon.Manifest.ManifestRevision);
        Assert.False(addon.Enabled);
        Assert.Equal(7, addon.Priority);
        Assert.Equal(2, addon.Manifest.AssetMappings.Length);

        var audio = Assert.IsType<AssetMapping.Audio>(addon.Manifest.AssetMappings[0]);
        Assert.Equal(AssetType.AudioClip, audio.AssetType);
        // The plural array comes first and the singular field is appended: targets [A, B] plus
        // target C gives A, B, C. Paths merge the same way, with "_mute" kept in its place as
        // silence.
        Assert.Equal(["A", "B", "C"], audio.Targets);
        Assert.Equal([Path.Combine(folder, "x.wav"), "silence", Path.Combine(folder, "y.wav")], Paths(audio));
        // Each two-number range is taken in the given order as a float array.
        Assert.Equal([0.5f, 1f], audio.VolumeRange);
        Assert.Equal([2f, 3f], audio.VolumeMultiplierRange);
        Assert.Equal([0.8f, 0.9f], audio.PitchRange);
        Assert.Equal([1.1f, 1.2f], audio.PitchMultiplierRange);

        // "_mute" is silence only for the audio types.
        var texture = addon.Manifest.AssetMappings[1];
        Assert.IsNotType<AssetMapping.Audio>(texture);
        Assert.Equal([Path.Combine(folder, "_mute")], Paths(texture));
    }

    [Theory]
    [InlineData("""{ "manifestRevision": "2", "assetMappings": [ """)]
    [InlineData("""{ "manifestRevision": "3", "assetMappings": [] }""")]
    [InlineData("""{ "manifestRevision": "2", "assetMapings": [] }""")]
    [InlineData("""{ "manifestRevision": "1", "assetMappings": [ { "type": "AudioClip", "path": "a.wav" } ] }""")]
    public void AnInvalidManifest_GivesInvalidManifest_AndAddonRefusesIt(string manifest)
    {
        // The cases are truncated JSON, revision 3, the misspelt key assetMapings, and a revision
        // 1 audio entry without a target.
        var invalid = Assert.IsType<AddonManifestParser.ParsingResult.InvalidManifest>(AddonManifestParser.ParseJson(manifest, NewFolder()));
        Assert.NotEmpty(invalid.ValidationErrors);

        // Assert.Throws matches the exact type, so the constructor must throw a plain Exception,
        // not a subclass. Its message must include the parser's first error.
        var error = Assert.Throws<Exception>(() => NewAddon(manifest));
        Assert.StartsWith("The manifest is not valid", error.Message);
        Assert.Contains(invalid.ValidationErrors[0], error.Message);
    }

    [Fact]
    public void APathClimbingOutOfThePackageFolder_IsRefused()
    {
        // Three ".." steps climb above the base folder two levels over the addon, so the
        // constructor throws UnauthorizedAccessException.
        Assert.Throws<UnauthorizedAccessException>(() => NewAddon(Manifest("""{ "type": "AudioClip", "target": "A", "path": "../../../Other/a.wav" }""")));
        // Inside the package but outside the addon's own folder is allowed.
        NewAddon(Manifest("""{ "type": "AudioClip", "target": "A", "path": "../../shared.wav" }"""));
    }
}
