using System;
using Arcade3000;
using UnityEngine;
using Xunit;

public class GameTests
{
    [Fact]
    public void GobblerEatsDotsAndAnEnergizerFrightensTheEnemies()
    {
        var g = Kit.Begun(new MazeGame(0));
        Assert.True(Kit.PlayWhile(g, () => g.Actions == 0, 400, Btn.Left));
        Assert.Equal(10, g.Score);
        // Along the bottom to the left, up, left again and down onto the energizer at column 1, row 21.
        Assert.True(Kit.PlayWhile(g, () => g.PlayerPos.x > 44, 400, Btn.Left));
        // Left is taken early: the player turns at the first point where the way opens.
        Assert.True(Kit.PlayWhile(g, () => g.PlayerPos.y > 164, 400, Btn.Up));
        Assert.True(Kit.PlayWhile(g, () => g.PlayerPos.x > 12, 400, Btn.Left));
        Assert.Equal("siren", g.LoopSound);
        Assert.True(Kit.PlayWhile(g, () => g.LoopSound != "fright", 400, Btn.Down));
        Assert.Equal(10 * (g.Actions - 1) + 50, g.Score);
        Kit.Drawn(g);
    }

    [Fact]
    public void TourBeginsOnMazeBAndItsBonusWandersInFromATunnel()
    {
        var g = Kit.Begun(new MazeGame(1), new GameOptions { EnemySpeedScale = 0 });
        // Maze B has a wall in its first palette where maze A has a dot.
        Assert.Equal(Pal.C(0x082B2B), Kit.At(Kit.Drawn(g), 59, 35));
        // The player wanders at random until the 70th dot brings out the bonus.
        var rnd = new System.Random(5);
        var dir = Btn.Left;
        for (int i = 0; i < 50000 && g.Actions < 70; i++)
        {
            var before = g.PlayerPos;
            Kit.Play(g, 1, dir);
            if (i % 60 == 0 || g.PlayerPos.x == before.x && g.PlayerPos.y == before.y) dir = (Btn)rnd.Next(4);
        }
        Assert.Equal(70, g.Actions);
        Kit.Play(g, 20);
        float first = BonusX(g);
        Kit.Play(g, 30);
        float then = BonusX(g);
        Assert.True(Mathf.Abs(then - 112) < Mathf.Abs(first - 112) - 10);
    }

    // The mean x of the first level's bonus colour on the tunnel row.
    static float BonusX(ArcadeGame g)
    {
        var cv = Kit.Drawn(g);
        float sum = 0;
        int n = 0;
        for (int y = 136; y <= 144; y++)
            for (int x = 0; x < cv.W; x++)
                if (Kit.At(cv, x, y).Equals(Pal.C(0xFF3B3B))) { sum += x; n++; }
        Assert.True(n > 0);
        return sum / n;
    }

    [Fact]
    public void StarSwarmMissileKillsAFormationAlienForItsPoints()
    {
        var g = Kit.Begun(new StarSwarm());
        Assert.True(Kit.PlayWhile(g, () => g.Score == 0, 600, Btn.Fire));
        Assert.Equal(30, g.Score);
        Assert.True(g.Actions > 0);
        Kit.Drawn(g);
    }

    [Fact]
    public void BurrowBusterDigsAndAPumpedMonsterPops()
    {
        var g = Kit.Begun(new BurrowBuster());
        Kit.Play(g, 150);
        // Down the shaft, then left to break into the pocket of the monster at column 3, row 11.
        Assert.True(Kit.PlayWhile(g, () => g.PlayerPos.y < 176, 400, Btn.Down));
        int dug = g.Actions;
        Assert.True(dug > 0);
        Assert.True(Kit.PlayWhile(g, () => g.PlayerPos.x > 80, 400, Btn.Left));
        Assert.True(g.Actions > dug);
        // Fire pressed again and again: the harpoon flies, catches and pumps until the monster pops.
        for (int i = 0; i < 200 && g.Score == 0; i++) Kit.Play(g, 1, i % 2 == 0 ? new[] { Btn.Fire } : new Btn[0]);
        Assert.True(g.Score == 400 || g.Score == 800);
        Assert.True(g.Actions2 > 0);
        Kit.Drawn(g);
    }

    [Fact]
    public void ApexRacerWithNoGasRunsOutOfQualifyingTimeThenTheGameIsOver()
    {
        var g = Kit.Begun(new ApexRacer());
        Kit.Play(g, 181);
        Assert.True(g.InPlay);
        Kit.Play(g, 90 * 60);
        Assert.False(g.InPlay);
        Assert.False(g.GameOver);
        Kit.Play(g, 120);
        Assert.True(g.GameOver);
        Assert.Null(g.LoopSound);
        Kit.Drawn(g);
    }

    [Fact]
    public void ApexRacerQualifiedCarKeepsItsGridPlaceThroughGo()
    {
        var g = Kit.Begun(new ApexRacer());
        Kit.Play(g, 181);
        // Up into HI at once, then along the right of the road, clear of the cars' lanes.
        while (g.InPlay)
        {
            float x = g.PlayerPos.x;
            Kit.Play(g, 1, Btn.Gear, x < 0.91f ? Btn.Up : Btn.Brake, x > 0.9f ? Btn.Left : x < 0.84f ? Btn.Right : Btn.Gear);
        }
        int score = g.Score;
        // The result, the countdown and a second standing after GO: no car is passed, so nothing scores.
        Kit.Play(g, 240 + 300 + 60);
        Assert.True(g.InPlay);
        Assert.Equal(score, g.Score);
    }

