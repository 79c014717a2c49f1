// Stand-in for the Unity engine (UnityEngine): the objects, components, assets, input, time and engine
// loop that the plugin and the host example use. Plain own code, written from its callers; nothing is
// rendered or played, and nothing is destroyed.
using System;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61
    }

    public class Object
    {
        public virtual string name { get; set; }

        public HideFlags hideFlags { get; set; }

        /// <summary>False for null; objects are never destroyed here.</summary>
        public static implicit operator bool(Object obj) => obj is not null;

        /// <summary>
        /// This has an empty body here, whereas Unity keeps the target alive when a new scene
        /// loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        public override string ToString() => $"{name} ({GetType().FullName})";
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new();

        public GameObject(string name)
        {
            this.name = name;
        }

        public bool activeSelf { get; private set; } = true;

        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            _components.Add(component);
            EngineLoop.Register(component);
            if (activeSelf) EngineLoop.Awake(component);
            return component;
        }

        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// Returns only this object's own components, since objects here have no children; Unity
        /// also searches every child below it.
        /// </summary>
        public T[] GetComponentsInChildren<T>() => _components.OfType<T>().ToArray();

        public void SetActive(bool value)
        {
            activeSelf = value;
            if (value)
                foreach (var component in _components.ToList())
                    EngineLoop.Awake(component);
        }
    }

    public class Component : Object
    {
        internal bool Awoken;

        public GameObject gameObject { get; internal set; }

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
        public void StartCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine(routine);
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only constructs the object here; Unity's CreateInstance also runs the new object's
        /// Awake, which this stub never calls.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    /// <summary>
    /// The engine loop, driven by the host: Awake on components, then per frame every live
    /// component's Update, every coroutine resumed once, and Time.time advanced by 1/60 s.
    /// </summary>
    public static class EngineLoop
    {
        private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        private static readonly List<Component> Components = new();
        private static readonly List<IEnumerator> Coroutines = new();

        /// <summary>The given keys are held and go down during the next frame.</summary>
        public static void PressKeys(params KeyCode[] keys) => Input.Pending.UnionWith(keys);

        public static void Frame()
        {
            Input.Down.UnionWith(Input.Pending);
            Input.Pending.Clear();

            foreach (var component in Components.ToList().Where(component => component.gameObject.activeSelf))
                Invoke(component, "Update");

            foreach (var coroutine in Coroutines.ToList())
                if (!coroutine.MoveNext())
                    Coroutines.Remove(coroutine);

            Input.Down.Clear();
            Time.time += 1f / 60f;
        }

        internal static void Register(Component component) => Components.Add(component);

        internal static void Awake(Component component)
        {
            if (component.Awoken) return;
            component.Awoken = true;
            Invoke(component, "Awake");
        }

        /// <summary>A started coroutine runs to its first yield at once.</summary>
        internal static void StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext()) Coroutines.Add(routine);
        }

        private static void Invoke(Component component, string methodName)
        {
            for (var type = component.GetType(); type != null; type = type.BaseType)
            {
                var method = type.GetMethod(methodName, AnyInstance, null, Type.EmptyTypes, null);
                if (method == null) continue;
                try
                {
                    method.Invoke(component, null);
                }
                catch (TargetInvocationException exception)
                {
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exception.InnerException!).Throw();
                }

                return;
            }
        }
    }

    public static class Time
    {
        /// <summary>
        /// Starts at zero and moves only by the fixed 1/60 s that EngineLoop.Frame adds, so 15
        /// frames make about 0.25 s; Unity advances it by each real frame's duration.
        /// </summary>
        public static float time { get; internal set; }
    }

    public enum KeyCode
    {
        R = 114,
        RightControl = 305,
        LeftControl = 306
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Pending = new();
        internal static readonly HashSet<KeyCode> Down = new();

        /// <summary>
        /// Here this is identical to GetKeyDown and is true only in the frame a pressed key goes
        /// down; Unity's GetKey stays true on every frame the key is held.
        /// </summary>
        public static bool GetKey(KeyCode key) => Down.Contains(key);

        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
    }

    public static class Random
    {
        private static readonly System.Random Generator = new();

        public static float Range(float minInclusive, float maxInclusive) =>
            minInclusive + (float)Generator.NextDouble() * (maxInclusive - minInclusive);
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public override string ToString() => $"({x:0.00}, {y:0.00})";
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }

        public float volume { get; set; } = 1f;

        public float pitch { get; set; } = 1f;

        public void Play() => Play(0);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Play(ulong delay)
        {
        }
    }

    public sealed class AudioClip : Object
    {
        private float[] _data;

        public int samples { get; private set; }

        public int channels { get; private set; }

        public int frequency { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, _data, offsetSamples * channels, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            Array.Copy(_data, offsetSamples * channels, data, 0, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }
    }

    public enum TextureFormat
    {
        ARGB32 = 5
    }

    public class Texture : Object
    {
        public int width { get; protected set; }

        public int height { get; protected set; }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>Takes the size from a PNG's IHDR header; anything else is refused.</summary>
        public bool LoadImage(byte[] data)
        {
            if (data.Length < 24 || Encoding.ASCII.GetString(data, 12, 4) != "IHDR") return false;
            width = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
            height = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
            return true;
        }
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, Texture> _textures = new();

        public Texture mainTexture
        {
            get => GetTexture("_MainTex");
            set => SetTexture("_MainTex", value);
        }

        /// <summary>
        /// Lists only the names set on this material; Unity lists every texture property of the
        /// material's shader, set or not.
        /// </summary>
        public string[] GetTexturePropertyNames() => _textures.Keys.ToArray();

        public Texture GetTexture(string name) => _textures.TryGetValue(name, out var texture) ? texture : null;

        public void SetTexture(string name, Texture value) => _textures[name] = value;
    }

    public sealed class Mesh : Object
    {
    }

    public class MeshRenderer : Component
    {
        private Material[] _materials = [];

        /// <summary>As in Unity, the getter hands out a copy.</summary>
        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = (Material[])value.Clone();
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    /// <summary>
    /// A stand-in bundle: a UTF-8 text file, one asset a line:
    /// <c>&lt;assetName&gt; [material=&lt;name&gt;] [texture=&lt;name&gt;] [mesh=&lt;name&gt;]</c>.
    /// </summary>
    public sealed class AssetBundle : Object
    {
        private readonly Dictionary<string, Dictionary<string, string>> _assets = new();

        internal string FilePath { get; private set; }

        public static AssetBundle LoadFromFile(string path)
        {
            var bundle = LoadFromMemory(File.ReadAllBytes(path));
            bundle.FilePath = Path.GetFullPath(path);
            return bundle;
        }

        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            var bundle = new AssetBundle();
            foreach (var line in Encoding.UTF8.GetString(binary).Split('\n'))
            {
                var parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0) continue;
                bundle._assets[parts[0]] = parts.Skip(1).Select(part => part.Split(['='], 2))
                    .ToDictionary(pair => pair[0], pair => pair.ElementAtOrDefault(1));
            }

            return bundle;
        }

        public string[] GetAllAssetNames() => _assets.Keys.ToArray();

        /// <summary>
        /// Builds a new object on every call, so two loads of one name give two instances; Unity
        /// hands back the same loaded asset each time.
        /// </summary>
        public T LoadAsset<T>(string name) where T : Object
        {
            if (name == null || !_assets.TryGetValue(name, out var properties)) return null;

            Object asset = typeof(T) == typeof(Material) ? CreateMaterial(properties, name)
                : typeof(T) == typeof(Mesh) ? new Mesh { name = properties.GetValueOrDefault("mesh") ?? name }
                : typeof(T) == typeof(GameObject) ? CreateGameObject(properties, name)
                : null;
            return asset as T;
        }

        private static Material CreateMaterial(Dictionary<string, string> properties, string defaultName)
        {
            var material = new Material { name = properties.GetValueOrDefault("material") ?? defaultName };
            if (properties.TryGetValue("texture", out var texture))
                material.mainTexture = new Texture2D(1, 1, TextureFormat.ARGB32, false) { name = texture };
            return material;
        }

        private static GameObject CreateGameObject(Dictionary<string, string> properties, string name)
        {
            var gameObject = new GameObject(name);
            if (properties.ContainsKey("material"))
                gameObject.AddComponent<MeshRenderer>().sharedMaterials = [CreateMaterial(properties, null)];
            if (properties.TryGetValue("mesh", out var mesh))
                gameObject.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = mesh };
            return gameObject;
        }
    }
}
