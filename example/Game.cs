// The host's part: BepInEx's start of the plugin and the game's actions, played on the stand-ins in stubs/.
using BepInEx;
using Cyneno.SideloaderMint;
using FistVR;
using ModularWorkshop;
using Sodalite.ModPanel;
using UnityEngine;
using XUnity.ResourceRedirector;

namespace Example;

public class Game
{
    /// <summary>
    /// Keyed by item ID. Spawning an ID again replaces the entry, so later actions reach only the
    /// newest firearm.
    /// </summary>
    private readonly Dictionary<string, FVRFireArm> _firearms = new();
    /// <summary>
    /// Holds one object per set name, shared by every firearm spawned with that name, so a change
    /// to one firearm's set shows on all of them.
    /// </summary>
    private readonly Dictionary<string, FVRFirearmAudioSet> _audioSets = new();

    public string Folder { get; private set; }

    /// <summary>Points BepInEx's paths at the game folder, then starts the plugin as the chainloader does.</summary>
    public static Game Start(string gameFolder)
    {
        var game = new Game();
        game.UseFolder(gameFolder);
        // Built from the root that UseFolder has just set. This is the only place it is set, so a
        // later UseFolder leaves the config path where it was.
        Paths.ConfigPath = Path.Combine(Paths.BepInExRootPath, "config");
        // As with Unity's AddComponent, adding Plugin runs its Awake, so the plugin is loaded by
        // the time Start returns.
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        return game;
    }

    /// <summary>Points the plugins folder, not the open config file, at another game folder.</summary>
    public void UseFolder(string gameFolder)
    {
        Folder = Path.GetFullPath(gameFolder);
        Paths.BepInExRootPath = Path.Combine(Folder, "BepInEx");
        Paths.PluginPath = Path.Combine(Paths.BepInExRootPath, "plugins");
        Directory.CreateDirectory(Paths.PluginPath);
    }

    public static void Frames(int count)
    {
        // Frames are where the plugin's key checks and queued replacements take effect; a count of
        // 0 or less runs none.
        for (var i = 0; i < count; i++) EngineLoop.Frame();
    }

    /// <summary>The game loads an object from a bundle through the redirector, then a frame runs.</summary>
    public GameObject Load(string bundleFile, string assetName)
    {
        var bundle = AssetBundle.LoadFromFile(Path.Combine(Folder, bundleFile));
        // Loading through ResourceRedirection lets the plugin's load hooks see the asset. They
        // only queue it, so the frame after this is what applies the replacement to the returned
        // object.
        var gameObject = ResourceRedirection.LoadAsset<GameObject>(bundle, assetName);
        EngineLoop.Frame();
        return gameObject;
    }

    public static AudioSource Play(string clipName)
    {
        var source = CreateAudioSource(clipName);
        source.Play();
        return source;
    }

    private static AudioSource CreateAudioSource(string clipName)
    {
        var source = new GameObject("AudioSource").AddComponent<AudioSource>();
        source.clip = AudioClip.Create(clipName, 44100, 1, 44100, false);
        return source;
    }

    /// <summary>
    /// The firearm with its parts is set up inactive and then activated, so Awake runs on the finished
    /// firearm. Firearms that name one audio set share its object, as the game's assets do.
    /// </summary>
    public FVRFireArm Spawn(string type, string itemId, string audioSetName)
    {
        var gameObject = new GameObject(itemId);
        gameObject.SetActive(false);

        FVRFireArm firearm;
        // type must match a class name as nameof gives it, case included, such as Handgun; any
        // other text throws ArgumentException.
        switch (type)
        {
            case nameof(ClosedBoltWeapon):
                var weapon = gameObject.AddComponent<ClosedBoltWeapon>();
                // Bolt and handle each get a link back to the weapon, so code holding either part
                // can reach the firearm.
                weapon.Bolt = gameObject.AddComponent<ClosedBolt>();
                weapon.Bolt.Weapon = weapon;
                gameObject.AddComponent<ClosedBoltHandle>().Weapon = weapon;
                firearm = weapon;
                break;
            case nameof(Handgun):
                var handgun = gameObject.AddComponent<Handgun>();
                gameObject.AddComponent<HandgunSlide>().Handgun = handgun;
                firearm = handgun;
                break;
            case nameof(TubeFedShotgun):
                var shotgun = gameObject.AddComponent<TubeFedShotgun>();
                shotgun.Bolt = gameObject.AddComponent<TubeFedShotgunBolt>();
                shotgun.Bolt.Shotgun = shotgun;
                gameObject.AddComponent<TubeFedShotgunHandle>().Shotgun = shotgun;
                firearm = shotgun;
                break;
            default:
                throw new ArgumentException($"Unknown firearm type '{type}'.");
        }

        firearm.ObjectWrapper = ScriptableObject.CreateInstance<FVRObject>();
        firearm.ObjectWrapper.ItemID = itemId;
        firearm.AudioClipSet = GetAudioSet(audioSetName);
        _firearms[itemId] = firearm;
        gameObject.SetActive(true);
        return firearm;
    }

