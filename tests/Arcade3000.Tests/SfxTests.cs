/*
 * Checks Sfx through the AudioSource Started list, whose entries read "play name" for one-shots
 * and "loop name" for loops. Init builds a fresh host with Sfx's sources, stops any loop and
 * clears Started, so each test sees only its own starts. The second source is the loop source.
 */
using Arcade3000;
using UnityEngine;
using Xunit;

public class SfxTests
{
    static AudioSource[] Init()
    {
        Kit.Fresh();
        var host = new GameObject("sound");
        Sfx.Init(host);
        Sfx.SetLoop(null);
        AudioSource.Started.Clear();
        return host.GetComponents<AudioSource>();
    }

    [Fact]
    public void InitBuildsEveryClipThatTheGamesName()
    {
        var sources = Init();
        var shots = new[] { "dot", "dot2", "power", "eat", "die", "shoot", "boom", "hit", "dive", "pump", "harpoon", "pop", "flame",
            "rock", "menu", "shift", "skid", "beep", "go", "bonus", "extra", "start", "goal" };
        foreach (var n in shots) Sfx.Play(n);
        foreach (var n in shots) Assert.Contains("play " + n, AudioSource.Started);
        foreach (var n in new[] { "siren", "fright", "hum", "walk", "engine" })
        {
            Sfx.SetLoop(n);
            Assert.Equal("loop " + n, AudioSource.Started[AudioSource.Started.Count - 1]);
            var d = new float[sources[1].clip.samples];
            sources[1].clip.GetData(d, 0);
            // A non-zero sample shows that each loop clip was filled with sound.
            Assert.Contains(d, v => v != 0);
        }
    }

    [Fact]
    public void PlayIgnoresAnUnknownName()
    {
        Init();
        Sfx.Play("nothing");
        Assert.Empty(AudioSource.Started);
    }

    [Fact]
    public void SetLoopWithTheSameNameKeepsTheClipAndChangesOnlyThePitch()
    {
        var loop = Init()[1];
        Sfx.SetLoop("engine", 1f);
        var clip = loop.clip;
        Sfx.SetLoop("engine", 2f);
        Assert.Single(AudioSource.Started);
        Assert.Same(clip, loop.clip);
        Assert.True(loop.isPlaying);
        Assert.Equal(2f, loop.pitch);
        Sfx.SetLoop("engine", 9f);
        // The pitch of 9 is held to 3.
        Assert.Equal(3f, loop.pitch);
    }

    [Fact]
    public void OnFalseBlocksNewOneShots()
    {
        Init();
        Sfx.On = false;
        Sfx.Play("dot");
        // On is restored before the check so that the off state does not carry into other tests.
        Sfx.On = true;
        Assert.Empty(AudioSource.Started);
    }
}
