// Stands in for the Unity engine: game objects and components, time, screen, log, preferences and quitting.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject
    {
        public string name;
        readonly List<Component> components = new List<Component>();

        public GameObject(string name) { this.name = name; }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            components.Add(c);
            PlayerLoop.Added(c);
            return c;
        }

        public T[] GetComponents<T>() where T : Component
        {
            var found = new List<T>();
            foreach (var c in components) if (c is T t) found.Add(t);
            return found.ToArray();
        }
    }

    public class Component
    {
        public GameObject gameObject { get; internal set; }
    }

    public class MonoBehaviour : Component
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
    }

    public static class Time
    {
        public static float unscaledTime, unscaledDeltaTime, fixedDeltaTime = 0.02f;
    }

    public static class Screen
    {
        /// <summary>
        /// This stub fixes the size at 1024 by 768, unlike Unity, which reports the real window
        /// size.
        /// </summary>
        public static int width = 1024, height = 768;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine(message);
    }

    public static class Application
    {
        /// <summary>True once the program has called Quit.</summary>
        public static bool HasQuit { get; internal set; }
        /// <summary>
        /// This stub only sets a flag, whereas Unity's Quit closes the running player.
        /// </summary>
        public static void Quit() => HasQuit = true;
    }

    /// <summary>Kept in memory for the run.</summary>
    public static class PlayerPrefs
    {
        internal static readonly Dictionary<string, int> Ints = new Dictionary<string, int>();
        public static int GetInt(string key, int defaultValue = 0) => Ints.TryGetValue(key, out int v) ? v : defaultValue;
        public static void SetInt(string key, int value) => Ints[key] = value;
    }
}
