/*
 * Builds every sound effect procedurally into named mono AudioClips at 22050 Hz. They play through
 * two AudioSources on one host object: one for overlapping one-shots and one for a single looping
 * clip. Init must run first, since Play and SetLoop do nothing while the sources are null. Init
 * creates both sources and then runs Build, which fills the clip dictionary through Tone, Seq and
 * the loop builders, all of which hand their samples to Store. Unknown clip names are ignored
 * silently.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

namespace Arcade3000
{
    // Tones are synthesised at startup into AudioClips.
    public static class Sfx
    {
        /// <summary>
        /// Maps each name to its clip; Store overwrites any entry that already has the same name.
        /// </summary>
        static readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();
        const int SR = 22050;
        static AudioSource one, loop;
        /// <summary>
        /// When false, Play does nothing and the next SetLoop call stops the loop.
        /// </summary>
        public static bool On = true;

        public static void Init(GameObject host)
        {
            one = host.AddComponent<AudioSource>();
            one.playOnAwake = false;
            loop = host.AddComponent<AudioSource>();
            loop.playOnAwake = false;
            loop.loop = true;
            loop.volume = 0.55f;
            Build();
        }

        public static void Play(string name, float vol = 1f)
        {
            if (!On || one == null) return;
            if (clips.TryGetValue(name, out var c)) one.PlayOneShot(c, vol);
        }

        static string loopName;
        /// <summary>
        /// Restarts the clip only when the name changes, so calling this every frame with the same
        /// name just updates pitch; null stops the loop. Pitch is clamped to 0.1..3 and also shifts
        /// the loop's frequency: the 60 Hz engine at pitch 2 plays at 120 Hz.
        /// </summary>
        public static void SetLoop(string name, float pitch = 1f)
        {
            if (loop == null) return;
            if (!On) name = null;
            if (name != loopName)
            {
                loopName = name;
                loop.Stop();
                if (name != null && clips.TryGetValue(name, out var c)) { loop.clip = c; loop.Play(); }
            }
            loop.pitch = Mathf.Clamp(pitch, 0.1f, 3f);
        }

        // ---------------- synthesis ----------------
        static System.Random rng = new System.Random(11);
        /// <summary>
        /// Square, saw and triangle return -1..1 from the fractional phase; triangle is -1 at 0, 0
        /// at 0.25 and 1 at 0.5. Noise draws a new value from the fixed-seed rng whenever the
        /// whole-cycle count changes, so at 2400 Hz it changes 2400 times a second. Callers start
        /// lastPh at -1 so the first sample draws a value. The fixed seed makes the noise identical
        /// on every run.
        /// </summary>
        static float Wave(int wave, float ph, ref float hold, ref float lastPh)
        {
            // ph in cycles
            float p = ph - Mathf.Floor(ph);
            switch (wave)
            {
                case 0: return p < 0.5f ? 1f : -1f;                       // square
                case 1: return 2f * p - 1f;                                // saw
                case 2: return p < 0.5f ? 4f * p - 1f : 3f - 4f * p;      // triangle
                default:                                                    // noise (sample-and-hold)
                    if (Mathf.Floor(ph) != Mathf.Floor(lastPh)) hold = (float)rng.NextDouble() * 2f - 1f;
                    lastPh = ph;
                    return hold;
            }
        }

        /// <summary>
        /// Sweeps frequency linearly from f0 to f1 over dur, with optional vibrato scaling it by 1
        /// ± vibAmt; accumulating phase keeps the wave continuous while the pitch moves.
        /// Non-looping clips fade by (1 - t/dur)^decay: at the midpoint, decay 0.2 still gives
        /// about 0.87 and decay 1.6 about 0.33.
        /// </summary>
        static void Tone(string name, float dur, float f0, float f1, int wave, float vibHz = 0, float vibAmt = 0, float decay = 1f, float vol = 0.35f, bool loopClip = false)
        {
            // The sample count truncates: 0.07 s gives 1543 samples.
            int n = (int)(SR * dur);
            var d = new float[n];
            float ph = 0, hold = 0, lp = -1;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)SR;
                float f = Mathf.Lerp(f0, f1, t / dur);
                if (vibHz > 0) f *= 1 + vibAmt * Mathf.Sin(Mathf.PI * 2 * vibHz * t);
                ph += f / SR;
                float env = loopClip ? 1f : Mathf.Pow(1f - t / dur, decay);
                if (!loopClip && i < 40) env *= i / 40f; // short attack so clips don't pop
                d[i] = Wave(wave, ph, ref hold, ref lp) * env * vol;
            }
            Store(name, d);
        }

        /// <summary>
        /// Lays the notes end to end, each noteDur long, and treats a value of 0 or less as a
        /// silent rest. Each note fades linearly to 0.4 of its level, with a 30-sample rise and a
        /// 60-sample fall so neighbouring notes don't click. Example: extra has 7 entries at 0.07
        /// s, 1543 samples each, 10801 in all.
        /// </summary>
        static void Seq(string name, float[] notes, float noteDur, int wave, float vol = 0.3f)
        {
            int per = (int)(SR * noteDur);
            var d = new float[per * notes.Length];
            float hold = 0, lp = -1;
            for (int k = 0; k < notes.Length; k++)
            {
                float phz = 0; // restart each note so it starts on its attack every time
                for (int i = 0; i < per; i++)
                {
                    float t = i / (float)per;
                    phz += notes[k] / SR;
                    float env = notes[k] <= 0 ? 0 : (1f - t * 0.6f) * Mathf.Min(1f, i / 30f) * Mathf.Min(1f, (per - i) / 60f);
                    d[k * per + i] = notes[k] <= 0 ? 0 : Wave(wave, phz, ref hold, ref lp) * env * vol;
                }
            }
            Store(name, d);
        }

        /// <summary>
        /// Stores the samples as a mono, non-streamed clip at SR.
        /// </summary>
        static void Store(string name, float[] d)
        {
            var c = AudioClip.Create(name, d.Length, 1, SR, false);
            c.SetData(d, 0);
            clips[name] = c;
        }

        /// <summary>
        /// Examples: N(0) is 440 Hz, N(12) is 880 Hz, N(-12) is 220 Hz and N(3) is about 523 Hz.
        /// </summary>
        static float N(int semis) => 440f * Mathf.Pow(2f, semis / 12f); // semitones from A4

        static void Build()
        {
            // One-shots
            Tone("dot", 0.07f, 280, 560, 2, 0, 0, 1, 0.3f);
            // Wave index 0 is square, 1 saw, 2 triangle and any other noise; dot2 is dot's chirp
            // reversed.
            Tone("dot2", 0.07f, 560, 280, 2, 0, 0, 1, 0.3f);
            Tone("power", 0.3f, 200, 900, 0, 0, 0, 1, 0.25f);
            Tone("eat", 0.45f, 150, 1400, 1, 0, 0, 1, 0.3f);
            Tone("die", 1.4f, 900, 90, 0, 9, 0.12f, 0.7f, 0.28f);
            Tone("shoot", 0.22f, 2400, 300, 3, 0, 0, 1, 0.25f);
            Tone("boom", 0.9f, 900, 40, 3, 0, 0, 1.6f, 0.45f);
            Tone("hit", 0.25f, 1800, 120, 3, 0, 0, 1.2f);
            Tone("dive", 0.7f, 1300, 380, 0, 0, 0, 1, 0.12f);
            Tone("pump", 0.09f, 140, 90, 0, 0, 0, 1, 0.3f);
            Tone("harpoon", 0.12f, 700, 1100, 2, 0, 0, 1, 0.25f);
            Tone("pop", 0.25f, 2200, 150, 3, 0, 0, 1.4f, 0.4f);
            Tone("flame", 0.6f, 500, 300, 3, 0, 0, 1, 0.25f);
            Tone("rock", 0.5f, 300, 60, 3);
            Tone("menu", 0.05f, 880, 880, 0, 0, 0, 1, 0.18f);
            Tone("shift", 0.08f, 300, 200, 3, 0, 0, 1, 0.3f);
            Tone("skid", 0.35f, 2600, 2000, 3, 0, 0, 1, 0.12f);
            Tone("beep", 0.35f, 520, 520, 0, 0, 0, 0.2f, 0.25f);
            Tone("go", 0.7f, 1040, 1040, 0, 0, 0, 0.2f, 0.25f);

            // Melodies (semitones from A4)
            Seq("bonus", new[] { N(3), N(7), N(10), N(15) }, 0.06f, 0, 0.3f);
            // The zeros in extra are rests between its repeated notes.
            Seq("extra", new[] { N(15), 0, N(15), 0, N(15), 0, N(15) }, 0.07f, 0, 0.25f);
            Seq("start", new[] { N(0), N(7), N(12), N(7), N(4), N(9), N(16), N(9), N(5), N(9), N(12), N(17), N(19), N(19), N(24), N(24) }, 0.1f, 0, 0.22f);
            Seq("goal", new[] { N(12), N(16), N(19), N(24), 0, N(19), N(24), N(24) }, 0.12f, 0, 0.25f);
            Seq("walk", new[] { N(-5), N(-2), N(0), N(-2), N(2), N(0), N(-2), N(-5), N(-7), N(-5), N(-2), N(0), N(3), N(2), N(0), N(-2) }, 0.13f, 2, 0.2f);

            // Loops
            BuildSiren("siren", 330, 620, 0.8f, 0.12f);
            // fright is a lower, shorter siren that cycles four times a second.
            BuildSiren("fright", 140, 260, 0.25f, 0.12f);
            BuildEngine();
            BuildHum();
        }

        /// <summary>
        /// The pitch sweeps from lo to hi in the first half and back in the second, so the pitch at
        /// the wrap matches the start; a 0.8 s period gives 17640 samples.
        /// </summary>
        static void BuildSiren(string name, float lo, float hi, float period, float vol)
        {
            int n = (int)(SR * period);
            var d = new float[n];
            float ph = 0, hold = 0, lp = -1;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)n;
                float f = t < 0.5f ? Mathf.Lerp(lo, hi, t * 2) : Mathf.Lerp(hi, lo, (t - 0.5f) * 2);
                ph += f / SR;
                d[i] = Wave(2, ph, ref hold, ref lp) * vol;
            }
            Store(name, d);
        }

        /// <summary>
        /// Mixes a 60 Hz saw with a 120 Hz square. One second holds whole cycles of both, so the
        /// loop wraps without a jump, and the peak is (0.6 + 0.4) * 0.22 = 0.22.
        /// </summary>
        static void BuildEngine()
        {
            int n = SR; // 1 s loop at 60 Hz fundamental
            var d = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)SR;
                float a = (t * 60f) - Mathf.Floor(t * 60f);
                float b = (t * 120f) - Mathf.Floor(t * 120f);
                d[i] = ((2f * a - 1f) * 0.6f + (b < 0.5f ? 0.4f : -0.4f)) * 0.22f;
            }
            Store("engine", d);
        }

        /// <summary>
        /// A quiet 110 Hz square whose volume swells and fades twice a second, following a sine
        /// between 0 and 1. Two seconds hold 220 whole cycles and four swells, so it also loops
        /// cleanly, peaking at 0.05.
        /// </summary>
        static void BuildHum()
        {
            int n = SR * 2;
            var d = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)SR;
                float env = 0.5f + 0.5f * Mathf.Sin(Mathf.PI * 2 * t * 2);
                float p = (t * 110f) - Mathf.Floor(t * 110f);
                d[i] = (p < 0.5f ? 1f : -1f) * env * 0.05f;
            }
            Store("hum", d);
        }

    }
}
