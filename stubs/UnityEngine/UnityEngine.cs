// Plain stand-in for the Unity engine (UnityEngine and UnityEngine.UI): only the members this
// project calls, plus the engine's own frame step in Engine.Step.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { HideAndDontSave = 61 }
    public enum RenderMode { ScreenSpaceOverlay }
    public enum AudioRolloffMode { Linear = 1 }

    public class Object
    {
        public string name { get; set; }
        public HideFlags hideFlags { get; set; }

        // Scenes are never unloaded here, so every object already survives.
        public static void DontDestroyOnLoad(Object target)
        {
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            All.Add(this);
            transform = (Transform)AddComponent(typeof(Transform));
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            // The name is copied once; in Unity a component's name is its GameObject's name, so a
            // later rename shows on both.
            component.name = name;
            Components.Add(component);
            // Only Awake runs here; Unity also calls OnEnable on an enabled behaviour when it is
            // added.
            if (component is MonoBehaviour behaviour) Engine.Call(behaviour, "Awake");
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
    }

    public class Transform : Component
    {
        public Vector3 position { get; set; }
        public Transform parent { get; private set; }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            // worldPositionStays is ignored and positions stay world positions, so a child does
            // not move with its parent as it would in Unity.
            this.parent = parent;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Started;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            // Only GameObjects and their components are searched; Unity's version also returns
            // loaded assets such as AudioClips.
            return GameObject.All.OfType<T>().Concat(GameObject.All.SelectMany(g => g.Components).OfType<T>()).ToArray();
        }
    }

    /// <summary>
    /// The engine's own loop: each step advances Time, then runs Start once and Update on every
    /// enabled MonoBehaviour, private methods too, as Unity finds them by name.
    /// </summary>
    public static class Engine
    {
        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            foreach (MonoBehaviour behaviour in Resources.FindObjectsOfTypeAll<MonoBehaviour>())
            {
                if (!behaviour.enabled) continue;
                if (!behaviour.Started)
                {
                    behaviour.Started = true;
                    Call(behaviour, "Start");
                }
                Call(behaviour, "Update");
            }
        }

        // Unity logs an exception thrown by a message and goes on with the next one.
        internal static void Call(MonoBehaviour behaviour, string message)
        {
            MethodInfo method = behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
            try
            {
                method?.Invoke(behaviour, null);
            }
            catch (TargetInvocationException ex)
            {
                Console.WriteLine("[Error  :     Unity] " + ex.InnerException);
            }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public class AudioClip : Object
    {
        private float[] _data;
        private int _channels;
        private int _frequency;

        public float length => (float)_data.Length / _channels / _frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, _channels = channels, _frequency = frequency, _data = new float[lengthSamples * channels] };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, _data, offsetSamples * _channels, Math.Min(data.Length, _data.Length - offsetSamples * _channels));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        private bool _playing;
        private float _startTime;

        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        /// <summary>
        /// Any value is kept; Unity clamps AudioSource.volume to 0 to 1.
        /// </summary>
        public float volume { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public int priority { get; set; }
        public bool playOnAwake { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; }
        public float maxDistance { get; set; }
        public float dopplerLevel { get; set; }

        // A clip that does not loop stops by itself once its length has played.
        public bool isPlaying => _playing && clip != null && (loop || Time.time < _startTime + clip.length);

        public void Play()
        {
            _playing = true;
            _startTime = Time.time;
        }

        public void Stop()
        {
            _playing = false;
        }
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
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

        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);

        public static float Distance(Vector3 a, Vector3 b)
        {
            return (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
        }

        public override string ToString() => FormattableString.Invariant($"({x:0.0}, {y:0.0}, {z:0.0})");
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public static class Mathf
    {
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);

        public static float MoveTowards(float current, float target, float maxDelta)
        {
            return Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
        }
    }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public Color color { get; set; }
        public bool raycastTarget { get; set; } = true;
        /// <summary>
        /// This RectTransform belongs to no GameObject; in Unity it is the Image's own transform.
        /// </summary>
        public RectTransform rectTransform { get; } = new RectTransform();
    }
}