    [Fact]
    public void ApexRacerDropsAMouseGearClickMadeBeforeTheCarCanBeDriven()
    {
        Kit.Fresh();
        GameSettings.Step("apex", "mouse", 1);
        var g = new ApexRacer();
        g.Begin(new GameOptions());
        // The wheel turned during PREPARE TO QUALIFY: the first driving tick stays in LO.
        Pad.I.MouseGearPressed = true;
        Kit.Play(g, 182);
        Assert.Equal(0.45f, g.LoopPitch);
        // Turned while driving, it shifts to HI.
        Pad.I.MouseGearPressed = true;
        Kit.Play(g, 1);
        Assert.Equal(0.55f, g.LoopPitch);
    }

    [Fact]
    public void ApexRacerCarStoppedSlowlyByATreeDrivesOn()
    {
        var g = Kit.Begun(new ApexRacer());
        Kit.Play(g, 181);
        // Under 12 km/h out to the right, into the tree at 2.78 in segment 117. Start, which the
        // game doesn't read, stands for no button.
        float last = -1;
        while (g.PlayerPos.y != last)
        {
            last = g.PlayerPos.y;
            Kit.Play(g, 1, g.SpeedKmh < 12 ? Btn.Up : Btn.Start, g.PlayerPos.x < 2.55f ? Btn.Right : Btn.Start);
        }
        Assert.InRange(last, 117 * 200 - 840, 118 * 200 - 840);
        // Stopped, not crashed, and clear of the tree: gas takes it on past it.
        Kit.Play(g, 60, Btn.Up);
        Assert.True(g.PlayerPos.y > 118 * 200 - 840);
    }

    [Fact]
    public void EachExtraLifeThresholdGivesOneLifeOnce()
    {
        var g = Kit.Begun(new BurrowBuster());
        Sfx.Init(new GameObject("sound"));
        Assert.Equal(new[] { 10000, 40000 }, g.ExtraAt);
        g.AddScore(9990);
        Assert.Equal(3, g.Lives);
        g.AddScore(10);
        g.AddScore(10);
        Assert.Equal(4, g.Lives);
        g.AddScore(50000);
        Assert.Equal(5, g.Lives);
        Assert.Contains("play extra", AudioSource.Started);
        var apex = Kit.Begun(new ApexRacer());
        apex.AddScore(100000);
        Assert.Equal(1, apex.Lives);
    }

    [Fact]
    public void HighScoreIsKeptPerGameAndNeverBelowTheScore()
    {
        var one = Kit.Begun(new MazeGame(0));
        one.AddScore(500);
        Assert.Equal(500, one.HiScore);
        var next = new MazeGame(0);
        next.Begin(new GameOptions());
        next.AddScore(200);
        Assert.Equal(500, next.HiScore);
        next.AddScore(400);
        Assert.Equal(600, one.HiScore);
        Assert.Equal(0, new MazeGame(1).HiScore);
    }

    [Fact]
    public void MoverStopsOnPointsTurnsAndHalts()
    {
        var m = new Mover { x = 10, y = 4, dir = Dir.Right };
        int calls = 0;
        Action<Mover> turnDown = mv => { calls++; mv.dir = Dir.Down; };
        // From x 10 the point at 12 is reached; the turn there spends the rest going down.
        m.Advance(3, 8, 4, turnDown);
        Assert.Equal((12f, 5f, 1), (m.x, m.y, calls));
        // A point reached with nothing left to go is handled when the next move begins.
        m.Advance(7, 8, 4, turnDown);
        Assert.Equal((12f, 12f, 1), (m.x, m.y, calls));
        m.Advance(1, 8, 4, mv => { calls++; mv.halt = true; });
        Assert.Equal((12f, 12f, 2), (m.x, m.y, calls));
        m.Advance(1, 8, 4, mv => { calls++; mv.dir = Dir.None; });
        Assert.Equal((12f, 12f, 3), (m.x, m.y, calls));
        // Stopped, it still calls atPoint, which may set it off again.
        m.Advance(2, 8, 4, mv => { calls++; mv.dir = Dir.Left; });
        Assert.Equal((10f, 12f, 4), (m.x, m.y, calls));
    }

    [Fact]
    public void GameSettingsDefaultsAndAChangedValueReachTheGame()
    {
        Kit.Fresh();
        Assert.Equal(3, GameSettings.Value("tour", "lives"));
        Assert.Equal(4, GameSettings.Value("swarm", "shipspeed"));
        Assert.Equal(60, GameSettings.Value("apex", "race"));
        Assert.Equal(new[] { "qualify", "race", "skid", "mouse", "sens" }, GameSettings.Keys("apex"));
        GameSettings.Step("gobbler", "lives", 1);
        Assert.Equal(5, GameSettings.Value("gobbler", "lives"));
        Assert.Equal(3, GameSettings.Value("tour", "lives"));
        GameSettings.Step("gobbler", "lives", 1);
        Assert.Equal(5, GameSettings.Value("gobbler", "lives"));
        var g = new MazeGame(0);
        g.Begin(new GameOptions());
        Assert.Equal(5, g.Lives);
    }
}
