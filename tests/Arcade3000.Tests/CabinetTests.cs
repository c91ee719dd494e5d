/*
 * Drives the whole cabinet through Kit, booting it and running frames with keys down, and checks
 * the screen it shows, the sounds it starts and the game it runs. Press spends one frame with the
 * key down and one with it up, so each call makes a single fresh press.
 */
using Arcade3000;
using UnityEngine;
using Xunit;

public class CabinetTests
{
    static void Press(KeyCode k)
    {
        Kit.Frames(1, k);
        Kit.Frames(1);
    }

    [Fact]
    public void BootsToTheMenuFromItsLoadMethod()
    {
        var cab = Kit.Boot();
        Kit.Frames(1);
        Assert.Null(cab.Game);
        var shown = (Texture2D)GUI.Shown;
        Assert.Equal((224, 288, FilterMode.Point), (shown.width, shown.height, shown.filterMode));
        Assert.Contains(shown.GetPixels32(), c => c.Equals(Pal.Yellow));
        Press(KeyCode.DownArrow);
        Assert.Equal(new[] { "play menu" }, AudioSource.Started);
    }

    [Fact]
    public void ChoosingAGameAndPressingStartRunsIt()
    {
        var cab = Kit.Boot();
        Press(KeyCode.DownArrow);
        Press(KeyCode.DownArrow);
        Press(KeyCode.Return);
        var g = cab.Game;
        Assert.IsType<StarSwarm>(g);
        Kit.Frames(200);
        // 201 is the 200 frames plus the release frame of the Return press.
        Assert.Equal(201, g.Ticks);
        Assert.Contains("loop hum", AudioSource.Started);
        Assert.Equal((224, 256), (GUI.Shown.width, GUI.Shown.height));
    }

    [Fact]
    public void WithTwoPlayersALostLifeHandsTheTurnToPlayerTwo()
    {
        var cab = Kit.Boot();
        Press(KeyCode.RightArrow);
        Press(KeyCode.Return);
        var one = cab.Game;
        // The cap of 20000 frames keeps the loop finite, and the loop ends as soon as the cabinet
        // swaps in player two's game.
        for (int i = 0; i < 20000 && cab.Game == one; i++) Kit.Frames(1);
        Assert.Equal(2, cab.Game.PlayerNumber);
        Assert.Same(one, cab.Game.Other);
        Assert.Equal((2, 3), (one.Lives, cab.Game.Lives));
    }

    [Fact]
    public void GameOverReturnsToTheMenuAfterThreeSeconds()
    {
        var cab = Kit.Boot();
        // Gobbler lives choices are 1, 2, 3, 5 with the default 3 at index 2, so two steps down
        // give 1.
        GameSettings.Step("gobbler", "lives", -2);
        Press(KeyCode.Return);
        var g = cab.Game;
        Assert.Equal(1, g.Lives);
        for (int i = 0; i < 20000 && !g.GameOver; i++) Kit.Frames(1);
        // The tick that ends the game is the first of the 180.
        Kit.Frames(178);
        // Those 1 + 178 ticks still show the game, and the next tick is the 180th, which returns
        // to the menu.
        Assert.Same(g, cab.Game);
        Kit.Frames(1);
        Assert.Null(cab.Game);
    }

    [Fact]
    public void ASettingChangedOnTheSettingsPageReachesTheNextGame()
    {
        var cab = Kit.Boot();
        Press(KeyCode.DownArrow);
        Press(KeyCode.DownArrow);
        Press(KeyCode.G);
        // Right steps swarm lives from 3 to 4, among its choices 2, 3, 4, 5.
        Press(KeyCode.RightArrow);
        Press(KeyCode.Escape);
        Assert.False(Application.HasQuit);
        Press(KeyCode.Return);
        Assert.Equal(4, cab.Game.Lives);
    }

    [Fact]
    public void BackLeavesAGameAndThenQuits()
    {
        var cab = Kit.Boot();
        Press(KeyCode.Return);
        Kit.Frames(30);
        Press(KeyCode.Escape);
        Assert.Null(cab.Game);
        Assert.False(Application.HasQuit);
        Press(KeyCode.Escape);
        Assert.True(Application.HasQuit);
    }
}
