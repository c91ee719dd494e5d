/*
 * Runs a tile-based maze chase game in two variants that share one simulation. Each level mirrors
 * a half-width text maze into a 28x31 char grid, prerenders its walls into a pixel layer and
 * counts its dots. Begin reads the settings, builds the enemies and starts the first level. Tick
 * then drives a state machine: ready, play, eat freeze, two death phases, level clear and game
 * over. Its play step moves the player, eats dots, releases penned enemies, steers each enemy
 * through a grid-point callback, runs the bonus and tests collisions, in that order. Per-level
 * behaviour comes from LevelRows, whose columns index the speed, mode, release, speed-up and
 * fright tables, and Draw paints the frame from the same grid and actor state.
 */
using System;
using UnityEngine;
using Rnd = System.Random;

namespace Arcade3000
{
    /// <summary>Maze game. Variant 0 = Gobbler, variant 1 = Tour.</summary>
    public sealed class MazeGame : ArcadeGame
    {
        /// <summary>
        /// 0 selects the Gobbler rules and id; 1 also enables the first-phase random steering in
        /// EnemyPoint.
        /// </summary>
        readonly int variant;

        /// <summary>
        /// The board is 28x31 cells of 8 pixels (224x248), drawn OY pixels below the top of the
        /// 224x288 canvas.
        /// </summary>
        const int COLS = 28, ROWS = 31, OY = 24;
        /// <summary>
        /// Full speed in pixels per tick; each actor moves BASE times a fraction from its speed
        /// set, e.g. 1.2626 × 0.8 ≈ 1.01 for the player on speed set 3.
        /// </summary>
        const float BASE = 1.2626f;
        /// <summary>
        /// Left half of each maze row, 14 columns wide; LoadMaze mirrors it into columns 14 to 27.
        /// '#' is wall, '.' a dot, 'o' an energizer and ' ' open floor, while '-' and '=' are
        /// neither drawn as walls nor open for movement.
        /// </summary>
        static readonly string[] MazeA = {
            "##############",
            "#.............",
            "#.###.######.#",
            "#o###.######.#",
            "#.###.######.#",
            "#.............",
            "#.###.##.#####",
            "#.###.##.#####",
            "#.....##....##",
            "#####.#####.##",
            "#####.#####.##",
            "#####.##      ",
            "#####.## ####-",
            "#####.## ##===",
            "     .   ##===",
            "#####.## ##===",
            "#####.## #####",
            "#####.##      ",
            "#####.## #####",
            "#............#",
            "#.###.######.#",
            "#o..#.........",
            "###.#.##.#####",
            "###.#.##.#####",
            "#...#.........",
            "#.######.##.##",
            "#.######.##.##",
            "#.............",
            "#.##########.#",
            "#.............",
            "##############",
        };
        /// <summary>
        /// Second layout in the same 14-column half-row format, used by Tour on alternating level
        /// pairs.
        /// </summary>
        static readonly string[] MazeB = {
            "##############",
            "#......#......",
            "#.####.#.#####",
            "#o####.#.#####",
            "#.####.#.#####",
            "#.............",
            "#.##.#####.###",
            "#.##.#####.###",
            "#....#......##",
            "####.#.####.##",
            "####...####.##",
            "######.#      ",
            "######.# ####-",
            "######.# ##===",
            "      .  ##===",
            "######.# ##===",
            "######.# #####",
            "######.#      ",
            "######.# #####",
            "#............#",
            "#.##.####.##.#",
            "#o##.####.##.#",
            "#.##.####.##.#",
            "#.............",
            "###.##.##.####",
            "###.##.##.####",
            "#......#.....#",
            "#.######.###.#",
            "#.######.###.#",
            "#.............",
            "##############",
        };
        /// <summary>
        /// WallFill and WallEdge are indexed by palIndex: entry 0 for Gobbler, 1 to 3 cycled by
        /// Tour.
        /// </summary>
        static readonly Color32[] WallFill = { Pal.C(0x1A0B3D), Pal.C(0x082B2B), Pal.C(0x3A1608), Pal.C(0x16300A) };
        static readonly Color32[] WallEdge = { Pal.C(0xB45CFF), Pal.C(0x39E6C8), Pal.C(0xFF8A3D), Pal.C(0xD8FF3D) };
        /// <summary>
        /// Indexed by enemy id 0 to 3.
        /// </summary>
        static readonly Color32[] EnemyCol = { Pal.C(0xFF3B3B), Pal.C(0xC86BFF), Pal.C(0x3BFFB0), Pal.C(0xFFB000) };
        /// <summary>
        /// Eight gem colours picked by (level - 1) % 8, so level 9 reuses level 1's colour.
        /// </summary>
        static readonly Color32[] GemCol = {
            Pal.C(0xFF3B3B), Pal.C(0xFF9A2E), Pal.C(0xFFE23A), Pal.C(0x5DFF5A),
            Pal.C(0x45E8FF), Pal.C(0x4D7BFF), Pal.C(0xC06BFF), Pal.C(0xFFFFFF),
        };
        static readonly Color32 DotCol = Pal.C(0xFFE9B0);
        static readonly Color32 DoorCol = Pal.C(0xFF9AD8);

