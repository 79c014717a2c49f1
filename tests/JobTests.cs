/*
 * Runs each replacement job end to end. An addon's manifest and files are loaded through the
 * fixture, then fixture.Game loads bundle assets, spawns firearms, plays events and swaps
 * magazines. The test then reads back the resulting objects or the captured output. Sound tests
 * tell files apart by sample count, since each WAV has its own length. Frames only advance when a
 * test runs them, so a routine that waits, or a record that ages, depends on how many frames the
 * test runs.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using Cyneno.SideloaderMint.AssetLoaders;
using Example;
using FistVR;
using UnityEngine;
using Xunit;
using static Cyneno.SideloaderMint.Tests.PluginFixture;

namespace Cyneno.SideloaderMint.Tests;

/// <summary>
/// One test a replacement job, through the plugin as it is started, with the game's side played on
/// the stand-ins: bundle loads through the redirector, AudioSource.Play, firearms and their events.
/// </summary>
[Collection("Plugin")]
public class JobTests(PluginFixture fixture)
{
    /// <summary>
    /// The redirector reports this bundle's path as data\guns and a loaded asset's path as that
    /// plus its lowercased name, such as data\guns\m4 for "M4"; the mapping targets below begin
    /// this way.
    /// </summary>
    private const string GameBundle = "data/guns";
    /// <summary>
    /// In the bundle's line format this holds a material NewSteel with texture "new", an asset
    /// NewBarrel whose Mesh is named NewBarrelMesh, and an object NewGun with material Gold and
    /// mesh GoldMesh.
    /// </summary>
    private const string AddonBundle = "NewSteel material=NewSteel texture=new\nNewBarrel mesh=NewBarrelMesh\nNewGun material=Gold mesh=GoldMesh\n";

    /// <summary>
    /// Each backslash is doubled so a Windows-style target stays intact inside the JSON string; the
    /// $$ raw string keeps single braces literal.
    /// </summary>
    private static string Mapping(string type, string target, string path) =>
        $$"""{ "type": "{{type}}", "target": "{{target.Replace("\\", "\\\\")}}", "path": "{{path}}" }""";

    /// <summary>The game loads one object of its bundle with the addon's mappings in place.</summary>
    private GameObject LoadGameObject(string asset, params string[] mappings)
    {
        // a.png's header gives 64 by 32 and b.png's gives 16 by 16, which is the only data the
        // texture loader here reads.
        var folder = fixture.Load("A", Manifest(mappings),
            ("parts.bundle", System.Text.Encoding.UTF8.GetBytes(AddonBundle)), ("a.png", Wav.PngHead(64, 32)), ("b.png", Wav.PngHead(16, 16)));
        Directory.CreateDirectory(Path.Combine(folder, "data"));
        // The game's own bundle: M4 with material Steel and texture steel_albedo, AK with material
        // Wood, texture wood and mesh AKBody, and a bare Glock.
        File.WriteAllText(Path.Combine(folder, GameBundle), "M4 material=Steel texture=steel_albedo\nAK material=Wood texture=wood mesh=AKBody\nGlock\n");
        GameObject gameObject = null;
        Capture(() => gameObject = fixture.Game.Load(GameBundle, asset));
        return gameObject;
    }

    /// <summary>A closed bolt firearm of audio set AR15Set, with enough frames for its replacement routine.</summary>
    private FVRFireArm SpawnReady(string type = nameof(ClosedBoltWeapon), string itemId = "M4A1")
    {
        FVRFireArm firearm = null;
        Capture(() =>
        {
            firearm = fixture.Game.Spawn(type, itemId, "AR15Set");
            Game.Frames(45);
        });
        return firearm;
    }

    /// <summary>
    /// The four WAVs hold 101 to 104 samples at 8000 Hz, so "101 samples" in the output means 1.wav
    /// played.
    /// </summary>
    private void LoadSounds(params string[] mappings) =>
        fixture.Load("A", Manifest(mappings), ("1.wav", Wav.Pcm16(101, 8000)), ("2.wav", Wav.Pcm16(102, 8000)),
            ("3.wav", Wav.Pcm16(103, 8000)), ("4.wav", Wav.Pcm16(104, 8000)));

    /// <summary>The loaders of the started plugin, for objects of the game's shared assets.</summary>
    private static MainLoader Loaders =>
        (MainLoader)typeof(Plugin).GetField("_mainLoader", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null);

    /// <summary>An object with one renderer whose materials carry the named main textures.</summary>
    private static GameObject WithMaterials(string name, params (string Material, string Texture)[] materials)
    {
        var gameObject = new GameObject(name);
        gameObject.AddComponent<MeshRenderer>().sharedMaterials = materials.Select(pair => new Material
            { name = pair.Material, mainTexture = new Texture2D(1, 1, TextureFormat.ARGB32, false) { name = pair.Texture } }).ToArray();
        return gameObject;
    }

    private string Played(string itemId, string eventType) => Capture(() => fixture.Game.PlayEvent(itemId, eventType));

    [Fact]
    public void Texture_TheAddonsPngBecomesTheMainTexture_OrTheNamedShaderProperty()
    {
        var material = LoadGameObject("M4",
                Mapping("Texture", @"data\guns\m4:Steel:steel_albedo", "a.png"),
                Mapping("Texture", @"data\guns\m4:Steel:steel_albedo:_BumpMap", "b.png"),
                Mapping("Texture", @"data\guns\m4:Other:other", "b.png"))
            .GetComponent<MeshRenderer>().sharedMaterials.Single();

        // The plain target sets the main texture from a.png, the ":_BumpMap" target sets that
        // property from b.png, and the "Other" target matches no material of M4.
        Assert.Equal((64, 32), (material.mainTexture.width, material.mainTexture.height));
        Assert.Equal(16, material.GetTexture("_BumpMap").width);

        // A shared object takes only cached textures; the uncached one is skipped, not the rest.
        var shared = WithMaterials("M4", ("Other", "other"), ("Steel", "steel_albedo"));
        // Steel's texture was cached by the load above, so that material gets width 64, while
        // Other keeps its width of 1.
        Loaders.TextureLoader.ReplaceTextures(shared, @"data\guns\m4", SharedAssetInfo.SharedDoNotAllowNew);
        Assert.Equal(new[] { 1, 64 }, shared.GetComponent<MeshRenderer>().sharedMaterials.Select(m => m.mainTexture.width));
    }

    [Fact]
    public void Material_TheRenderersMaterialIsTheOneInTheAddonsBundle()
    {
        // The target is the object's path plus the material name Wood; the path names the addon's
        // bundle file and the asset inside it.
        var gameObject = LoadGameObject("AK", Mapping("Material", @"data\guns\ak:Wood", "parts.bundle:NewSteel"));

        Assert.Equal("NewSteel", gameObject.GetComponent<MeshRenderer>().sharedMaterials.Single().name);

        // A shared object takes only cached materials; the uncached one is skipped, not the rest.
        var shared = WithMaterials("AK", ("Wood", "wood"), ("Other", "other"));
        Loaders.MaterialLoader.ReplaceMaterials(shared, @"data\guns\ak", SharedAssetInfo.SharedDoNotAllowNew);
        Assert.Equal(["NewSteel", "Other"], shared.GetComponent<MeshRenderer>().sharedMaterials.Select(m => m.name));
    }

    [Fact]
    public void Mesh_TheMeshFiltersMeshIsTheOneInTheAddonsBundle()
    {
        // Here the target runs on through the object name AK to the mesh name AKBody, and the
        // asset NewBarrel carries a mesh named NewBarrelMesh.
        var gameObject = LoadGameObject("AK", Mapping("Mesh", @"data\guns\ak:AK:AKBody", "parts.bundle:NewBarrel"));

        Assert.Equal("NewBarrelMesh", gameObject.GetComponent<MeshFilter>().sharedMesh.name);

        // A shared object takes only cached meshes; the uncached one is skipped, not the rest.
        var shared = new GameObject("AK");
        shared.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "Other" };
        shared.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "AKBody" };
        // Only the filter holding AKBody changes, and the order of the filters is kept.
        Loaders.MeshLoader.ReplaceMeshes(shared, @"data\guns\ak", SharedAssetInfo.SharedDoNotAllowNew);
        Assert.Equal(["Other", "NewBarrelMesh"], shared.GetComponentsInChildren<MeshFilter>().Select(f => f.sharedMesh.name));
    }

    [Fact]
    public void Prefab_LoadingTheTargetYieldsTheAddonsPrefab()
    {
        // The whole object is replaced, so the game gets NewGun from the addon's bundle instead of
        // Glock.
        var gameObject = LoadGameObject("Glock", Mapping("Prefab", @"data\guns\Glock", "parts.bundle:NewGun"));

        Assert.Equal("NewGun", gameObject.name);
    }

    [Fact]
    public void AudioClip_PlaysTheAddonsWavUnderTheOriginalName_InTheManifestsRanges_AndMuteIsSilence()
    {
        fixture.Load("A", Manifest(
                """{ "type": "AudioClip", "target": "Explosion", "path": "a.wav", "soundVolume": [0.2, 0.4], "soundPitch": [1.5, 1.6] }""",
                Mapping("AudioClip", "Beep", "_mute")),
            ("a.wav", Wav.Pcm16(100, 8000)));

        AudioSource source = null;
        Capture(() => source = Game.Play("Explosion"));
        // a.wav has 100 samples at 8000 Hz, yet the played clip keeps the name Explosion; volume
        // and pitch are drawn within the manifest's ranges.
        Assert.Equal(("Explosion", 100, 8000), (source.clip.name, source.clip.samples, source.clip.frequency));
        Assert.InRange(source.volume, 0.2f, 0.4f);
        Assert.InRange(source.pitch, 1.5f, 1.6f);

        Capture(() => source = Game.Play("Beep"));
        // The "_mute" path needs no file; its clip runs at 44100 Hz and every sample is zero.
        var samples = new float[source.clip.samples];
        source.clip.GetData(samples, 0);
        Assert.Equal(("Beep", 44100), (source.clip.name, source.clip.frequency));
        Assert.All(samples, sample => Assert.Equal(0f, sample));
    }

    [Fact]
    public void FirearmSounds_TheGunSoundByItemIdWinsOverTheAudioSet_AndTheSharedSetIsUnchanged()
    {
        LoadSounds(Mapping("GunSound", "M4A1:Shot", "1.wav"), Mapping("GunAudioSet", "AR15Set:Shot", "2.wav"),
            Mapping("GunAudioSet", "AR15Set:HammerHit", "2.wav"));
        SpawnReady();
        SpawnReady(itemId: "Other");

        // The item's own Shot (101) beats the set's Shot (102); HammerHit exists only in the set,
        // and the other item uses only the set.
        Assert.Contains("101 samples", Played("M4A1", "Shots"));
        Assert.Contains("102 samples", Played("M4A1", "HammerHit"));
        Assert.Contains("102 samples", Played("Other", "Shots"));
        // The shared set's clip keeps its own name, so the set object itself was never changed.
        Assert.Equal("AR15Set.Shots", fixture.Game.GetAudioSet("AR15Set").Shots_Main.Clips.Single().name);
    }

    [Fact]
    public void CircumstanceSounds_AfterAShot_AManualCharge_AndASlap_EachPlayTheirOwn_UntilTheyAreOlderThan250Ms()
    {
        LoadSounds(Mapping("GunSound", "M4A1:BoltSlideForward:AfterShot", "1.wav"),
            Mapping("GunSound", "M4A1:BoltSlideForward:AfterManualCharge", "2.wav"),
            Mapping("GunSound", "M4A1:BoltSlideForward:AfterManualCharge:AfterHKSlap", "3.wav"),
            Mapping("GunSound", "M4A1:HandleForward:AfterHKSlap", "4.wav"));
        SpawnReady();

        // Each step records a circumstance for the next play: a shot leads to 1.wav, a charge to
        // 2.wav and a slap to 3.wav for slide forward, and a second slap leads to 4.wav for handle
        // forward.
        Capture(() => fixture.Game.Fire("M4A1"));
        Assert.Contains("101 samples", Played("M4A1", "BoltSlideForward"));
        fixture.Game.Charge("M4A1");
        Assert.Contains("102 samples", Played("M4A1", "BoltSlideForward"));
        fixture.Game.Slap("M4A1");
        Assert.Contains("103 samples", Played("M4A1", "BoltSlideForward"));
        fixture.Game.Slap("M4A1");
        Assert.Contains("104 samples", Played("M4A1", "HandleForward"));

        fixture.Game.Charge("M4A1");
        // 16 frames are about 267 ms, past 250 ms, so the charge no longer counts and the set's
        // own clip plays.
        Capture(() => Game.Frames(16));
        Assert.Contains("AR15Set.BoltSlideForward", Played("M4A1", "BoltSlideForward"));
    }

    [Theory]
    [InlineData(nameof(Handgun))]
    [InlineData(nameof(TubeFedShotgun))]
    public void CircumstanceSounds_TheHandgunsSlide_AndTheShotgunsPump_CountAsManualCharges(string type)
    {
        LoadSounds(Mapping("GunSound", "M4A1:BoltSlideForward:AfterManualCharge", "2.wav"));
        SpawnReady(type);

        fixture.Game.Charge("M4A1");
        Assert.Contains("102 samples", Played("M4A1", "BoltSlideForward"));
    }

    [Fact]
    public void MagazineSounds_PlayTheClipsOfThatMagazine_AndLeaveTheFirearmAndMagazineAsBefore()
    {
        LoadSounds(Mapping("GunSound", "M4A1:MagazineIn:STANAG30", "1.wav"), Mapping("GunAudioSet", "AR15Set:MagazineOut:STANAG30", "2.wav"));
        var firearm = SpawnReady();

        FVRFireArmMagazine magazine = null;
        // The magazine keeps UsesOverrideInOut set, yet loading it still plays the mapped
        // MagazineIn of STANAG30, which is 1.wav.
        Assert.Contains("101 samples", Capture(() => magazine = fixture.Game.LoadMagazine("M4A1", "STANAG30", usesOverrideInOut: true)));
        Assert.True(magazine.UsesOverrideInOut);
        Assert.Contains("102 samples", Capture(() => fixture.Game.EjectMagazine("M4A1")));
        Assert.Equal("AR15Set.MagazineIn", firearm.AudioClipSet.MagazineIn.Clips.Single().name);
        Assert.Equal("AR15Set.MagazineOut", firearm.AudioClipSet.MagazineOut.Clips.Single().name);
        // PMAG has no mapping, so the magazine is left to play its own sound.
        Assert.Contains("plays its own sound", Capture(() => fixture.Game.LoadMagazine("M4A1", "PMAG", usesOverrideInOut: true)));
    }

    [Fact]
    public void MagazineSpawn_TheMagazinesAwakeLogsItsItemId()
    {
        fixture.Load("A", Manifest());
        SpawnReady();

        Assert.Contains("magazine with ItemID 'STANAG30' has spawned", Capture(() => fixture.Game.LoadMagazine("M4A1", "STANAG30", false)));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ModularBarrel_EnablingOrDisablingAnExtension_ReplacesTheFirearmsSoundsAgain(bool enabled)
    {
        LoadSounds(Mapping("GunSound", "M4A1:Shot", "1.wav"));
        var firearm = SpawnReady();
        // Putting the shared set back undoes the first replacement, so 101 samples can only come
        // from the run after the barrel change.
        firearm.AudioClipSet = fixture.Game.GetAudioSet("AR15Set");

        Capture(() =>
        {
            fixture.Game.SetBarrelExtension("M4A1", enabled);
            Game.Frames(45);
        });
        Assert.Contains("101 samples", Played("M4A1", "Shots"));
    }

    [Fact]
    public void OlderLoader_ItsClipPlays_UnderTheNameOfTheClipItReplaced()
    {
        var source = Game.RunOldLoader("Explosion");

        Assert.Equal(("Explosion", 11025), (source.clip.name, source.clip.samples));
    }
}
