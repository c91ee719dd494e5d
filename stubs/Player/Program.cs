// Stands in for the Unity player: loads the project, runs its player loop frame by frame on a script of
// input, prints each sound started and saves screenshots. The script's lines are listed in README.md.
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;

static class Program
{
    static float Number(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    static int Main(string[] args)
    {
        string[] script = args.Length > 0 ? File.ReadAllLines(args[0]) : Console.In.ReadToEnd().Split('\n');
        PlayerLoop.Boot(Assembly.Load("Arcade3000"));
        int frame = 0;
        foreach (string text in script)
        {
            string[] w = text.Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) continue;
            switch (w[0])
            {
                case "mouse": Input.mousePosition = new Vector3(Number(w[1]), Number(w[2]), 0); break;
                case "scroll": Input.mouseScrollDelta = new Vector2(0, Number(w[1])); break;
                case "joystick": Input.Joysticks.Add(string.Join(" ", w, 1, w.Length - 1)); break;
                case "axis": Input.Axes[w[1]] = Number(w[2]); break;
                case "shot": File.WriteAllBytes(w[1], ((Texture2D)GUI.Shown).EncodeToPNG()); break;
                default:
                    int n = int.Parse(w[0]);
                    Input.Held.Clear();
                    for (int i = 1; i < w.Length; i++) Input.Held.Add(Enum.Parse<KeyCode>(w[i]));
                    for (int i = 0; i < n; i++)
                    {
                        PlayerLoop.Frame();
                        frame++;
                        // The wheel turns for one frame.
                        Input.mouseScrollDelta = default;
                        foreach (string s in AudioSource.Started) Console.WriteLine(frame + " " + s);
                        AudioSource.Started.Clear();
                        if (Application.HasQuit) return 0;
                    }
                    break;
            }
        }
        return 0;
    }
}