        // Per-level rows: 0 speed set and mode timing, 1 spare, 2 dot limits, 3 speed-up dots,
        // 4 frightened time, 5 release timer.
        static readonly int[,] LevelRows = {
            { 3, 1, 1, 0, 2, 0 },
            { 4, 1, 2, 1, 3, 0 },
            { 4, 1, 3, 2, 4, 1 },
            { 4, 2, 3, 2, 5, 1 },
            { 5, 0, 3, 2, 6, 2 },
            { 5, 1, 3, 3, 3, 2 },
            { 5, 2, 3, 3, 6, 2 },
            { 5, 2, 3, 3, 6, 2 },
            { 5, 0, 3, 4, 7, 2 },
            { 5, 1, 3, 4, 3, 2 },
            { 5, 2, 3, 4, 6, 2 },
            { 5, 2, 3, 5, 7, 2 },
            { 5, 0, 3, 5, 7, 2 },
            { 5, 2, 3, 5, 5, 2 },
            { 5, 1, 3, 6, 7, 2 },
            { 5, 2, 3, 6, 7, 2 },
            { 5, 2, 3, 6, 8, 2 },
            { 5, 2, 3, 6, 7, 2 },
            { 5, 2, 3, 7, 8, 2 },
            { 5, 2, 3, 7, 8, 2 },
            { 6, 2, 3, 7, 8, 2 },
        };
        /// <summary>
        /// Rows of LevelRows used by the faster ramp settings; RowIndex walks this list one or two
        /// entries per level and stays on its last entry, row 20.
        /// </summary>
        static readonly int[] HardRows = { 1, 3, 4, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 20 };
        // Speed fractions: player, player frightened, lead enemy second speed-up, lead enemy first
        // speed-up, enemy, enemy frightened, enemy in tunnel.
        static readonly float[][] SpeedSets = {
            null, null, null,
            new[] { 0.8f, 0.9f, 0.85f, 0.8f, 0.75f, 0.5f, 0.4f },
            new[] { 0.9f, 0.95f, 0.95f, 0.9f, 0.85f, 0.55f, 0.45f },
            new[] { 1f, 1f, 1.05f, 1f, 0.95f, 0.6f, 0.5f },
            new[] { 0.9f, 0.9f, 1.05f, 1f, 0.95f, 0.45f, 0.5f },
        };
        /// <summary>
        /// Tick thresholds of the scatter/chase schedule, indexed like SpeedSets by R(0). Passing
        /// entry k sets modeIdx to k+1, so the first, third, fifth and seventh switch to chase and
        /// the others back to scatter.
        /// </summary>
        static readonly int[][] ModeChanges = {
            null, null, null,
            new[] { 420, 1620, 2040, 3240, 3540, 4740, 5040 },
            new[] { 420, 1620, 2040, 3240, 3540, 65534, 65535 },
            new[] { 300, 1500, 1800, 3000, 3300, 65534, 65535 },
            new[] { 300, 1500, 1800, 3000, 3300, 65534, 65535 },
        };
        /// <summary>
        /// Row chosen by R(2); its columns are the pen dot counts that release enemies 1, 2 and 3.
        /// A 0 lets that enemy out as soon as it is first in line, e.g. row 1 frees enemy 1 on the
        /// first play tick.
        /// </summary>
        static readonly int[,] DotLimits = { { 20, 30, 70 }, { 0, 30, 60 }, { 0, 0, 50 }, { 0, 0, 0 } };
        /// <summary>
        /// Row chosen by R(3): the first column is the dots-left count for the lead enemy's first
        /// speed-up and for its chasing during scatter, the second the count for its second
        /// speed-up.
        /// </summary>
        static readonly int[,] SpeedUpDots = {
            { 20, 10 }, { 30, 15 }, { 40, 20 }, { 50, 25 }, { 60, 30 },
            { 80, 40 }, { 100, 50 }, { 120, 60 }, { 140, 70 },
        };
        /// <summary>
        /// Fright duration in 120 Hz ticks, indexed by R(4); FrightTicks60 halves it.
        /// </summary>
        static readonly int[] FrightTicks120 = { 960, 840, 720, 600, 480, 360, 240, 120, 1 };
        /// <summary>
        /// Ticks without eating a dot before the next penned enemy is forced out, indexed by R(5).
        /// </summary>
        static readonly int[] ReleaseTicks = { 240, 240, 180 };

        /// <summary>
        /// Live grid indexed [column, row]; eaten dots become ' ', so LoadMaze rebuilds it from the
        /// string tables each level.
        /// </summary>
        readonly char[,] g = new char[COLS, ROWS];
        /// <summary>
        /// Prerendered 224x248 wall pixels for the current palette, copied into the canvas each
        /// frame.
        /// </summary>
        Color32[] wallLayer;
        /// <summary>
        /// 0 selects MazeA, 1 MazeB; ResetActors also reads it for the player's start row.
        /// </summary>
        int mazeIndex;
        int palIndex;

        /// <summary>
        /// Enemy states: PEN bobs in the pen, LEAVING walks to the door and up, ACTIVE roams, EYES
        /// heads back to the door after being eaten, ENTERING drops into the pen and then switches
        /// to LEAVING.
        /// </summary>
        const int PEN = 0, LEAVING = 1, ACTIVE = 2, EYES = 3, ENTERING = 4;
        /// <summary>
        /// A Mover plus the pen, release and scatter data one enemy needs; id is both its array
        /// index and the key for its colour and targeting rule.
        /// </summary>
        sealed class Enemy : Mover
        {
            public int id;
            public int st = PEN;
            /// <summary>
            /// Pen threshold from DotLimits, compared with dotCount in Release.
            /// </summary>
            public int releaseDots;
            public int dotCount;
            /// <summary>
            /// Scatter target tile; the corners lie outside the grid, which only matters for the
            /// distance comparison in EnemyPoint.
            /// </summary>
            public int sx, sy;
            /// <summary>
            /// Cleared when eaten, when the fright runs out, or on re-entering the pen.
            /// </summary>
            public bool fright;
            /// <summary>
            /// +1 or -1, the vertical direction of the pen bob, which also sets the PEN facing.
            /// </summary>
            public float bob = 1f;
        }
        /// <summary>
        /// Player centre in board pixels, without OY.
        /// </summary>
        readonly Mover pl = new Mover();
        readonly Enemy[] en = new Enemy[4];
        /// <summary>
        /// Last pad direction, kept until replaced, so a turn can be queued before reaching the
        /// junction; -1 means none yet.
        /// </summary>
        int want = -1;

        const int S_READY = 0, S_PLAY = 1, S_EATFREEZE = 2, S_DEATH1 = 3, S_DEATH2 = 4, S_CLEAR = 5, S_OVER = 6;
        /// <summary>
        /// timer counts down the current timed state; anim drives the mouth and advances only in
        /// S_PLAY.
        /// </summary>
        int state, timer, anim;
        /// <summary>
        /// dotsLeft reaching 0 clears the level, dotsEatenLevel triggers the bonus at 70 and 170,
        /// and totalDots feeds the siren pitch.
        /// </summary>
        int dotsLeft, totalDots, dotsEatenLevel;

        // Chase/scatter timing.
        int modeIdx;
        /// <summary>
        /// Set from the parity of modeIdx.
        /// </summary>
        bool chase;
        // Frightened.
        int frightTicks;
        /// <summary>
        /// Enemies eaten during the current fright, used to double their points.
        /// </summary>
        int chain;
        // Player stall frames after eating.
        int stall;

        // Ticks without a dot, for the release timer.
        int noDotTimer;
        // Global dot counter after a death.
        int globalDots;
        /// <summary>
        /// Set after a death so Release compares globalDots with a fixed table instead of each
        /// enemy's own count; only StartLevel clears it.
        /// </summary>
        bool useGlobal;
        /// <summary>
        /// True only for the READY before the first play phase, which adds the player banner.
        /// </summary>
        bool firstReady;

        // Bonus.
        bool bonusOn;
        /// <summary>
        /// Ticks until the bonus disappears (Gobbler) or starts heading for an exit (Tour).
        /// </summary>
        int bonusTimer;
        /// <summary>
        /// Tour only: once true the bonus steers to the nearest side exit and is no longer wrapped.
        /// </summary>
        bool bonusExiting;
        readonly Mover bonus = new Mover();

