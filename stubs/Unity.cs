// Stand-in for the Unity engine (UnityEngine): only the members the plugin and its host call.
// PlayerLoop is the engine's side that the host drives: frames, the clock and the keys down.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum KeyCode
    {
        None, UpArrow, DownArrow, LeftArrow, RightArrow, LeftAlt, LeftControl, LeftShift, Comma, Period, PageUp, PageDown
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        public override string ToString() => "(" + x + ", " + y + ")";
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public override string ToString() => "(" + x + ", " + y + ", " + z + ")";
    }

    public struct Rect
    {
        public Vector2 size;
    }

    public static class Mathf
    {
        public static bool Approximately(float a, float b) => Math.Abs(a - b) <= 1E-06f * Math.Max(Math.Abs(a), Math.Abs(b));
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Round(float f) => MathF.Round(f);
        public static int RoundToInt(float f) => (int)MathF.Round(f);
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    public static class Input
    {
        /// <summary>The keys down in this frame, held or just pressed, as the host sets them.</summary>
        internal static readonly HashSet<KeyCode> Keys = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => Keys.Contains(key);
        /// <summary>
        /// True for every key listed for the frame, held or new, exactly like GetKey. In Unity,
        /// GetKeyDown is true only in the frame the key went down.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) => Keys.Contains(key);
    }

    public class Object
    {
        /// <summary>
        /// The behaviour leaves the live list and its OnDestroy runs at once, and anything that is
        /// not a live MonoBehaviour is ignored. Unity delays destruction until after the current
        /// frame's Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is MonoBehaviour behaviour && PlayerLoop.Live.Remove(behaviour))
            {
                PlayerLoop.Call(behaviour, "OnDestroy");
            }
        }
    }

    public class GameObject : Object
    {
        public readonly Transform transform;

        public GameObject(params Type[] components)
        {
            transform = Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            if (component is MonoBehaviour behaviour)
            {
                PlayerLoop.Live.Add(behaviour);
                PlayerLoop.Call(behaviour, "Awake");
            }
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
        public Transform parent;
        public Vector3 localScale = new Vector3(1f, 1f, 1f);

        public Vector3 lossyScale
        {
            get
            {
                Vector3 p = parent != null ? parent.lossyScale : new Vector3(1f, 1f, 1f);
                return new Vector3(p.x * localScale.x, p.y * localScale.y, p.z * localScale.z);
            }
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition;
        public Rect rect;
    }

    public class MonoBehaviour : Component
    {
    }

    /// <summary>The engine's frame loop, driven by the host: not a Unity API.</summary>
    public static class PlayerLoop
    {
        internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();

        /// <summary>One frame: Update on each live component with the given keys down, then the clock moves on.</summary>
        public static void Frame(params KeyCode[] keys)
        {
            Input.Keys.UnionWith(keys);
            foreach (MonoBehaviour behaviour in Live.ToArray())
            {
                Call(behaviour, "Update");
            }
            Input.Keys.Clear();
            Time.unscaledTime += 1f / 60f;
        }

        public static void Run(float seconds)
        {
            for (float t = 0f; t < seconds; t += 1f / 60f)
            {
                Frame();
            }
        }

        internal static void Call(MonoBehaviour behaviour, string message)
        {
            MethodInfo method = behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            method?.Invoke(behaviour, null);
        }
    }
}
