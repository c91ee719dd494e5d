// Stands in for the Unity engine: the part of its player loop that the Player and the tests share.
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        static readonly List<MonoBehaviour> live = new List<MonoBehaviour>(), unstarted = new List<MonoBehaviour>();

        /// <summary>Calls the project's [RuntimeInitializeOnLoadMethod] methods once.</summary>
        public static void Boot(Assembly project)
        {
            foreach (var t in project.GetTypes())
                foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    if (m.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute), false)) Invoke(m, null);
        }

        // Awake runs when a component is added.
        internal static void Added(Component c)
        {
            if (!(c is MonoBehaviour b)) return;
            live.Add(b);
            unstarted.Add(b);
            Call(b, "Awake");
        }

        /// <summary>One frame of 1/60 s: Start for new components, then FixedUpdate, Update and OnGUI.</summary>
        public static void Frame()
        {
            Time.unscaledDeltaTime = 1f / 60f;
            Time.unscaledTime += Time.unscaledDeltaTime;
            var starting = unstarted.ToArray();
            unstarted.Clear();
            foreach (var b in starting) Call(b, "Start");
            foreach (var name in new[] { "FixedUpdate", "Update", "OnGUI" })
                foreach (var b in live.ToArray()) Call(b, name);
        }

        /// <summary>The live components of type T.</summary>
        public static List<T> Live<T>() where T : MonoBehaviour
        {
            var found = new List<T>();
            foreach (var b in live) if (b is T t) found.Add(t);
            return found;
        }

        /// <summary>Drops every component and clears input, preferences, sounds, the screen and quitting, for a new run.</summary>
        public static void Reset()
        {
            live.Clear();
            unstarted.Clear();
            Input.Held.Clear();
            Input.Joysticks.Clear();
            Input.Axes.Clear();
            Input.mousePosition = default;
            Input.mouseScrollDelta = default;
            PlayerPrefs.Ints.Clear();
            AudioSource.Started.Clear();
            GUI.Shown = null;
            Application.HasQuit = false;
        }

        static void Call(MonoBehaviour b, string name)
        {
            var m = b.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (m != null) Invoke(m, b);
        }

        static void Invoke(MethodInfo m, object target) => m.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null);
    }
}