        // Score popup.
        string popText;
        /// <summary>
        /// Decremented in every state by Tick.
        /// </summary>
        int popTimer;
        float popX, popY;
        /// <summary>
        /// Id of the enemy hidden during S_EATFREEZE, -1 otherwise.
        /// </summary>
        int eatenEnemy = -1;
        bool dotFlip;
        /// <summary>
        /// Fixed seed: each new instance draws the same random sequence for enemy turns and bonus
        /// choices.
        /// </summary>
        readonly Rnd rnd = new Rnd(1234);

        /// <summary>
        /// Gobbler bonus lifetime; Tour sets 720 ticks directly in SpawnBonus.
        /// </summary>
        const int BonusTicks = 600;
        /// <summary>
        /// Play ticks outside fright since the level started, compared with ModeChanges.
        /// </summary>
        int modeTick;

        /// <summary>
        /// Begin replaces this ExtraAt value from the settings.
        /// </summary>
        public MazeGame(int v) { variant = v; ExtraAt = new[] { 10000 }; }
        public override string Id => variant == 0 ? "gobbler" : "tour";
        public override int W => 224; public override int H => 288;
        public override bool InPlay => state == S_PLAY;
        public override Vector2 PlayerPos => new Vector2(pl.x, pl.y);
        /// <summary>
        /// Silent outside play; the fright loop replaces the siren while fright time remains.
        /// </summary>
        public override string LoopSound => state != S_PLAY ? null : (frightTicks > 0 ? "fright" : "siren");
        /// <summary>
        /// Pitch rises linearly with the share of dots eaten, from 1 to 1.35; with half eaten it is
        /// 1.175. The guard avoids dividing by zero when totalDots is 0.
        /// </summary>
        public override float LoopPitch => 1f + (totalDots > 0 ? (1f - (float)dotsLeft / totalDots) * 0.35f : 0f);

        // Row of the level tables for the current level; the ramp setting picks a faster progression.
        int RowIndex()
        {
            // Ramp 0 uses row Level-1 capped at 20; ramp 1 uses HardRows[Level-1] and other values
            // HardRows[2(Level-1)], both capped at the list's end. Level 5 gives row 4,
            // HardRows[4] = 7 or HardRows[8] = 11.
            int ramp = GameSettings.Value(Id, "ramp");
            if (ramp == 0) return Mathf.Min(Level - 1, 20);
            int idx = ramp == 1 ? Level - 1 : 2 * (Level - 1);
            return HardRows[Mathf.Min(idx, HardRows.Length - 1)];
        }
        /// <summary>
        /// Column col of the current row; settings are read again on each call. Row 0 {3,1,1,0,2,0}
        /// means speed set 3, DotLimits {0,30,60}, SpeedUpDots {20,10}, 720/2 = 360 fright ticks
        /// and release after 240 idle ticks.
        /// </summary>
        int R(int col) => LevelRows[RowIndex(), col];
        /// <summary>
        /// Only entries 3 to 6 exist, matching the values in LevelRows column 0.
        /// </summary>
        float[] Speeds => SpeedSets[R(0)];

        public override void Begin(GameOptions o)
        {
            base.Begin(o);
            // Lives and the extra-life score come from per-game settings.
            Lives = GameSettings.Value(Id, "lives");
            ExtraAt = new[] { GameSettings.Value(Id, "bonus") };
            // Enemies are built before StartLevel because it writes their release thresholds.
            for (int i = 0; i < 4; i++) en[i] = new Enemy { id = i };
            StartLevel();
            state = S_READY;
            timer = 150;   // about 2.5 s
            firstReady = true;
            Sfx.Play("start");
        }

        /// <summary>
        /// Prepares a level: the maze loads before the actors reset because ResetActors reads
        /// mazeIndex, then mode, fright, bonus and release counters restart; state and timer are
        /// left to the caller.
        /// </summary>
        void StartLevel()
        {
            LoadMaze();
            ResetActors();
            modeIdx = 0; modeTick = 0; chase = false;
            frightTicks = 0;
            bonusOn = false;
            useGlobal = false;
            noDotTimer = 0;
            globalDots = 0;
            int rr = R(2);
            // Enemy 0 starts outside the pen, so only enemies 1 to 3 get thresholds.
            en[1].releaseDots = DotLimits[rr, 0];
            en[2].releaseDots = DotLimits[rr, 1];
            en[3].releaseDots = DotLimits[rr, 2];
            foreach (var e in en) e.dotCount = 0;
        }

        void LoadMaze()
        {
            if (variant == 0)
            {
                // Gobbler plays maze A in the first palette only.
                mazeIndex = 0;
                palIndex = 0;
            }
            else
            {
                // Tour changes maze every two levels: levels 1-2 give B with palette 1, 3-4 give A
                // with 2, 5-6 give B with 3 and 7-8 give A with 1.
                int pair = (Level - 1) / 2;
                mazeIndex = pair % 2 == 0 ? 1 : 0;   // B, A, B, A, ...
                palIndex = 1 + (pair % 3);           // 1, 2, 3, 1, ...
            }

            string[] grid = mazeIndex == 0 ? MazeA : MazeB;
            totalDots = 0;
            for (int row = 0; row < ROWS; row++)
            {
                string line = grid[row];
                // A row of the wrong width is logged and still loaded: missing columns become
                // walls and extra ones are ignored.
                if (line.Length != 14) Debug.LogError($"maze row {row} has {line.Length} columns");
                for (int half = 0; half < 14; half++)
                {
                    char c = half < line.Length ? line[half] : '#';
                    g[half, row] = c;
                    // Column half and 27-half get the same char, so half 13 fills the middle pair
                    // 13 and 14.
                    g[27 - half, row] = c;
                }
            }
            // Counted after mirroring, so both halves are included.
            for (int row = 0; row < ROWS; row++)
                for (int col = 0; col < COLS; col++)
                    if (g[col, row] == '.' || g[col, row] == 'o') totalDots++;
            dotsLeft = totalDots;
            dotsEatenLevel = 0;

            wallLayer = BuildWalls(WallFill[palIndex], WallEdge[palIndex]);
            // Same wall shapes in black and white for the level-clear blink.
            wallFlash = BuildWalls(Pal.Black, Pal.White);
        }
        /// <summary>
        /// Flashing copy of the wall layer, built with it in LoadMaze.
        /// </summary>
        Color32[] wallFlash;

