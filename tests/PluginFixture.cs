/*
 * Sets up one shared running plugin for the test classes in the "Plugin" collection, and gives
 * them helpers to build game folders, addons and manifests and to capture console output. Each
 * test swaps in a fresh temp game folder, resets the base settings, writes addons under
 * BepInEx/plugins and reloads. Tests cannot run in parallel because Console.Out is redirected
 * process-wide and every test uses the same plugin instance.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Cyneno.SideloaderMint;
using Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Cyneno.SideloaderMint.Tests;

/// <summary>
/// Harmony's patches are process-wide, so the plugin starts once, as BepInEx starts it, on a game
/// folder with a valid addon and a broken one. Each test then points it at a folder of its own.
/// </summary>
public sealed class PluginFixture
{
    public PluginFixture()
    {
        var folder = NewFolder();
        // The valid addon maps one audio clip to a 10-frame 8000 Hz WAV. The broken one misspells
        // assetMappings, which the strict revision 2 reader rejects, so the start log holds a load
        // error as well as a success.
        WriteAddon(folder, "Pkg", "Valid", Manifest("""{ "type": "AudioClip", "target": "StartClip", "path": "a.wav" }"""), ("a.wav", Wav.Pcm16(10, 8000)));
        WriteAddon(folder, "Pkg", "Broken", """{ "manifestRevision": "2", "assetMapings": [] }""");

        // Capture wraps the whole start, so StartLog holds everything logged while the plugin
        // started.
        StartLog = Capture(() => Game = Game.Start(folder));
        StartConfig = File.ReadAllText(ConfigFilePath);
    }

    public Game Game { get; private set; }

    public string StartLog { get; }

    public string StartConfig { get; }

    /// <summary>
    /// This looks up the settings the plugin registered under its GUID, so it can only be read
    /// after the plugin has started.
    /// </summary>
    public static string ConfigFilePath => Sodalite.ModPanel.UniversalModPanel.GetPluginSettings("Cyneno.SideloaderMint").ConfigFilePath;

    /// <summary>A new game folder, with the base settings back at their defaults.</summary>
    public string UseNewFolder()
    {
        var folder = NewFolder();
        // Earlier tests may have changed these settings on the shared plugin, so they are set back
        // here before each test uses the new folder.
        Game.UseFolder(folder);
        Game.SetConfig("__General Settings", "Enable keybind for addon reloading", "true");
        Game.SetConfig("__General Settings", "Clear uninstalled addons", "true");
        Game.SetConfig("_Developer Settings", "Verbose debug logs", "false");
        Game.SetConfig("Addons - All", "Disable all addons", "false");
        return folder;
    }

    /// <summary>A new game folder holding one addon, Pkg/&lt;name&gt;, with the addons reloaded.</summary>
    public string Load(string name, string manifest, params (string Name, byte[] Content)[] files)
    {
        var folder = UseNewFolder();
        WriteAddon(folder, "Pkg", name, manifest, files);
        // The plugin only picks up the new addon on a reload, so the addon has to be written
        // first.
        Reload();
        return folder;
    }

    /// <summary>
    /// Returns what the reload logged.
    /// </summary>
    public static string Reload() => Capture(Plugin.TryReloadAddons);

    public static string NewFolder() => Directory.CreateTempSubdirectory("slm-game-").FullName;

    public static string WriteAddon(string gameFolder, string package, string name, string manifest, params (string Name, byte[] Content)[] files)
    {
        // This follows the layout the loader scans: each direct subfolder of a SideloaderMint
        // folder is one addon, and the package folder above it bounds that addon's file access.
        var folder = Path.Combine(gameFolder, "BepInEx", "plugins", package, "SideloaderMint", name);
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "manifest.json"), manifest);
        foreach (var file in files)
            File.WriteAllBytes(Path.Combine(folder, file.Name), file.Content);
        return folder;
    }

    /// <summary>A revision 2 manifest with the given mappings.</summary>
    public static string Manifest(params string[] mappings) => Manifest(null, mappings);

    /// <summary>
    /// A null priority leaves the property out. For example, Manifest(5, m) gives {
    /// "manifestRevision": "2", "priority": 5, "assetMappings": [ m ] }.
    /// </summary>
    public static string Manifest(int? priority, params string[] mappings) =>
        $$"""{ "manifestRevision": "2", {{(priority == null ? "" : $"\"priority\": {priority},")}} "assetMappings": [ {{string.Join(",", mappings)}} ] }""";

    /// <summary>What the action writes on standard output: logs, and the firearms' audio events.</summary>
    public static string Capture(Action action)
    {
        var original = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            action();
        }
        finally
        {
            // Restoring in finally keeps a throwing action from leaving later output redirected.
            Console.SetOut(original);
        }

        return output.ToString();
    }
}

/// <summary>
/// Every class in the "Plugin" collection shares the single PluginFixture instance.
/// </summary>
[CollectionDefinition("Plugin")]
public class PluginCollection : ICollectionFixture<PluginFixture>;

/// <summary>Test data: WAV files written byte by byte, and the head of a PNG file.</summary>
public static class Wav
{
    /// <summary>
    /// Sample i is i*100, so 10 mono frames give 20 bytes holding 0, 100, …, 900.
    /// </summary>
    public static byte[] Pcm16(int frames, int frequency, int channels = 1) =>
        Write(1, 16, channels, frequency, Enumerable.Range(0, frames * channels).SelectMany(i => BitConverter.GetBytes((short)(i * 100))).ToArray());

    public static byte[] Write(int format, int bits, int channels, int frequency, byte[] data, params (string Id, byte[] Content)[] chunksBeforeData)
    {
        var stream = new MemoryStream();
        var writer = new BinaryWriter(stream);
        writer.Write(Encoding.ASCII.GetBytes("RIFF"));
        writer.Write(0);
        writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        writer.Write(16);
        writer.Write((short)format);
        writer.Write((short)channels);
        writer.Write(frequency);
        // This is the byte rate. For 8000 Hz mono 16-bit it is 8000*1*16/8 = 16000.
        writer.Write(frequency * channels * bits / 8);
        writer.Write((short)(channels * bits / 8));
        writer.Write((short)bits);
        // The extra chunks go before data, so a reader has to walk the chunks to find it.
        foreach (var chunk in chunksBeforeData.Append(("data", data)))
        {
            writer.Write(Encoding.ASCII.GetBytes(chunk.Item1));
            writer.Write(chunk.Item2.Length);
            writer.Write(chunk.Item2);
            // An odd-sized chunk is followed by a zero pad byte. For example, a 3-byte LIST chunk
            // takes 4 bytes.
            if (chunk.Item2.Length % 2 == 1) writer.Write((byte)0);
        }

        return stream.ToArray();
    }

    public static byte[] PngHead(int width, int height)
    {
        // The bytes before offset 12 stay zero, IHDR sits at 12, and width and height are
        // big-endian at 16 and 20.
        var head = new byte[24];
        Encoding.ASCII.GetBytes("IHDR").CopyTo(head, 12);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(head.AsSpan(16), width);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(head.AsSpan(20), height);
        return head;
    }
}
