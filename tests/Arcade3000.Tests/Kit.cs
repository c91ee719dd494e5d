using System;
using Arcade3000;
using UnityEngine;
using Xunit;

// The pad, the sound and the stand-in's loop are shared, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Kit
{
    /// <summary>A new run: the stand-in cleared, the pad unscripted and released, the sound on.</summary>
    public static void Fresh()
    {
        PlayerLoop.Reset();
        Pad.I.Scripted = false;
        Array.Clear(Pad.I.Script, 0, Pad.I.Script.Length);
        Pad.I.Poll();
        Pad.I.Tick();
        Sfx.On = true;
    }

    public static T Begun<T>(T g, GameOptions o = null) where T : ArcadeGame
    {
        Fresh();
        g.Begin(o ?? new GameOptions());
        return g;
    }

    /// <summary>Ticks the game n times with the scripted pad holding these buttons, as the cabinet ticks it.</summary>
    public static void Play(ArcadeGame g, int n, params Btn[] held)
    {
        Pad.I.Scripted = true;
        for (int i = 0; i < Pad.I.Script.Length; i++) Pad.I.Script[i] = Array.IndexOf(held, (Btn)i) >= 0;
        for (int i = 0; i < n; i++)
        {
            Pad.I.Poll();
            Pad.I.Tick();
            g.Tick(Pad.I);
        }
    }

    /// <summary>Ticks while the condition holds, at most limit times; true if it stopped holding.</summary>
    public static bool PlayWhile(ArcadeGame g, Func<bool> condition, int limit, params Btn[] held)
    {
        for (int i = 0; i < limit; i++)
        {
            if (!condition()) return true;
            Play(g, 1, held);
        }
        return !condition();
    }

    /// <summary>Draws the game and checks that every pixel was painted.</summary>
    public static Canvas Drawn(ArcadeGame g)
    {
        var cv = new Canvas(g.W, g.H);
        g.Draw(cv);
        foreach (var c in cv.Px) Assert.Equal(255, c.a);
        return cv;
    }

    public static Color32 At(Canvas cv, int x, int y) => cv.Px[(cv.H - 1 - y) * cv.W + x];

    public static Cabinet Boot()
    {
        Fresh();
        PlayerLoop.Boot(typeof(Cabinet).Assembly);
        return PlayerLoop.Live<Cabinet>()[0];
    }

    /// <summary>Runs n frames of the player loop holding these keys.</summary>
    public static void Frames(int n, params KeyCode[] keys)
    {
        Input.Held.Clear();
        foreach (var k in keys) Input.Held.Add(k);
        for (int i = 0; i < n; i++) PlayerLoop.Frame();
    }
}