        /// <summary>
        /// Puts every actor at its start, for a new level or after a death; the grid's dots are
        /// untouched.
        /// </summary>
        void ResetActors()
        {
            // Player.
            pl.x = 112f; pl.y = (mazeIndex == 0 ? 24 : 23) * 8 + 4;
            // The player starts on the column 13/14 boundary (x 112) at the centre of row 24 or
            // 23, heading left.
            pl.dir = Dir.Left; pl.face = Dir.Left;
            want = -1;

            for (int i = 0; i < 4; i++)
            {
                var e = en[i];
                e.fright = false;
                e.halt = false;
                // Alternating bob signs keep neighbouring penned enemies out of step.
                e.bob = i % 2 == 0 ? 1f : -1f;
                // Enemy 0 starts active above the door at y 92; the others sit at y 116 in the pen
                // at x 96, 112 and 128.
                if (i == 0) { e.x = 112f; e.y = 92f; e.st = ACTIVE; e.dir = Dir.Left; }
                else { e.x = i == 2 ? 96 : i == 1 ? 112 : 128; e.y = 116f; e.st = PEN; e.dir = Dir.Up; }
                e.face = e.dir;
            }
            en[0].sx = 25; en[0].sy = -3;                       // red: up-right corner
            en[1].sx = 2;  en[1].sy = -3;                       // violet: up-left corner
            en[2].sx = 27; en[2].sy = ROWS;                     // aqua: bottom-right
            en[3].sx = 0;  en[3].sy = ROWS;                     // orange: bottom-left
            // A death ends any fright, stall and bonus.
            frightTicks = 0;
            stall = 0;
            bonusOn = false;
        }

        // ---- Grid -----------------------------------------------------
        char Cell(int c, int r)
        {
            // Outside the grid reads as wall, except off either side on row 14, which reads as
            // open so movers can pass through the tunnel.
            if (r < 0 || r >= ROWS) return '#';
            if (c < 0 || c >= COLS) // tunnel mouths on the side walls
                return r == 14 ? ' ' : '#';
            return g[c, r];
        }
        /// <summary>
        /// Only '#' counts as wall here; '-' and '=' are not drawn, yet Open still rejects them.
        /// </summary>
        bool Wall(int c, int r) { return Cell(c, r) == '#'; }
        bool Open(int c, int r)
        {
            char ch = Cell(c, r);
            return ch != '#' && ch != '-' && ch != '=';
        }
        /// <summary>
        /// FloorToInt puts x just left of 0 in column -1 rather than 0, which Cell treats as
        /// tunnel.
        /// </summary>
        static int Col(float x) { return Mathf.FloorToInt(x / 8f); }
        static int Row(float y) { return Mathf.FloorToInt(y / 8f); }

        // The side tunnels on row 14.
        static bool InTunnel(float x, float y)
        {
            int col = Col(x);
            // Columns 0-5 and 22-27 of row 14, plus the off-grid columns, count as tunnel.
            return Row(y) == 14 && (col <= 5 || col >= 22);
        }

        /// <summary>
        /// Renders each '#' cell into a 224x248 buffer: a side facing open space is inset to offset
        /// 2 or 5 and gets an edge line there, so adjacent wall tiles merge into solid blocks with
        /// a thin outline.
        /// </summary>
        Color32[] BuildWalls(Color32 fill, Color32 edge)
        {
            var L = new Color32[224 * 248];
            // Plots are clipped to the buffer.
            void P(int x, int yy, Color32 c) { if (x < 0 || yy < 0 || x >= 224 || yy >= 248) return; L[yy * 224 + x] = c; }
            for (int i = 0; i < L.Length; i++) L[i] = Pal.Black;
            for (int row = 0; row < ROWS; row++)
                for (int col = 0; col < COLS; col++)
                {
                    if (!Wall(col, row)) continue;
                    int ox = col * 8, oy = row * 8;
                    bool up = !Wall(col, row - 1), dn = !Wall(col, row + 1);
                    bool lf = !Wall(col - 1, row), rt = !Wall(col + 1, row);
                    // Open on both the left and the right, the fill spans x 2..5 of the tile;
                    // walled on both sides it spans 0..7.
                    int x0 = lf ? ox + 2 : ox, x1 = rt ? ox + 5 : ox + 7;
                    int y0 = up ? oy + 2 : oy, y1 = dn ? oy + 5 : oy + 7;
                    for (int yy = y0; yy <= y1; yy++)
                        for (int xx = x0; xx <= x1; xx++) P(xx, yy, fill);
                    // Edge lines on the sides that face open cells.
                    if (up) for (int xx = x0; xx <= x1; xx++) P(xx, oy + 2, edge);
                    if (dn) for (int xx = x0; xx <= x1; xx++) P(xx, oy + 5, edge);
                    if (lf) for (int yy = y0; yy <= y1; yy++) P(ox + 2, yy, edge);
                    if (rt) for (int yy = y0; yy <= y1; yy++) P(ox + 5, yy, edge);
                    // Inside corners are cut out so the edge line turns the corner.
                    if (!up && !lf && !Wall(col - 1, row - 1))
                    {
                        // Solid above and left but open diagonally: the 2x2 corner is cleared and
                        // an L of edge pixels drawn, so the outline follows the inner corner; the
                        // three blocks below do the same for the other corners.
                        for (int i = 0; i < 2; i++) { P(ox + i, oy, Pal.Black); P(ox + i, oy + 1, Pal.Black); }
                        P(ox + 2, oy, edge); P(ox + 2, oy + 1, edge); P(ox, oy + 2, edge); P(ox + 1, oy + 2, edge); P(ox + 2, oy + 2, edge);
                    }
                    if (!up && !rt && !Wall(col + 1, row - 1))
                    {
                        for (int i = 6; i < 8; i++) { P(ox + i, oy, Pal.Black); P(ox + i, oy + 1, Pal.Black); }
                        P(ox + 5, oy, edge); P(ox + 5, oy + 1, edge); P(ox + 7, oy + 2, edge); P(ox + 6, oy + 2, edge); P(ox + 5, oy + 2, edge);
                    }
                    if (!dn && !lf && !Wall(col - 1, row + 1))
                    {
                        for (int i = 0; i < 2; i++) { P(ox + i, oy + 6, Pal.Black); P(ox + i, oy + 7, Pal.Black); }
                        P(ox + 2, oy + 6, edge); P(ox + 2, oy + 7, edge); P(ox, oy + 5, edge); P(ox + 1, oy + 5, edge); P(ox + 2, oy + 5, edge);
                    }
                    if (!dn && !rt && !Wall(col + 1, row + 1))
                    {
                        for (int i = 6; i < 8; i++) { P(ox + i, oy + 6, Pal.Black); P(ox + i, oy + 7, Pal.Black); }
                        P(ox + 5, oy + 6, edge); P(ox + 5, oy + 7, edge); P(ox + 7, oy + 5, edge); P(ox + 6, oy + 5, edge); P(ox + 5, oy + 5, edge);
                    }
                }
            return L;
        }

