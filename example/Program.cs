// The host example: starts the plugin as BepInEx does, then performs one game action a script line.
// Usage: dotnet run --project example -- <game folder> [<script file>]; without a script, standard input.
using System.Text.RegularExpressions;
using Example;
using UnityEngine;

// Without a game folder nothing starts: the run ends with exit code 1 before the plugin is
// created.
if (args.Length == 0)
{
    Console.Error.WriteLine("Usage: dotnet run --project example -- <game folder> [<script file>]");
    return 1;
}

var game = Game.Start(args[0]);
using var script = args.Length > 1 ? File.OpenText(args[1]) : Console.In;

while (script.ReadLine() is { } line)
{
    // Splits at whitespace but keeps a double-quoted run as one word without its quotes, so spawn
    // Handgun "g 1" rifle gives spawn, Handgun, g 1 and rifle. An unclosed quote stays inside a
    // plain word.
    var words = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Select(match => match.Groups[1].Success ? match.Groups[1].Value : match.Value).ToArray();
    // Blank lines, and lines whose first word starts with #, are skipped without being echoed.
    if (words.Length == 0 || words[0].StartsWith('#')) continue;

    Console.WriteLine($"> {line.Trim()}");
    // Only the exception types named in the catch become an error line and let the script go on;
    // any other exception ends the run. Indexing past the given words throws
    // IndexOutOfRangeException, which is shown as missing argument.
    try
    {
        Run(words[0], words.Skip(1).ToArray());
    }
    catch (Exception exception) when (exception is ArgumentException or IndexOutOfRangeException or InvalidOperationException or FormatException or IOException)
    {
        Console.WriteLine($"error: {(exception is IndexOutOfRangeException ? "missing argument" : exception.Message)}");
    }
}

return 0;

void Run(string action, string[] arguments)
{
    switch (action)
    {
        case "frame":
            // Without a count, one frame runs; a count that is not a number throws
            // FormatException.
            var count = arguments.Length > 0 ? int.Parse(arguments[0]) : 1;
            Game.Frames(count);
            Console.WriteLine($"{count} frame(s) ran; time is {Time.time:0.000} s");
            break;
        case "load":
            WriteObject(game.Load(arguments[0], arguments[1]), arguments[1]);
            break;
        case "play":
            var source = Game.Play(arguments[0]);
            Console.WriteLine($"played {Describe(source.clip)}; volume {source.volume:0.00}, pitch {source.pitch:0.00}");
            break;
        case "spawn":
            var firearm = game.Spawn(arguments[0], arguments[1], arguments[2]);
            Console.WriteLine($"spawned {arguments[0]} '{firearm.ObjectWrapper.ItemID}' with audio set '{arguments[2]}'");
            break;
        case "event":
            game.PlayEvent(arguments[0], arguments[1]);
            break;
        case "fire":
            game.Fire(arguments[0]);
            break;
        case "charge":
            game.Charge(arguments[0]);
            Console.WriteLine($"worked the action of '{arguments[0]}'");
            break;
        case "slap":
            game.Slap(arguments[0]);
            Console.WriteLine($"slapped the handle of '{arguments[0]}'");
            break;
        case "mag-in":
            // The third word is optional. ElementAtOrDefault gives null when it is missing, so
            // only the word override makes the magazine play its own sound.
            game.LoadMagazine(arguments[0], arguments[1], arguments.ElementAtOrDefault(2) == "override");
            break;
        case "mag-out":
            game.EjectMagazine(arguments[0]);
            break;
        case "barrel":
            // Any second word other than on, off included, disables the extension.
            game.SetBarrelExtension(arguments[0], arguments[1] == "on");
            Console.WriteLine($"barrel extension of '{arguments[0]}' {(arguments[1] == "on" ? "enabled" : "disabled")}");
            break;
        case "keys":
            // Each word must be a KeyCode name. For example, keys LeftControl R followed by frame
            // reaches the plugin's Ctrl+R reload when its keybind setting is on.
            EngineLoop.PressKeys(arguments.Select(Enum.Parse<KeyCode>).ToArray());
            Console.WriteLine($"keys held and down next frame: {string.Join(" ", arguments)}");
            break;
        case "config":
            Game.SetConfig(arguments[0], arguments[1], arguments[2]);
            Console.WriteLine($"set [{arguments[0]}] '{arguments[1]}' to {arguments[2]}");
            break;
        case "old-loader":
            Console.WriteLine($"the older loader played {Describe(Game.RunOldLoader(arguments[0]).clip)}");
            break;
        default:
            throw new ArgumentException($"unknown action '{action}'");
    }
}

string Describe(AudioClip clip) => $"'{clip.name}' ({clip.samples} samples, {clip.channels} channel(s), {clip.frequency} Hz)";

string DescribeTexture(Texture texture) => texture == null ? "none" : $"'{texture.name}' {texture.width}x{texture.height}";

void WriteObject(GameObject gameObject, string assetName)
{
    if (gameObject == null)
    {
        Console.WriteLine($"no object '{assetName}' was loaded");
        return;
    }

    Console.WriteLine($"loaded '{gameObject.name}'");
    // Lists every material of every mesh renderer under the object, its main texture first and
    // then each other texture property, so replaced textures show by name and size.
    foreach (var material in gameObject.GetComponentsInChildren<MeshRenderer>().SelectMany(renderer => renderer.sharedMaterials))
    {
        var others = material.GetTexturePropertyNames().Where(property => property != "_MainTex")
            .Select(property => $", {property} {DescribeTexture(material.GetTexture(property))}");
        Console.WriteLine($"  material '{material.name}': main texture {DescribeTexture(material.mainTexture)}{string.Concat(others)}");
    }

    foreach (var filter in gameObject.GetComponentsInChildren<MeshFilter>())
        Console.WriteLine($"  mesh filter '{filter.name}': mesh '{filter.sharedMesh?.name}'");
}