    public FVRFirearmAudioSet GetAudioSet(string audioSetName)
    {
        if (_audioSets.TryGetValue(audioSetName, out var audioSet)) return audioSet;

        // A new set is stored before its events are filled. Each event gets one clip whose name
        // joins the set and the event with a dot, such as rifle.BoltRelease for the set rifle.
        audioSet = _audioSets[audioSetName] = ScriptableObject.CreateInstance<FVRFirearmAudioSet>();
        audioSet.name = audioSetName;
        foreach (var eventType in Enum.GetValues<FirearmAudioEventType>())
        {
            // Shots has no field of its own, so its clip goes into Shots_Main, where
            // PlayAudioEvent looks for it; Shots_Suppressed and Shots_LowPressure stay null. Every
            // other event name is a field name.
            var field = eventType == FirearmAudioEventType.Shots ? "Shots_Main" : eventType.ToString();
            typeof(FVRFirearmAudioSet).GetField(field)!.SetValue(audioSet,
                new AudioEvent { Clips = [AudioClip.Create($"{audioSetName}.{eventType}", 44100, 1, 44100, false)] });
        }

        return audioSet;
    }

    public FVRFireArm Firearm(string itemId) =>
        _firearms.TryGetValue(itemId, out var firearm) ? firearm : throw new ArgumentException($"Unknown firearm '{itemId}'.");

    /// <summary>
    /// The event name is parsed case-sensitively, such as MagazineOut; a name outside
    /// FirearmAudioEventType throws ArgumentException.
    /// </summary>
    public void PlayEvent(string itemId, string eventType) => Firearm(itemId).PlayAudioEvent(Enum.Parse<FirearmAudioEventType>(eventType));

    public void Fire(string itemId) => Firearm(itemId).Fire();

    /// <summary>The hand works the action: charging handle, slide or pump handle.</summary>
    public void Charge(string itemId)
    {
        var firearm = Firearm(itemId);
        // Only the three spawnable types exist, so the last branch is always the shotgun. The
        // handgun's slide is worked through EndInteraction rather than UpdateInteraction.
        if (firearm is ClosedBoltWeapon) firearm.GetComponent<ClosedBoltHandle>().UpdateInteraction();
        else if (firearm is Handgun) firearm.GetComponent<HandgunSlide>().EndInteraction();
        else firearm.GetComponent<TubeFedShotgunHandle>().UpdateInteraction();
    }

    /// <summary>A slappable handle with a rotating catch at its lock angle is slapped.</summary>
    public void Slap(string itemId)
    {
        var handle = Firearm(itemId).GetComponent<ClosedBoltHandle>() ?? throw new ArgumentException($"'{itemId}' has no slappable handle.");
        // All three flags are set because UpdateHandle acts only when all of them are true, and it
        // then clears m_isAtLockAngle.
        handle.m_hasRotCatch = handle.IsSlappable = handle.m_isAtLockAngle = true;
        handle.UpdateHandle();
    }

    public FVRFireArmMagazine LoadMagazine(string itemId, string magazineItemId, bool usesOverrideInOut)
    {
        var firearm = Firearm(itemId);
        var gameObject = new GameObject(magazineItemId);
        // The magazine is built inactive and activated only after ObjectWrapper and
        // UsesOverrideInOut are set, so its Awake sees them; LoadMag comes after activation.
        gameObject.SetActive(false);
        var magazine = gameObject.AddComponent<FVRFireArmMagazine>();
        magazine.ObjectWrapper = ScriptableObject.CreateInstance<FVRObject>();
        magazine.ObjectWrapper.ItemID = magazineItemId;
        magazine.UsesOverrideInOut = usesOverrideInOut;
        gameObject.SetActive(true);
        firearm.LoadMag(magazine);
        return magazine;
    }

    public void EjectMagazine(string itemId) => Firearm(itemId).EjectMag();

    public void SetBarrelExtension(string itemId, bool enabled)
    {
        var firearm = Firearm(itemId);
        var barrel = firearm.GetComponent<ModularBarrelExtension>();
        // The extension is added and attached only on first use, so later calls switch the same
        // part on and off.
        if (barrel == null)
        {
            barrel = firearm.gameObject.AddComponent<ModularBarrelExtension>();
            barrel.AttachTo(firearm);
        }

        if (enabled) barrel.EnablePart();
        else barrel.DisablePart();
    }

    /// <summary>The settings panel sets a setting of the config file the plugin registered.</summary>
    public static void SetConfig(string section, string key, string value)
    {
        // The config file is found by the GUID from the plugin's BepInPlugin attribute.
        var configFile = UniversalModPanel.GetPluginSettings("Cyneno.SideloaderMint") ?? throw new InvalidOperationException("The plugin registered no settings.");
        // The entry parses the text by its own type, so a value such as yes for a bool throws
        // FormatException.
        if (!configFile.TrySetValue(section, key, value))
            throw new ArgumentException($"No setting '{key}' in section '{section}'.");
    }

    public static AudioSource RunOldLoader(string clipName)
    {
        var source = CreateAudioSource(clipName);
        // The source is not played: the older sideloader's play hook gets it directly, and the
        // caller reads which clip it holds afterwards.
        H3VR.Sideloader.AssetLoaders.AudioClipLoader.OnAudioSourcePlay(source);
        return source;
    }
}