        // ---- Speeds ---------------------------------------------------
        // Fractions of BASE taken from the level's speed set.
        float PlayerFrac() { return frightTicks > 0 ? Speeds[1] : Speeds[0]; }
        /// <summary>
        /// In priority order: eyes 1.6, not scaled by the options; tunnel; frightened; else normal
        /// with the lead enemy's speed-ups.
        /// </summary>
        float EnemyFrac(Enemy e)
        {
            if (e.st == EYES) return 1.6f;
            float f;
            if (InTunnel(e.x, e.y)) f = Speeds[6];
            else if (e.fright) f = Speeds[5];
            else
            {
                f = Speeds[4];
                int rr = R(3);
                // The smaller threshold is tested first: with {20,10} the lead enemy uses
                // Speeds[3] at 20 to 11 dots left and Speeds[2] at 10 or fewer.
                if (e.id == 0 && dotsLeft <= SpeedUpDots[rr, 1]) f = Speeds[2];
                else if (e.id == 0 && dotsLeft <= SpeedUpDots[rr, 0]) f = Speeds[3];
            }
            return f * Opt.EnemySpeedScale;
        }
        int FrightTicks60()
        {
            int t120 = FrightTicks120[R(4)];
            // 720 becomes 360 ticks; the entry 1 yields 0, which makes Frighten skip the fright.
            return t120 > 1 ? t120 / 2 : 0;
        }
        /// <summary>
        /// From this threshold on, Target sends the lead enemy after the player even in scatter.
        /// </summary>
        bool LeadChases { get { return dotsLeft <= SpeedUpDots[R(3), 0]; } }

        /// <summary>
        /// Gobbler uses its table up to level 12 and 5000 after; Tour uses its table for levels 1-7
        /// and a random entry after that.
        /// </summary>
        int BonusPoints()
        {
            if (variant == 0)
            {
                int[] gob = { 100, 300, 500, 500, 700, 700, 1000, 1000, 2000, 2000, 3000, 3000 };
                return Level - 1 < gob.Length ? gob[Level - 1] : 5000;
            }
            int[] tour = { 100, 200, 500, 700, 1000, 2000, 5000 };
            return Level - 1 < tour.Length ? tour[Level - 1] : tour[rnd.Next(tour.Length)];
        }

        // ---- Simulation -----------------------------------------------
        public override void Tick(Pad p)
        {
            // Ticks and the popup timer advance in every state, so blinking and popups continue
            // during freezes.
            Ticks++;
            if (popTimer > 0) popTimer--;
            switch (state)
            {
                // Only S_PLAY reads the pad; the timed states just count down and move on.
                case S_READY: if (--timer <= 0) { state = S_PLAY; firstReady = false; } break;
                case S_PLAY: PlayTick(p); break;
                case S_EATFREEZE: if (--timer <= 0) { state = S_PLAY; eatenEnemy = -1; } break;
                // Death lasts 60 frozen ticks, then 96 ticks of the dying animation before a life
                // is taken.
                case S_DEATH1:
                    if (--timer <= 0) { state = S_DEATH2; timer = 96; Sfx.Play("die"); }
                    break;
                case S_DEATH2:
                    if (--timer <= 0)
                    {
                        // After a death the maze keeps its dots, and releases switch to the global
                        // counter.
                        Lives--;
                        LifeLostEvent = true;
                        if (Lives <= 0) { state = S_OVER; GameOver = true; }
                        else { ResetActors(); useGlobal = true; globalDots = 0; noDotTimer = 0; state = S_READY; timer = 120; }
                    }
                    break;
                case S_CLEAR:
                    // Level rises before StartLevel so the new maze, palette and table row match
                    // it.
                    if (--timer <= 0) { Level++; StartLevel(); state = S_READY; timer = 120; }
                    break;
            }
        }

        /// <summary>
        /// One play tick, in a fixed order: timers, player, dot eating, pen release, enemies,
        /// bonus, then collisions against the player's cell taken after its move. Returning early
        /// on a collision skips the level-clear check for that tick.
        /// </summary>
        void PlayTick(Pad p)
        {
            anim++;
            int d = p.Dir();
            if (d >= 0) want = d;

            // Frightened timer, otherwise chase/scatter timing.
            if (frightTicks > 0)
            {
                frightTicks--;
                if (frightTicks == 0) foreach (var e in en) e.fright = false;
            }
            else
            {
                // modeTick does not advance during fright, so fright pauses the scatter/chase
                // schedule.
                modeTick++;
                var changes = ModeChanges[R(0)];
                // After the last entry no more switches happen; modeIdx 7 is odd, so chase stays
                // on.
                if (modeIdx < changes.Length && modeTick >= changes[modeIdx])
                {
                    modeIdx++;
                    chase = (modeIdx % 2 == 1);
                    // Each phase switch turns every active enemy around.
                    ReverseAll();
                }
            }

            // Player.
            if (stall > 0) stall--;
            else
            {
                // Reversing is allowed at any time.
                if (want >= 0 && pl.dir >= 0 && want == Opp(pl.dir)) pl.dir = want;
                // PlayerPoint is the callback Advance uses to set pl.dir.
                pl.Advance(BASE * PlayerFrac(), 8, 4, PlayerPoint);
                Wrap(pl);
                // face keeps the last heading while the player is stopped.
                if (pl.dir >= 0) pl.face = pl.dir;
            }

            // Dots.
            int c = Col(pl.x), r = Row(pl.y);
            // Off-grid cells never read as '.' or 'o', so g is only written inside the grid.
            char cell = Cell(c, r);
            if (cell == '.' || cell == 'o')
            {
                g[c, r] = ' ';
                dotsLeft--;
                dotsEatenLevel++;
                Actions++;
                noDotTimer = 0;
                // Outside global mode only the first penned enemy in array order counts the dot,
                // so an enemy's count starts only once those before it have left.
                if (useGlobal) globalDots++;
                else foreach (var e in en) if (e.st == PEN) { e.dotCount++; break; }
                // The player stalls 1 tick after a dot and 3 after an energizer.
                if (cell == '.') { AddScore(10); stall = 1; Sfx.Play(dotFlip ? "dot" : "dot2", 0.7f); dotFlip = !dotFlip; }
                else { AddScore(50); stall = 3; Frighten(); }
                // dotsEatenLevel only grows, so each bonus triggers once per level.
                if (dotsEatenLevel == 70 || dotsEatenLevel == 170) SpawnBonus();
            }

            // Release enemies.
            Release();

            // Enemies.
            foreach (var e in en) EnemyTick(e);

            // Bonus.
            BonusTick();

            // ---- Collisions -------------------------------------------
            foreach (var e in en)
            {
                // Only roaming enemies collide; eyes and enemies in or near the pen pass through.
                if (e.st != ACTIVE) continue;
                // A hit is the same cell or a Manhattan distance under 6 pixels; && binds tighter
                // than ||.
                if (Col(e.x) == c && Row(e.y) == r || Mathf.Abs(e.x - pl.x) + Mathf.Abs(e.y - pl.y) < 6f)
                {
                    if (e.fright)
                    {
                        // Points double per enemy eaten in one fright: 200, 400, 800, 1600, and
                        // 1600 for any after that.
                        int pts = 200 << Mathf.Min(chain, 3);
                        chain++;
                        AddScore(pts);
                        e.fright = false; e.st = EYES;
                        popText = pts.ToString(); popX = e.x; popY = e.y; popTimer = 60;
                        eatenEnemy = e.id;
                        // During the 60-tick freeze Draw hides the eaten enemy and the player.
                        state = S_EATFREEZE; timer = 60;
                        Sfx.Play("eat");
                    }
                    else
                    {
                        state = S_DEATH1; timer = 60;
                        Pad.I.Rumble(0.8f, 0.6f);
                    }
                    // At most one collision is handled per tick.
                    return;
                }
            }

            if (dotsLeft <= 0) { state = S_CLEAR; timer = 150; }
        }

