// Stand-in for the Unity engine (not Unity's code): animators, audio, lights, cameras, renderers,
// materials and meshes as plain holders of their data. Nothing is drawn or heard.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class RuntimeAnimatorController : Object { }

    public struct AnimatorStateInfo
    {
        internal int state;
        /// <summary>
        /// Matches the hash of the state name given to CrossFade, unlike Unity, where a state's tag
        /// is separate from its name.
        /// </summary>
        public bool IsTag(string tag) => state == Animator.StringToHash(tag);
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<int, bool> parameters = new Dictionary<int, bool>();
        private int state;
        public bool applyRootMotion { get; set; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        /// <summary>A fixed hash of the name (FNV-1a).</summary>
        public static int StringToHash(string name)
        {
            uint hash = 2166136261;
            foreach (char c in name) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }

        public void SetBool(int id, bool value) => parameters[id] = value;
        public bool GetBool(string name) => parameters.TryGetValue(StringToHash(name), out bool value) && value;
        public void SetTrigger(int id) => parameters[id] = true;
        public void SetTrigger(string name) => SetTrigger(StringToHash(name));
        public void ResetTrigger(int id) => parameters[id] = false;
        /// <summary>
        /// The state switches at once and the duration is ignored, whereas Unity blends over that
        /// duration.
        /// </summary>
        public void CrossFade(string stateName, float normalizedTransitionDuration) => state = StringToHash(stateName);
        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration) => state = stateHashName;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo { state = state };
    }

    public class AudioClip : Object
    {
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name };
    }

    public static class AudioListener
    {
        public static float volume { get; set; } = 1f;
    }

    public class AudioSource : Behaviour
    {
        /// <summary>Every clip that PlayOneShot was given, in order.</summary>
        [NonSerialized] internal readonly List<AudioClip> played = new List<AudioClip>();
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool isPlaying { get; private set; }
        /// <summary>
        /// isPlaying stays true until Stop, unlike Unity, where it turns false when a clip that
        /// does not loop ends.
        /// </summary>
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f) => played.Add(clip);
    }

    public class Light : Behaviour { }

    public class Camera : Behaviour
    {
        /// <summary>The first enabled camera in the scene.</summary>
        public static Camera main => Runtime.FindAll<Camera>().FirstOrDefault(c => c.enabled);
    }

    public class Shader : Object
    {
        /// <summary>
        /// Any name gives a new shader here, unlike Unity, which returns null for a shader it
        /// cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public Material(Shader shader) { name = shader.name; }
        /// <summary>
        /// True only for a colour set earlier with SetColor, unlike Unity, which asks the shader.
        /// </summary>
        public bool HasProperty(string name) => colors.ContainsKey(name);
        public Color GetColor(string name) => colors.TryGetValue(name, out Color color) ? color : default;
        public void SetColor(string name, Color value) => colors[name] = value;
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public void SetColor(string name, Color value) => colors[name] = value;
        public Color GetColor(string name) => colors.TryGetValue(name, out Color color) ? color : default;
        public void Clear() => colors.Clear();
    }

    public class Renderer : Component
    {
        private readonly MaterialPropertyBlock properties = new MaterialPropertyBlock();
        public Material sharedMaterial { get; set; }

        public void GetPropertyBlock(MaterialPropertyBlock destination)
        {
            destination.Clear();
            foreach (var pair in properties.colors) destination.colors[pair.Key] = pair.Value;
        }

        public void SetPropertyBlock(MaterialPropertyBlock source)
        {
            properties.Clear();
            foreach (var pair in source.colors) properties.colors[pair.Key] = pair.Value;
        }
    }

    public class MeshRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        private Vector3[] positions = new Vector3[0];
        public float startWidth { get; set; }
        public float endWidth { get; set; }

        public int positionCount
        {
            get => positions.Length;
            set => Array.Resize(ref positions, value);
        }

        public void SetPosition(int index, Vector3 position) => positions[index] = position;
    }

    public class Mesh : Object
    {
        public Bounds bounds { get; set; }
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
    }

    public class Font : Object { }

    public static class Resources
    {
        public static T GetBuiltinResource<T>(string path) where T : Object, new() => new T { name = path };
    }

    /// <summary>Editor drawing; does nothing.</summary>
    public static class Gizmos
    {
        public static Color color { get; set; }
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawRay(Vector3 from, Vector3 direction) { }
        public static void DrawSphere(Vector3 center, float radius) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
    }
}
