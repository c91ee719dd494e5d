using System;
using UnityEngine;

namespace Arcade3000
{
    /// <summary>
    /// What every game shares: its picture size and sounds, lives and levels, the score with its extra
    /// lives and high score, and the top strip of scores.
    /// </summary>
    public abstract class ArcadeGame
    {
        public abstract string Id { get; }
        public abstract int W { get; }
        public abstract int H { get; }
        public abstract bool InPlay { get; }
        public abstract Vector2 PlayerPos { get; }
        public virtual string LoopSound => null;
        public virtual float LoopPitch => 1f;
        public virtual float SpeedKmh => 0f;
        public virtual bool AllowTwoPlayers => true;

        public GameOptions Opt;
        public int Score, Lives, Level;
        public long Ticks;
        /// <summary>Scores, rising, that each give one extra life when reached. Null gives none.</summary>
        public int[] ExtraAt;
        /// <summary>Counts of the player's actions, kept by each game in its own way.</summary>
        public int Actions, Actions2;
        public bool LifeLostEvent, GameOver, HudDrawn;
        /// <summary>1 or 2, set by the start class.</summary>
        public int PlayerNumber = 1;
        /// <summary>The other player's game in a two-player game, set by the start class; null with one player.</summary>
        public ArcadeGame Other;
        int extrasGiven;

        /// <summary>The best score of this game, kept in PlayerPrefs for all its players and runs.</summary>
        public int HiScore => PlayerPrefs.GetInt("hi." + Id, 0);

        public virtual void Begin(GameOptions o)
        {
            Opt = o;
            Score = 0;
            Level = 1;
            Ticks = 0;
            GameOver = false;
            LifeLostEvent = false;
            extrasGiven = 0;
        }

        public abstract void Tick(Pad p);
        public abstract void Draw(Canvas c);

        public void AddScore(int n)
        {
            Score += n;
            // Each threshold reached gives its one extra life, in turn.
            while (ExtraAt != null && extrasGiven < ExtraAt.Length && Score >= ExtraAt[extrasGiven])
            {
                extrasGiven++;
                Lives++;
                Sfx.Play("extra");
            }
            if (Score > HiScore) PlayerPrefs.SetInt("hi." + Id, Score);
        }

        /// <summary>
        /// Labels on the top row and scores below: player one's at x1, the high score centred on xm and, with
        /// two players, player two's ending at x2.
        /// </summary>
        public void DrawTopHud(Canvas c, int x1, int xm, int x2)
        {
            ArcadeGame one = PlayerNumber == 1 ? this : Other, two = PlayerNumber == 1 ? Other : this;
            c.Text(x1, 1, "1UP", Pal.Red);
            c.Text(x1, 9, one.Score.ToString(), Pal.White);
            c.TextC(xm, 1, "HIGH SCORE", Pal.Red);
            c.TextC(xm, 9, HiScore.ToString(), Pal.White);
            if (two == null) return;
            c.TextR(x2, 1, "2UP", Pal.Red);
            c.TextR(x2, 9, two.Score.ToString(), Pal.White);
        }

        public static int DX(int d) => d == Dir.Left ? -1 : d == Dir.Right ? 1 : 0;
        public static int DY(int d) => d == Dir.Up ? -1 : d == Dir.Down ? 1 : 0;
        public static int Opp(int d) => d < 0 ? d : (d + 2) % 4;
    }

    public sealed class GameOptions
    {
        public float EnemySpeedScale = 1f;
        public bool Skidding;
    }

    /// <summary>Directions numbered as Pad and Btn number them, with y growing downward.</summary>
    public static class Dir
    {
        public const int Up = 0, Left = 1, Down = 2, Right = 3, None = -1;
    }

    /// <summary>Something that moves through a grid of points, where x and y are both offset plus a multiple of cell.</summary>
    public class Mover
    {
        public float x, y;
        public int dir, face;
        public bool halt;

        /// <summary>
        /// Moves speed pixels along dir. On a point, where it starts or that it reaches on the way, it stops
        /// there and calls atPoint, which may turn it, stop it with Dir.None, or set halt to end this move.
        /// </summary>
        public void Advance(float speed, int cell, int offset, Action<Mover> atPoint)
        {
            halt = false;
            while (true)
            {
                if (OnLine(x, cell, offset) && OnLine(y, cell, offset))
                {
                    atPoint(this);
                    if (halt) return;
                }
                if (dir < 0) return;
                int dx = ArcadeGame.DX(dir), dy = ArcadeGame.DY(dir);
                float pos = dx != 0 ? x : y, k = (pos - offset) / cell;
                float next = offset + cell * (dx + dy > 0 ? Mathf.Floor(k) + 1 : Mathf.Ceil(k) - 1);
                float gap = Mathf.Abs(next - pos);
                // Off the grid's lines there is no point ahead to stop at.
                if (speed < gap || !OnLine(dx != 0 ? y : x, cell, offset))
                {
                    x += dx * speed;
                    y += dy * speed;
                    return;
                }
                if (dx != 0) x = next; else y = next;
                speed -= gap;
                // A point reached with no way left to go is handled when the next move begins.
                if (speed <= 0) return;
            }
        }

        static bool OnLine(float v, int cell, int offset)
        {
            float k = (v - offset) / cell;
            return k == Mathf.Floor(k);
        }
    }
}