        void Wrap(Mover m)
        {
            // Beyond 4 pixels past either edge the mover shifts by the width plus 8, e.g. x -4.02
            // becomes 227.98.
            if (m.x < -4f - 0.01f) m.x += 224 + 8;
            else if (m.x > 224 + 4f + 0.01f) m.x -= 224 + 8;
        }

        void PlayerPoint(Mover m)
        {
            int c = Col(m.x), r = Row(m.y);
            // A queued turn is taken whenever the next cell that way is open, and want stays
            // queued afterwards; otherwise the player stops when the cell ahead is blocked.
            if (want >= 0 && Open(c + DX(want), r + DY(want))) m.dir = want;
            else if (m.dir >= 0 && !Open(c + DX(m.dir), r + DY(m.dir))) m.dir = Dir.None;
        }

        /// <summary>
        /// Only active enemies with a heading reverse; the other states keep their scripted motion.
        /// </summary>
        void ReverseAll()
        {
            foreach (var e in en)
                if (e.st == ACTIVE && e.dir >= 0) e.dir = Opp(e.dir);
        }

        void Frighten()
        {
            // Enemies reverse even when the level gives no fright time.
            ReverseAll();
            int ticks = FrightTicks60();
            Sfx.Play("power");
            if (ticks <= 0) return;
            frightTicks = ticks;
            chain = 0;
            // Penned and leaving enemies are frightened too; eyes and entering ones are not.
            foreach (var e in en)
                if (e.st != EYES && e.st != ENTERING) e.fright = true;
        }

        /// <summary>
        /// Frees at most one penned enemy per tick, checking 1 to 3 in order and stopping at the
        /// first one still penned, so a later enemy never leaves before an earlier one.
        /// </summary>
        void Release()
        {
            noDotTimer++;
            // Dot count for enemies 1 to 3 after a death (fixed, independent of level).
            int[] globalLimit = { 0, 0, 7, 17 };
            for (int i = 1; i < 4; i++)
            {
                var e = en[i];
                if (e.st != PEN) continue;
                bool go = useGlobal ? globalDots >= globalLimit[i] : e.dotCount >= e.releaseDots;
                // The idle timer forces the first waiting enemy out and restarts; it is only
                // checked while some enemy is penned.
                if (noDotTimer >= ReleaseTicks[R(5)]) { go = true; noDotTimer = 0; }
                if (!go) break; // releases in order
                e.st = LEAVING;
                return;
            }
        }

        /// <summary>
        /// Scripted motion for PEN, LEAVING and ENTERING; ACTIVE and EYES go through Advance with
        /// EnemyPoint steering.
        /// </summary>
        void EnemyTick(Enemy e)
        {
            switch (e.st)
            {
                case PEN:
                {
                    e.y += e.bob * 0.5f;
                    // Bobs between y 112 and 120 at half a pixel per tick.
                    if (e.y <= 112f) e.bob = 1f;
                    if (e.y >= 120f) e.bob = -1f;
                    e.face = e.bob > 0 ? Dir.Down : Dir.Up;
                    break;
                }
                case LEAVING:
                {
                    // Centres on x 112 at 0.5 px per tick, then rises 0.6 px per tick to y 92
                    // outside the door, where it becomes active heading left.
                    if (Mathf.Abs(e.x - 112f) > 0.5f)
                    {
                        float dx = Mathf.Sign(112f - e.x);
                        e.x += dx * 0.5f;
                        e.face = dx > 0 ? Dir.Right : Dir.Left;
                    }
                    else
                    {
                        e.x = 112f;
                        e.y -= 0.6f;
                        e.face = Dir.Up;
                        if (e.y <= 92f) { e.y = 92f; e.st = ACTIVE; e.dir = Dir.Left; e.face = Dir.Left; }
                    }
                    break;
                }
                case ENTERING:
                {
                    // Falls 1.2 px per tick to y 116, then starts leaving again at once, no longer
                    // frightened.
                    e.y += 1.2f; e.face = Dir.Down;
                    if (e.y >= 116f) { e.y = 116f; e.st = LEAVING; e.fright = false; }
                    break;
                }
                default:
                    e.Advance(BASE * EnemyFrac(e), 8, 4, EnemyPoint);
                    Wrap(e);
                    if (e.dir >= 0) e.face = e.dir;
                    break;
            }
        }

        /// <summary>
        /// Sets e.dir at a grid point: never back the way it came and only into open cells, taking
        /// the smallest squared distance to the target or, when random, any open choice.
        /// </summary>
        void EnemyPoint(Mover mv)
        {
            var e = (Enemy)mv;
            int c = Col(e.x), r = Row(e.y);
            // Eyes reach the pen door at (13,11)/(14,11) and jump in.
            if (e.st == EYES && r == 11 && (c == 13 || c == 14))
            {
                // halt is set only here and cleared in ResetActors.
                e.x = 112f; e.y = 92f; e.st = ENTERING; e.dir = Dir.Down; e.halt = true;
                return;
            }
            // Take the open turn closest to the target, or a random one.
            bool randomPick = e.fright || (variant == 1 && !chase && e.st == ACTIVE && modeIdx == 0);
            Target(e, out int tx, out int ty);
            int best = -1;
            float bestD = float.MaxValue;
            int n = 0;
            int[] cands = new int[4];
            for (int k = 0; k < 4; k++)
            {
                if (k == Opp(e.dir)) continue;
                int nc = c + DX(k), nr = r + DY(k);
                if (!Open(nc, nr)) continue;
                cands[n++] = k;
                float dd = (nc - tx) * (nc - tx) + (nr - ty) * (nr - ty);
                // Ties keep the lower k because the comparison is strict.
                if (dd < bestD) { bestD = dd; best = k; }
            }
            // Dead end: turn back.
            if (n == 0) { e.dir = Opp(e.dir); return; }
            e.dir = randomPick ? cands[rnd.Next(n)] : best;
        }

        /// <summary>
        /// Target tile per enemy: eyes head home, scatter uses the corner unless the lead enemy has
        /// reached its speed-up, and chase uses one rule per id. A stopped player counts as facing
        /// left.
        /// </summary>
        void Target(Enemy e, out int tx, out int ty)
        {
            int pc = Col(pl.x), pr = Row(pl.y); int pf = pl.face < 0 ? Dir.Left : pl.face;
            if (e.st == EYES) { tx = 13; ty = 11; return; }
            if (!(chase || (e.id == 0 && LeadChases))) { tx = e.sx; ty = e.sy; return; }
            switch (e.id)
            {
                case 0: tx = pc; ty = pr; break; // red
                // Four tiles ahead of the player.
                case 1: tx = pc + 4 * DX(pf); ty = pr + 4 * DY(pf); break; // violet
                case 2: // aqua
                {
                    // Doubles the vector from the lead enemy to the tile two ahead: player (10,20)
                    // with DX(pf) 1 and DY(pf) 0, lead at (8,20), gives ax 12 and target (16,20).
                    int ax = pc + 2 * DX(pf), ay = pr + 2 * DY(pf);
                    int bc = Col(en[0].x), br = Row(en[0].y);
                    tx = ax + (ax - bc); ty = ay + (ay - br);
                    break;
                }
                default: // orange
                {
                    int dx = Col(e.x) - pc, dy = Row(e.y) - pr;
                    // Chases while more than 8 tiles away (squared distance over 64) and heads for
                    // its corner when closer.
                    if (dx * dx + dy * dy > 64) { tx = pc; ty = pr; }
                    else { tx = e.sx; ty = e.sy; }
                    break;
                }
            }
        }

        // ---- Bonus ----------------------------------------------------
        void SpawnBonus()
        {
            // Spawning again while a bonus is shown restarts it.
            bonusOn = true;
            bonusExiting = false;
            if (variant == 0)
            {
                // Gobbler: the bonus sits still below the pen.
                bonus.x = 112; bonus.y = 140; bonus.dir = Dir.None;
                bonusTimer = BonusTicks;
            }
            else
            {
                bool left = rnd.Next(2) == 0;
                // The Tour bonus starts just off one side on y 116 (row 14), moving inwards, and
                // wanders for 720 ticks.
                bonus.x = left ? -4 : 228; bonus.y = 116; bonus.dir = left ? Dir.Right : Dir.Left;
                bonusTimer = 720;
            }
        }

        /// <summary>
        /// Counts down the bonus, moves the Tour one at half speed, removes it when expired or off
        /// screen, and awards it when within 6 pixels of the player on both axes.
        /// </summary>
        void BonusTick()
        {
            if (!bonusOn) return;
            bonusTimer--;
            if (variant == 0)
            {
                if (bonusTimer <= 0) bonusOn = false;
            }
            else
            {
                if (bonusTimer <= 0) bonusExiting = true;
                bonus.Advance(BASE / 2, 8, 4, BonusPoint);
                if (bonusExiting)
                {
                    // The exiting bonus is not wrapped, so crossing either edge removes it.
                    if (bonus.x < -4f || bonus.x > 228f) { bonusOn = false; return; }
                }
                else Wrap(bonus);
            }
            // Skip the pickup test if it vanished this tick.
            if (!bonusOn) return;
            if (Mathf.Abs(bonus.x - pl.x) < 6f && Mathf.Abs(bonus.y - pl.y) < 6f)
            {
                int pts = BonusPoints();
                AddScore(pts);
                popText = pts.ToString(); popX = bonus.x; popY = bonus.y; popTimer = 120;
                bonusOn = false;
                Sfx.Play("bonus");
            }
        }

        /// <summary>
        /// Same turn rules as EnemyPoint, aimed at a tile beyond the nearer side tunnel on row 14;
        /// the target only matters once exiting, before that the pick is random.
        /// </summary>
        void BonusPoint(Mover mv)
        {
            int c = Col(mv.x), r = Row(mv.y);
            int[] cands = new int[4]; int n = 0;
            int best = -1; float bestD = float.MaxValue;
            int tx = c < 14 ? -2 : 29, ty = 14;
            for (int k = 0; k < 4; k++)
            {
                if (k == Opp(mv.dir)) continue;
                int nc = c + DX(k), nr = r + DY(k);
                if (!Open(nc, nr)) continue;
                cands[n++] = k;
                float dd = (nc - tx) * (nc - tx) + (nr - ty) * (nr - ty);
                if (dd < bestD) { bestD = dd; best = k; }
            }
            if (n == 0) { mv.dir = Opp(mv.dir); return; }
            mv.dir = bonusExiting ? best : cands[rnd.Next(n)];
        }

        // ---- Drawing --------------------------------------------------
        public override void Draw(Canvas cv)
        {
            cv.Clear(Pal.Black);
            // During the last 120 clear ticks the walls swap to the flash layer every 12 ticks.
            var src = (state == S_CLEAR && timer < 120 && (timer / 12) % 2 == 0) ? wallFlash : wallLayer;
            // Layer row yy goes to buffer row H-1-(yy+OY): row 0 lands at 263 and row 247 at 16,
            // so the buffer's rows run opposite to board y.
            for (int yy = 0; yy < 248; yy++) Array.Copy(src, yy * 224, cv.Px, (H - 1 - (yy + OY)) * W, 224);

            // Dots.
            if (state != S_CLEAR)
            {
                // Energizers blink every 10 ticks during play and stay on in other states.
                bool big = (Ticks / 10) % 2 == 0 || state != S_PLAY;
                for (int r = 0; r < ROWS; r++)
                    for (int c = 0; c < COLS; c++)
                    {
                        char ch = g[c, r];
                        if (ch == '.') cv.Fill(c * 8 + 3, OY + r * 8 + 3, 2, 2, DotCol);
                        else if (ch == 'o' && big) cv.Disc(c * 8 + 4, OY + r * 8 + 4, 3.6f, DotCol);
                    }
            }

            // Pen door.
            cv.Fill(104, 123, 16, 2, DoorCol);

            // Bonus.
            if (bonusOn) DrawGem(cv, (int)bonus.x, (int)bonus.y + OY, Level);

            // Enemies.
            if (state != S_DEATH2 && state != S_CLEAR && state != S_OVER)
                for (int i = 0; i < 4; i++)
                    if (state != S_EATFREEZE || i != eatenEnemy) DrawEnemy(cv, en[i]);

            // The hero.
            if (state == S_DEATH2) DrawDying(cv);
            else if (state != S_OVER && state != S_EATFREEZE)
                DrawPlayer(cv, (int)Mathf.Round(pl.x), (int)Mathf.Round(pl.y) + OY, pl.face, state == S_PLAY ? anim : 0, 13);

            // Score popup.
            if (popTimer > 0) cv.TextC((int)popX, (int)popY + OY - 3, popText, Pal.Cyan);

            // Messages.
            if (state == S_READY)
            {
                if (firstReady) cv.TextC(112, 113, PlayerNumber == 1 ? "PLAYER ONE" : "PLAYER TWO", Pal.Cyan);
                cv.TextC(112, 161, "READY!", Pal.Yellow);
            }
            if (state == S_OVER) cv.TextC(112, 161, "GAME  OVER", Pal.Red);

            // Top strip and life row.
            DrawTopHud(cv, 16, 112, 216);
            // In play one life is on the board, so only the spares are shown; in READY and OVER
            // all of Lives is shown, capped at 6.
            int shown = Mathf.Min(Lives - (state == S_READY || state == S_OVER ? 0 : 1), 6);
            for (int i = 0; i < shown; i++) DrawPlayer(cv, 16 + i * 14, 280, Dir.Left, 3, 9);

            // Bonus indicator: up to seven of the most recently reached levels.
            int first = Mathf.Max(1, Level - 6);
            // Newest level at x 208, older ones to the left; at level 10 the gems show levels 10
            // down to 4.
            for (int lv = Level, i = 0; lv >= first; lv--, i++) DrawGem(cv, 208 - i * 12, 280, lv);
        }

        Color32 PlayerColor { get { return variant == 0 ? Pal.C(0x7DFF4A) : Pal.C(0xFFB52E); } }

        // The ball, shaved at the four corners, with the mouth cut in at its face.
        // size is the bounding width (13 on the board, 9 in the lives row).
        void DrawPlayer(Canvas cv, int x, int y, int face, int animT, int size)
        {
            Color32 body = PlayerColor;
            // Size 13 gives a half width of 6 and size 9 gives 4; the top and bottom rows lose 2
            // pixels per side and the next rows 1.
            int h = size / 2;
            for (int dy = -h; dy <= h; dy++)
            {
                int inset = (dy == -h || dy == h) ? 2 : (dy == -h + 1 || dy == h - 1 ? 1 : 0);
                cv.HLine(x - h + inset, x + h - inset, y + dy, body);
            }
            // The mouth opens 0, 2, 4, 2 in 3-tick steps, scaled by size/13: the lives row (animT
            // 3, size 9) gets 2×9/13 = 1.
            int open = new[] { 0, 2, 4, 2 }[(animT / 3) % 4] * size / 13;
            if (face < 0) face = Dir.Left;
            int fx = DX(face), fy = DY(face);
            if (open > 0)
            {
                // The mouth is a rectangle from the centre to the facing edge, 2×open+1 pixels
                // across.
                if (fx != 0) cv.Fill(fx > 0 ? x + 1 : x - h, y - open, h, 2 * open + 1, Pal.Black);
                else cv.Fill(x - open, fy > 0 ? y + 1 : y - h, 2 * open + 1, h, Pal.Black);
            }
            // One eye, set forward and to one side.
            Color32 eyeCol = Pal.C(0x10301A);
            if (fx != 0) cv.Fill(x + fx - 1, y - h + 2, 2, 2, eyeCol);
            else cv.Fill(x - h + 2, y - fy - 1, 2, 2, eyeCol);
            // A two-pixel tuft on top, on the board only.
            if (size >= 13) { cv.Set(x, y - h - 1, Pal.White); cv.Set(x, y - h - 2, Pal.Yellow); }
        }

        // Dying animation: the ball shrinks and flickers, then eight sparks fly outwards.
        void DrawDying(Canvas cv)
        {
            int x = (int)pl.x, y = (int)pl.y + OY;
            float f = 1f - timer / 96f;                       // 0 to 1
            if (f < 0.75f)
            {
                // For the first three quarters a square shrinks from 13 pixels to 1, flickering
                // every 4 ticks; then eight dots spread out to a 10-pixel radius ((1-0.75)×40).
                int h = Mathf.Max(1, (int)(13f * (1f - f / 0.75f)));
                Color32 col = (Ticks / 4) % 2 == 0 ? PlayerColor : Pal.White;
                cv.Fill(x - h / 2, y - h / 2, h, h, col);
            }
            else
            {
                float t = (f - 0.75f) * 40f;
                for (int i = 0; i < 8; i++)
                {
                    float ang = i * Mathf.PI / 4f;
                    cv.Set(x + (int)(Mathf.Cos(ang) * t), y + (int)(Mathf.Sin(ang) * t), Pal.Yellow);
                }
            }
        }

        void DrawEnemy(Canvas cv, Enemy e)
        {
            int x = (int)Mathf.Round(e.x), y = (int)Mathf.Round(e.y) + OY;
            int face = e.face < 0 ? Dir.Left : e.face;
            // Eyes and entering enemies skip the body and draw only the eyes below.
            if (e.st != EYES && e.st != ENTERING)
            {
                Color32 body = EnemyCol[e.id];
                bool fr = e.fright;
                if (fr)
                {
                    body = Pal.C(0x4A3AA8);
                    // In the last 120 fright ticks the body flashes every 12 ticks.
                    if (frightTicks < 120 && (frightTicks / 12) % 2 == 0) body = Pal.C(0xE8E8F0);
                }
                // Body with a dome and a two-frame hem.
                cv.Fill(x - 5, y - 4, 11, 9, body);
                cv.Fill(x - 3, y - 6, 7, 2, body);
                cv.Set(x, y - 7, body);
                cv.Set(x, y - 8, Pal.White);
                if ((Ticks / 8) % 2 == 0)
                {
                    cv.Fill(x - 5, y + 5, 3, 2, body);
                    cv.Fill(x + 3, y + 5, 3, 2, body);
                }
                else
                {
                    cv.Fill(x - 3, y + 5, 3, 2, body);
                    cv.Fill(x + 1, y + 5, 3, 2, body);
                }
                // Frightened enemies draw their own face and return before the normal eyes.
                if (fr)
                {
                    Color32 f = Pal.C(0xFFC0C0);
                    cv.Fill(x - 3, y - 2, 2, 2, f);
                    cv.Fill(x + 2, y - 2, 2, 2, f);
                    for (int i = -4; i <= 4; i++) cv.Set(x + i, y + 2 + ((i & 1) == 0 ? 0 : -1), f);
                    return;
                }
                cv.Fill(x - 4, y + 2, 9, 1, Pal.C(0x200010));
            }
            // Whites with a pupil shifted towards the facing direction.
            cv.Fill(x - 4, y - 3, 3, 3, Pal.White);
            cv.Fill(x + 2, y - 3, 3, 3, Pal.White);
            int mx = DX(face), my = DY(face);
            Color32 p = Pal.C(0x2030FF);
            cv.Set(x - 3 + mx, y - 2 + my, p);
            cv.Set(x + 3 + mx, y - 2 + my, p);
        }

        // The bonus gem: a diamond on a 9x9 field, coloured by level.
        void DrawGem(Canvas cv, int x, int y, int level)
        {
            // Level 1 uses colour 0; the colours repeat every eight levels.
            Color32 c = GemCol[(level - 1) % GemCol.Length];
            for (int i = -4; i <= 4; i++)
            {
                int h = 4 - Mathf.Abs(i);
                cv.HLine(x - h, x + h, y + i, c);
            }
            cv.Set(x - 1, y - 2, Pal.White); cv.Set(x - 2, y - 1, Pal.White);
        }
    }
}
