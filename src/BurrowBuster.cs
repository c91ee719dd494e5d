/*
 * Runs a dig-and-pump arcade game on a 224x288 screen whose play area is a 14x16 grid of 16-pixel
 * cells, with earth tracked as a 56x64 map of 4-pixel blocks that the player clears by walking.
 * Tick drives a ready/play/death/clear/over state machine. During play it moves the player, then
 * the harpoon, then each monster, then the rocks, and afterwards checks the vegetable pickup,
 * contact deaths, speed phases and round clear. Monsters move only through cells whose blocks are
 * dug, turn into ghosts that cross earth, and can be inflated by the harpoon or crushed by rocks.
 * Draw renders from the same shared fields, offsetting play-area y values by FY.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Arcade3000
{
    // Digging maze game: dug tunnels, monster pockets, falling boulders.
    public sealed class BurrowBuster : ArcadeGame
    {
        /// <summary>
        /// Cells are 16 px, so CW x CH (14 x 16) cells cover the same 224 x 256 area as the MW x MH
        /// (56 x 64) map of 4-px blocks. FY shifts the play area down on screen, and CW also serves
        /// as a 14-px sprite width in collision boxes.
        /// </summary>
        const int CW = 14, CH = 16, MW = 56, MH = 64, FY = 16, CELL = 16;
        /// <summary>
        /// Each row is the column, row and orientation of a starting pocket: 0 digs a 3-cell
        /// horizontal tunnel centred on the cell, 1 a 3-cell vertical one. A round uses the first
        /// min(8, 3 + Level) rows in order.
        /// </summary>
        static readonly int[,] Pockets = {{2,4,0},{11,4,1},{3,11,0},{11,11,1},{7,13,0},{1,8,1},{9,7,0},{4,6,1}};
        /// <summary>
        /// Column and row of each boulder; NewRound turns the row into a pixel y.
        /// </summary>
        static readonly int[,] RockSpots = {{9,3},{3,6},{8,10},{5,12}};
        /// <summary>
        /// Points for one landed rock, indexed by how many monsters it crushed and capped at 8: one
        /// monster gives 1000, two give 2500.
        /// </summary>
        static readonly int[] CrushPts = {0,1000,2500,4000,6000,8000,10000,12000,15000};
        /// <summary>
        /// Vegetable bonus indexed by Level - 1; rounds past the 18th reuse the last entry.
        /// </summary>
        static readonly int[] VegPts = {400,600,800,1000,1000,2000,2000,3000,3000,4000,4000,5000,5000,6000,6000,7000,7000,8000};
        /// <summary>
        /// Earth colours by depth band, picked in Draw from the cell row.
        /// </summary>
        static readonly Color32[] Layer = {Pal.C(0xE0B060),Pal.C(0xC87A32),Pal.C(0x9A3C22),Pal.C(0x5E1C2A)};
        static readonly Color32[] LayerDot = {Pal.C(0xB88A40),Pal.C(0x9A5A20),Pal.C(0x702814),Pal.C(0x3E0E1A)};
        // monster speeds per round
        static readonly float[] PufferNormal = {1f,1.032f,1.103f,1.143f,1.231f,1.231f,1.28f,1.333f,1.333f,1.333f,1.391f,1.455f,1.455f,1.455f,1.455f};
        static readonly float[] BreatherNormal = {1.067f,1.103f,1.143f,1.28f,1.28f,1.28f,1.28f,1.333f,1.333f,1.333f,1.391f,1.455f,1.455f,1.455f,1.455f};
        /// <summary>
        /// Used in speed phase 1; phase 2 ignores these tables and uses 1.882 for every monster.
        /// </summary>
        static readonly float[] PufferFast = {1.391f,1.6f,1.6f,1.6f,1.778f,1.882f,1.882f,1.882f,1.882f,1.882f,1.882f,1.882f,1.882f,1.882f,1.882f};
        static readonly float[] BreatherFast = {1.391f,1.455f,1.6f,1.6f,1.778f,1.778f,1.778f,1.778f,1.882f,1.882f,1.882f,1.882f,1.882f,1.882f,1.882f};
        /// <summary>
        /// Player speeds indexed by the digspeed setting minus one; DigSpeeds applies when the area
        /// ahead still holds earth.
        /// </summary>
        static readonly float[] TunnelSpeeds = {1.143f,1.28f,1.391f};
        static readonly float[] DigSpeeds = {0.889f,1f,1.103f};
        /// <summary>
        /// Shared scale applied to both player and monster speeds after halving.
        /// </summary>
        const float SpeedSettingScale = 0.75f;

        // player
        int px, py, walk;
        /// <summary>
        /// Fractional pixels owed to the player; PlayerTick spends them one whole pixel per
        /// StepOnce.
        /// </summary>
        float stepAcc;
        /// <summary>
        /// dir stays -1 after a reset until the player moves, and MoveDir falls back to face
        /// meanwhile.
        /// </summary>
        int dir = -1, face = 3;
        bool moving;
        // harpoon
        int hState, hDir, hTarget = -1, pumpCd;
        /// <summary>
        /// Pixels the harpoon tip has travelled past the player's edge, growing 4 per tick.
        /// </summary>
        float hLen;
        // mons
        sealed class Mon : Mover
        {
            public int type; // 0 Puffer 1 Breather
            public int sx, sy;
            /// <summary>
            /// Pump count; any value above zero freezes the monster, and reaching 4 pops it.
            /// </summary>
            public int inflate;
            public int deflateT;
            public int ghostTimer;
            /// <summary>
            /// fireState is 0 none, 1 wind-up, 2 flame out; fireT counts each stage down.
            /// </summary>
            public int fireState, fireT;
            public int surfaceWait;
            /// <summary>
            /// ghost lets a monster cross earth toward the player; flee marks the last survivor
            /// leaving; gone means it walked off screen and no longer counts as alive.
            /// </summary>
            public bool ghost, dead, crushed, flee, gone;
            public float ghostT;
            /// <summary>
            /// Index into rocks of the rock carrying this crushed monster; it stays valid because
            /// rocks is only cleared at round start.
            /// </summary>
            public int rock = -1;
        }
        readonly List<Mon> mons = new List<Mon>();
        // rocks
        sealed class Rock { public int c, r; public float y; public int st, t, crushed; }
        readonly List<Rock> rocks = new List<Rock>();
        /// <summary>
        /// Rocks landed this round; the second landing spawns the vegetable.
        /// </summary>
        int rocksDropped;
        // vegetable
        int vegT; bool vegOn;
        /// <summary>
        /// Monsters placed at round start; phase 2 and fleeing need more than one.
        /// </summary>
        int startCount;
        // state
        int state, timer, deathAnim;
        /// <summary>
        /// timer counts down READY and CLEAR, deathAnim counts up during DEATH.
        /// </summary>
        const int S_READY = 0, S_PLAY = 1, S_DEATH = 2, S_CLEAR = 3, S_OVER = 4;
        /// <summary>
        /// Fixed seed, so monster turns, fire chances and ghost delays repeat for the same sequence
        /// of calls.
        /// </summary>
        readonly System.Random rnd = new System.Random(4321);
        /// <summary>
        /// 0 normal tables, 1 fast tables, 2 single-survivor top speed; NewRound resets it.
        /// </summary>
        int speedPhase;
        int roundTicks;
        const int SurfaceWaitTicks = 120;

        /// <summary>
        /// Index is row * MW + column, each entry a 4x4 pixel block in play-area coordinates.
        /// </summary>
        readonly bool[] dug = new bool[MW * MH]; // per 4px block, true = air
        // score popups
        struct Pop { public float x, y; public string t; public int life; }
        readonly List<Pop> pops = new List<Pop>();

        public BurrowBuster()
        {
            ExtraAt = new[] { 10000, 40000 };
        }
        public override string Id { get { return "burrow"; } }
        public override int W { get { return 224; } }
        public override int H { get { return 288; } }
        public override bool InPlay { get { return state == S_PLAY; } }
        public override Vector2 PlayerPos { get { return new Vector2(px, py); } }
        /// <summary>
        /// The walking loop sound plays only in PLAY and only while the player moved this tick.
        /// </summary>
        public override string LoopSound { get { return state == S_PLAY && moving ? "walk" : null; } }

        public override void Begin(GameOptions o)
        {
            base.Begin(o);
            Lives = GameSettings.Value(Id, "lives");
            ExtraAt = new[] { GameSettings.Value(Id, "bonus1"), GameSettings.Value(Id, "bonus2") };
            NewRound();
            // The first READY lasts 150 ticks; later ones use SurfaceWaitTicks.
            state = S_READY; timer = 150; Sfx.Play("start");
        }
        void NewRound()
        {
            // Everything becomes earth except block rows 0 to 7, the top 32 px (cell rows 0 and
            // 1), which stay open as the surface.
            for (int r = 0; r < MH; r++) for (int c = 0; c < MW; c++) dug[r * MW + c] = r < 8;
            // Starting tunnel: a one-cell shaft in column 6 from row 2 through row 8, then cells 5
            // to 7 of row 8, where ResetPlayer puts the player.
            DigRect(6 * CELL, 2 * CELL, CELL, 7 * CELL);
            DigRect(5 * CELL, 8 * CELL, 3 * CELL, CELL);

            mons.Clear(); rocks.Clear();
            // Level 1 places 4 monsters; level 5 and later place all 8.
            int pn = Mathf.Min(8, 3 + Level);
            // Breathers go to odd pocket indices until the quota runs out, e.g. level 1 with 4
            // monsters makes index 1 a Breather and index 3 a Puffer.
            int breathers = Level == 1 ? 1 : Level < 4 ? 2 : 3;
            for (int i = 0; i < pn; i++)
            {
                int c = Pockets[i, 0], r = Pockets[i, 1], o = Pockets[i, 2];
                if (o == 0) DigRect((c - 1) * CELL, r * CELL, 3 * CELL, CELL);
                else DigRect(c * CELL, (r - 1) * CELL, CELL, 3 * CELL);
                var m = new Mon { type = (i % 2 == 1 && breathers > 0) ? 1 : 0, sx = c * CELL, sy = r * CELL };
                if (m.type == 1) breathers--;
                mons.Add(m);
            }
            foreach (var m in mons) ResetMon(m);
            for (int i = 0; i < RockSpots.GetLength(0); i++)
                rocks.Add(new Rock { c = RockSpots[i, 0], r = RockSpots[i, 1], y = RockSpots[i, 1] * CELL });
            startCount = mons.Count; speedPhase = 0; roundTicks = 0; rocksDropped = 0; vegOn = false;
            ResetPlayer();
        }
        /// <summary>
        /// Returns a monster to its pocket with a random direction and a new ghost countdown; dead
        /// and gone are left as they are, so Tick calls it only for living monsters.
        /// </summary>
        void ResetMon(Mon m) { m.x = m.sx; m.y = m.sy; m.dir = rnd.Next(4); m.ghost = false; m.inflate = 0; m.fireState = 0; m.ghostTimer = GhostDelay(); m.crushed = false; m.rock = -1; m.flee = false; }
        void ResetPlayer() { px = 6 * CELL; py = 8 * CELL; dir = -1; face = 3; hState = 0; hTarget = -1; }
        /// <summary>
        /// Ticks before a monster turns ghost: 300 to 599 minus 25 per level, never below 120, e.g.
        /// level 4 gives 200 to 499.
        /// </summary>
        int GhostDelay() { return Mathf.Max(SurfaceWaitTicks, 300 + rnd.Next(300) - Level * 25); }
        /// <summary>
        /// Setting 1 to 3 picks 0.85, 1 or 1.15, then scales it by 0.75.
        /// </summary>
        float CritterSetting { get { return new[] { .85f, 1f, 1.15f }[GameSettings.Value(Id, "critter") - 1] * SpeedSettingScale; } }
        /// <summary>
        /// Pixels per tick for a walking monster: the level's table entry (levels past 15 reuse the
        /// 15th), halved and scaled. A level 1 Puffer at critter setting 2 and EnemySpeedScale 1
        /// moves 1 / 2 * 1 * 0.75 = 0.375.
        /// </summary>
        float SpeedOf(Mon m)
        {
            int i = Mathf.Clamp(Level, 1, 15) - 1;
            float v = speedPhase == 2 ? 1.882f : speedPhase == 1 ? (m.type == 0 ? PufferFast[i] : BreatherFast[i]) : (m.type == 0 ? PufferNormal[i] : BreatherNormal[i]);
            return v / 2f * CritterSetting * Opt.EnemySpeedScale;
        }
        /// <summary>
        /// Ghost drift ignores level and critter setting: 0.5 px per tick, 0.75 once a speed phase
        /// has begun, before EnemySpeedScale.
        /// </summary>
        float GhostSpeed { get { return (speedPhase == 0 ? 1f : 1.5f) / 2f * Opt.EnemySpeedScale; } }

        /// <summary>
        /// Opens every block the pixel rectangle touches, clipped to the map, and returns how many
        /// were earth before, so StepOnce credits Actions only for new digging. A 16x16 rect at
        /// (96, 128) covers block columns 24 to 27 and rows 32 to 35.
        /// </summary>
        int DigRect(int x, int y, int w, int h)
        {
            int n = 0;
            for (int r = Mathf.Max(0, y / 4); r <= Mathf.Min(MH - 1, (y + h - 1) / 4); r++)
                for (int c = Mathf.Max(0, x / 4); c <= Mathf.Min(MW - 1, (x + w - 1) / 4); c++)
                    if (!dug[r * MW + c]) { dug[r * MW + c] = true; n++; }
            return n;
        }
        /// <summary>
        /// True only if every block under the rectangle is open; any block off the map counts as
        /// earth, so a rectangle reaching past an edge fails.
        /// </summary>
        bool AreaDug(float x, float y, float w, float h)
        {
            int y0 = Mathf.FloorToInt(y), x0 = Mathf.FloorToInt(x);
            for (int r = y0 / 4; r <= (y0 + (int)h - 1) / 4; r++)
                for (int c = x0 / 4; c <= (x0 + (int)w - 1) / 4; c++)
                {
                    if (c < 0 || r < 0 || c >= MW || r >= MH) return false;
                    if (!dug[r * MW + c]) return false;
                }
            return true;
        }
        /// <summary>
        /// Tests the single block under a point; points left of the map or past its right or bottom
        /// edge count as earth.
        /// </summary>
        bool PointDug(float x, float y)
        {
            int c = Mathf.FloorToInt(x) / 4, r = Mathf.FloorToInt(y) / 4;
            if (x < 0 || c >= MW || r < 0 || r >= MH) return false;
            return dug[r * MW + c];
        }
        /// <summary>
        /// Only resting or wobbling rocks occupy their cell; falling and landed ones do not block.
        /// </summary>
        bool RockAt(int c, int r)
        {
            foreach (var k in rocks) if ((k.st == 0 || k.st == 1) && k.c == c && k.r == r) return true;
            return false;
        }
        /// <summary>
        /// A cell can be entered when it lies in the grid at row 1 or deeper, its central 8x8
        /// pixels are dug and no standing rock sits there.
        /// </summary>
        bool CellOpen(int c, int r)
        {
            return c >= 0 && c < CW && r >= 1 && r < CH
                && AreaDug(c * CELL + 4, r * CELL + 4, 8, 8) && !RockAt(c, r);
        }
        /// <summary>
        /// A monster may go from cell (c, r) in direction d only if the target is at row 2 or
        /// deeper, open, and the strip joining the two cell centres is dug, 16 px long and 8 px
        /// wide. Two tunnels separated by thin earth therefore stay apart.
        /// </summary>
        bool Passage(int c, int r, int d)
        {
            int nc = c + DX(d), nr = r + DY(d);
            if (nr < 2 || !CellOpen(nc, nr)) return false;
            float x0 = c * CELL + 8, y0 = r * CELL + 8, x1 = nc * CELL + 8, y1 = nr * CELL + 8;
            if (d == 1 || d == 3) return AreaDug(Mathf.Min(x0, x1), y0 - 4, CELL, 8);
            return AreaDug(x0 - 4, Mathf.Min(y0, y1), 8, CELL);
        }

        public override void Tick(Pad p)
        {
            Ticks++;
            // Popups age before the state switch, so they fade during READY, DEATH and CLEAR too.
            for (int i = pops.Count - 1; i >= 0; i--) { var k = pops[i]; k.life--; if (k.life <= 0) pops.RemoveAt(i); else pops[i] = k; }
            switch (state)
            {
                // READY keeps everything still and silences the walk sound until the countdown
                // ends.
                case S_READY: moving = false; if (--timer <= 0) state = S_PLAY; return;
                // DEATH waits 120 ticks for the animation, then takes a life; dead or gone
                // monsters stay so, the rest go back to their pockets.
                case S_DEATH:
                    deathAnim++;
                    if (deathAnim >= SurfaceWaitTicks)
                    {
                        Lives--; LifeLostEvent = true;
                        if (Lives <= 0) { state = S_OVER; GameOver = true; return; }
                        foreach (var m in mons) if (!m.dead && !m.gone) ResetMon(m);
                        ResetPlayer();
                        state = S_READY; timer = SurfaceWaitTicks;
                    }
                    return;
                case S_CLEAR:
                    // Level rises before NewRound so the new monster count and speeds use it.
                    if (--timer <= 0) { Level++; NewRound(); state = S_READY; timer = SurfaceWaitTicks; }
                    return;
                case S_OVER: return;
            }

            PlayerTick(p);
            if (state != S_PLAY) return;
            HarpoonTick(p);
            for (int i = 0; i < mons.Count; i++) MonTick(mons[i]);
            RocksTick();
            // RocksTick can call Die, so the rest of the tick stops once state leaves PLAY.
            if (state != S_PLAY) return;

            // The vegetable sits at the player's start cell (96, 128) and is taken when the player
            // is within 8 px on both axes before vegT expires.
            if (vegOn)
            {
                if (--vegT <= 0) vegOn = false;
                else if (Mathf.Abs(px - 96) < 8 && Mathf.Abs(py - 128) < 8)
                {
                    int v = VegPts[Mathf.Min(Level - 1, VegPts.Length - 1)];
                    AddScore(v); vegOn = false; AddPop(96, 128, v.ToString()); Sfx.Play("bonus");
                }
            }
            // contact
            foreach (var m in mons)
            {
                // Inflated and crushed monsters are harmless; ghosts still kill on touch.
                if (m.dead || m.gone || m.crushed || m.inflate > 0) continue;
                // Touch means top-left corners less than 10 px apart on both axes.
                if (Mathf.Abs(m.x - px) < CW - 4f && Mathf.Abs(m.y - py) < CW - 4f) { Die(); return; }
                if (m.fireState == 2)
                {
                    // The flame is 32 px long, starting one cell right of a right-facing Breather
                    // or two cells left of one facing left, matching DrawMon.
                    float fx = m.face == 3 ? m.x + CELL : m.x - 2 * CELL;
                    if (px + CW > fx && px + 2 < fx + 2 * CELL && Mathf.Abs(py - m.y) < CW - 4f) { Die(); return; }
                }
            }
            // speed phases
            int alive = 0; foreach (var m in mons) if (!m.dead && !m.gone) alive++;
            roundTicks++;
            // Phase 1 starts once per round after 4020 play ticks or when survivors fall to Level
            // / 4 + 1 (2 at level 4), but not with only one left, which goes to phase 2.
            if (speedPhase == 0 && alive > 1 && (roundTicks >= 4020 || alive <= Level / 4 + 1))
            {
                speedPhase = 1;
                Sfx.Play("beep");
            }
            // The last survivor of a multi-monster round runs at top speed and flees. Monsters
            // inflated or crushed at that moment are skipped here and checked again on later
            // ticks.
            if (alive == 1 && startCount > 1) speedPhase = 2;
            if (alive == 1 && startCount > 1)
                foreach (var m in mons) if (!m.dead && !m.gone && !m.flee && m.inflate == 0 && !m.crushed) { m.flee = true; m.ghost = true; m.fireState = 0; }
            // The round ends only after wobbling and falling rocks have landed, so crush points
            // are awarded first.
            bool rockBusy = false;
            foreach (var r in rocks) if (r.st == 1 || r.st == 2) rockBusy = true;
            if (alive == 0 && !rockBusy) { state = S_CLEAR; timer = 150; Sfx.Play("goal"); }
        }

        /// <summary>
        /// Moves the player by whole pixels toward the held direction; the player stays put while
        /// the harpoon is out or attached.
        /// </summary>
        void PlayerTick(Pad p)
        {
            moving = false;
            int want = p.Dir();
            if (want >= 0 && hState == 2) { hState = 0; hTarget = -1; } // releasing ends the pump
            if (want < 0 || hState != 0) { stepAcc = 0; return; }

            // digging speed when the area ahead is not yet dug, tunnel speed otherwise
            int opening = MoveDir(want);
            // Probes a whole cell shifted one pixel ahead; any earth in it selects dig speed.
            bool digging = !AreaDug(px + DX(opening), py + DY(opening), CELL, CELL);
            int speedIndex = GameSettings.Value(Id, "digspeed") - 1;
            // E.g. digspeed 2: digging gives 1 / 2 * 0.75 = 0.375 px per tick, about one pixel
            // every 2.7 ticks; tunnels give 1.28 / 2 * 0.75 = 0.48.
            float tick = (digging ? DigSpeeds[speedIndex] : TunnelSpeeds[speedIndex]) / 2f * SpeedSettingScale;
            stepAcc += tick;
            moving = true;
            // A blocked step drops the remaining fraction, so speed does not build up against a
            // wall.
            while (stepAcc >= 1f)
            {
                stepAcc -= 1f;
                if (!StepOnce(want)) { stepAcc = 0f; moving = false; break; }
            }
        }
        // Keeps moving in the current direction until the player is aligned to the grid for the turn.
        int MoveDir(int want) { return ((want == 0 || want == 2) ? px % CELL != 0 : py % CELL != 0) ? (dir >= 0 ? dir : face) : want; }
        /// <summary>
        /// Takes one pixel step; at the screen limits or a standing rock it only turns the player
        /// to face that way and returns false.
        /// </summary>
        bool StepOnce(int want)
        {
            int d = MoveDir(want);
            int nx = px + DX(d), ny = py + DY(d);
            // Limits: x from 0 to 208, y from FY (cell row 1, the surface) to 240, the top of cell
            // row 15.
            if (nx < 0 || nx > W - CELL || ny < FY || ny > (CH - 1) * CELL) { face = d; return false; }
            // Overlap of the 14-px player box with a resting or wobbling rock's 16x14 box at its
            // current y.
            foreach (var k in rocks)
                if (k.st <= 1 && nx < k.c * CELL + CW && nx + CW > k.c * CELL && ny < k.y + CELL - 2 && ny + CW > k.y)
                { face = d; return false; }
            px = nx; py = ny; dir = d; face = d; moving = true; walk++;
            // Each step clears the 16x16 area at the new position; Actions grows by newly opened
            // blocks only.
            Actions += DigRect(px, py, CELL, CELL);
            return true;
        }

        void HarpoonTick(Pad p)
        {
            // a press fires the harpoon, or pumps once when it is attached...
            if (p.Pressed(Btn.Fire))
            {
                if (hState == 0) { hState = 1; hLen = 0; hDir = face; Actions2++; Sfx.Play("harpoon"); }
                else if (hState == 2) Pump();
            }
            // ...holding fire keeps pumping
            if (hState == 2 && p.Held(Btn.Fire) && --pumpCd <= 0) Pump();
            if (hState == 1)
            {
                // The tip lies at the player's centre plus 8 + hLen along hDir.
                hLen += 4;
                float tx = px + 8 + DX(hDir) * (8 + hLen), ty = py + 8 + DY(hDir) * (8 + hLen);
                // Earth at the tip retracts the harpoon at once.
                if (!PointDug(tx, ty)) { hState = 0; return; }
                // the harpoon attaches to the first monster its tip touches
                for (int i = 0; i < mons.Count; i++)
                {
                    var m = mons[i];
                    if (!m.dead && !m.gone && !m.ghost && !m.crushed && Mathf.Abs(tx - (m.x + 8)) < 8 && Mathf.Abs(ty - (m.y + 8)) < 8)
                    { hState = 2; hTarget = i; m.inflate = Mathf.Max(1, m.inflate); m.deflateT = 0; m.fireState = 0; pumpCd = 16; Sfx.Play("pump"); return; }
                }
                // The range check follows the monster test, so a tip at exactly 48 px can still
                // attach.
                if (hLen >= 3 * CELL) { hState = 0; return; }
            }
            else if (hState == 2)
            {
                // A pop or full deflation releases the harpoon.
                var m = mons[hTarget];
                if (m.dead || m.inflate <= 0) { hState = 0; hTarget = -1; }
            }
        }
        /// <summary>
        /// Each pump adds one step and restarts both the monster's deflate clock and the hold
        /// interval.
        /// </summary>
        void Pump()
        {
            if (hTarget < 0) return;
            var m = mons[hTarget];
            m.inflate++; m.deflateT = 0; pumpCd = 16; Sfx.Play("pump");
            // The fourth step pops it. Points follow the depth of its centre: rows up to 4 give
            // 200, 5 to 8 300, 9 to 12 400, deeper 500; m.y 150 gives row 158 / 16 = 9 and 400.
            if (m.inflate >= 4)
            {
                int r = (int)((m.y + 8) / CELL);
                int pts = r <= 4 ? 200 : r <= 8 ? 300 : r <= 12 ? 400 : 500;
                if (m.type == 1 && (hDir == 1 || hDir == 3)) pts *= 2; // Breather, horizontal pump only
                AddScore(pts);
                AddPop(m.x, m.y, pts.ToString());
                m.dead = true;
                hState = 0; hTarget = -1;
                Sfx.Play("pop");
            }
        }

        /// <summary>
        /// Monster update: the first state that applies handles the tick, so a monster is in one
        /// mode at a time.
        /// </summary>
        void MonTick(Mon m)
        {
            if (m.dead || m.gone) return;
            if (m.crushed)
            {
                // A crushed monster rides 6 px below the rock's top until the rock lands and
                // RocksTick marks it dead.
                if (m.rock >= 0) m.y = rocks[m.rock].y + 6f;
                return;
            }
            if (m.inflate > 0)
            {
                // Without pumping, inflation drops one step every 40 ticks; the monster stays
                // frozen until it reaches zero.
                if (++m.deflateT >= 40) { m.inflate--; m.deflateT = 0; }
                return;
            }
            if (m.fireState > 0)
            {
                // Fire takes 40 ticks of wind-up, then 40 of flame, with the monster standing
                // still throughout.
                if (--m.fireT <= 0)
                {
                    if (m.fireState == 1) { m.fireState = 2; m.fireT = 40; Sfx.Play("flame"); }
                    else m.fireState = 0;
                }
                return;
            }
            // Fleeing: rises through earth as a ghost to FY, snaps to a column, waits 120 ticks,
            // then walks left until fully off screen.
            if (m.flee)
            {
                if (m.y > FY)
                {
                    m.ghost = true; m.y = Mathf.Max(FY, m.y - SpeedOf(m));
                    if (m.y <= FY) { m.y = FY; m.x = Mathf.Round(m.x / CELL) * CELL; m.ghost = false; m.surfaceWait = SurfaceWaitTicks; }
                }
                else
                {
                    m.y = FY; m.ghost = false;
                    if (m.surfaceWait > 0) { m.surfaceWait--; return; }
                    m.x -= SpeedOf(m); m.face = 1;
                    if (m.x < -CELL) m.gone = true;
                }
                return;
            }
            // Ghosts fly straight at the player, ignoring earth.
            if (m.ghost)
            {
                // ghostT grows 1/60 per tick, so 1.5 is reached after 90 ticks; MonPoint zeroes it
                // when the ghost begins.
                m.ghostT += 1f / 60f;
                float dx = px - m.x, dy = py - m.y, d = Mathf.Sqrt(dx * dx + dy * dy);
                if (d > .5f) { m.x += dx / d * GhostSpeed; m.y += dy / d * GhostSpeed; }
                if (dx != 0) m.face = dx > 0 ? 3 : 1;
                // after 1.5 s as a ghost, materialize on an open cell
                if (m.ghostT > 1.5f)
                {
                    // It becomes solid only within 2 px of a dug, rock-free cell at row 2 or
                    // deeper; otherwise it keeps drifting and retries every tick.
                    int tc = Mathf.RoundToInt(m.x / CELL), tr = Mathf.RoundToInt(m.y / CELL);
                    if (tr >= 2 && CellOpen(tc, tr) && Mathf.Abs(m.x - tc * CELL) < 2 && Mathf.Abs(m.y - tr * CELL) < 2)
                    { m.x = tc * CELL; m.y = tr * CELL; m.ghost = false; m.ghostTimer = GhostDelay(); m.dir = -1; }
                }
                return;
            }
            // The ghost countdown runs while walking; MonPoint turns the monster ghost when it
            // runs out.
            m.ghostTimer--;
            // Movement is delegated to Mover.Advance with MonPoint as its callback; MonPoint
            // steers through m.dir and m.halt.
            m.Advance(SpeedOf(m), CELL, 0, MonPoint);
            // Only horizontal moves change facing, which the fire test and the sprite use.
            if (m.dir == 1 || m.dir == 3) m.face = m.dir;
        }
        /// <summary>
        /// Decision point for a walking monster, working from the cell nearest its position.
        /// </summary>
        void MonPoint(Mover mv)
        {
            var m = (Mon)mv;
            int c = Mathf.RoundToInt(m.x / CELL), r = Mathf.RoundToInt(m.y / CELL);
            if (m.ghostTimer <= 0) { m.ghost = true; m.ghostT = 0; m.halt = true; return; }
            // Breather fire
            if (m.type == 1 && (m.face == 1 || m.face == 3) && Mathf.Abs(py - m.y) < 4)
            {
                float f = (px - m.x) * (m.face == 3 ? 1 : -1);
                // Fires at a player ahead on the same row (within 4 px) and under 72 px away, with
                // a 35% chance per decision.
                if (f > 0 && f < 4.5f * CELL && rnd.NextDouble() < .35) { m.fireState = 1; m.fireT = 40; m.halt = true; return; }
            }
            // Collects passable directions except straight back and keeps the one whose next cell
            // is nearest the player by squared distance.
            int[] opt = new int[4]; int nopt = 0; int best = -1; float bd = float.MaxValue;
            for (int a = 0; a < 4; a++)
                if (Passage(c, r, a))
                {
                    // arcade passage search never offers the direct reverse; dead ends handle U-turns.
                    if (a == Opp(m.dir) && m.dir >= 0) continue;
                    opt[nopt++] = a;
                    float x = (c + DX(a)) * CELL - px, y = (r + DY(a)) * CELL - py;
                    float d = x * x + y * y; if (d < bd) { bd = d; best = a; }
                }
            // Dead end: reverse if possible; otherwise stop with no direction and take 3 more
            // ticks off the ghost countdown, so a boxed-in monster turns ghost sooner.
            if (nopt == 0)
            {
                int back = Opp(m.dir); if (m.dir >= 0 && Passage(c, r, back)) { m.dir = back; return; }
                m.dir = -1; m.ghostTimer -= 3; m.halt = true; return;
            }
            // 70% of choices chase the player; the rest pick any allowed direction at random.
            m.dir = rnd.NextDouble() < .7 ? best : opt[rnd.Next(nopt)];
        }

        /// <summary>
        /// Moves each rock through rest, wobble, fall, landed and removed states.
        /// </summary>
        void RocksTick()
        {
            for (int i = 0; i < rocks.Count; i++)
            {
                var k = rocks[i];
                switch (k.st)
                {
                    case 0:
                        // A rock on the bottom row never falls.
                        if (k.r + 1 >= CH) break;
                        if (!AreaDug(k.c * CELL + 4, (k.r + 1) * CELL + 4, 8, 8)) break;
                        // It waits while the player stands under its column, within a cell
                        // sideways and between rows r and r + 2.
                        if (Mathf.Abs(px - k.c * CELL) < CELL && py > k.r * CELL && py < (k.r + 2) * CELL) break;
                        // Wobbles for 40 ticks before dropping.
                        k.st = 1; k.t = 40;
                        break;
                    case 1:
                        if (--k.t <= 0) { k.st = 2; Sfx.Play("rock"); }
                        break;
                    case 2:
                        // Falls 2 px per tick; starting from a multiple of 16 it meets every cell
                        // boundary exactly.
                        k.y += 2f;
                        // Catches monsters horizontally under the rock whose top lies within 18 px
                        // below its top; a harpooned one is released.
                        foreach (var m in mons)
                            if (!m.dead && !m.gone && !m.crushed && Mathf.Abs(m.x - k.c * CELL) < CELL - 4 && m.y > k.y && m.y < k.y + CELL + 2)
                            { m.crushed = true; m.rock = i; m.inflate = 0; k.crushed++; if (hTarget >= 0 && mons[hTarget] == m) { hState = 0; hTarget = -1; } }
                        // The player is flattened by the same band test.
                        if (Mathf.Abs(px - k.c * CELL) < CELL - 4 && py > k.y && py < k.y + CELL + 2) { Die(); return; }
                        // At each cell boundary the rock keeps falling if the next cell's centre
                        // is dug, else it lands.
                        if (k.y % CELL == 0)
                        {
                            int below = (int)(k.y / CELL) + 1;
                            if (below < CH && AreaDug(k.c * CELL + 4, below * CELL + 4, 8, 8)) break;
                            k.st = 3; k.t = 40; rocksDropped++;
                            foreach (var m in mons) if (m.crushed && m.rock == i && !m.dead) m.dead = true;
                            // Carried monsters die on landing and score together, e.g. two in one
                            // rock give 2500.
                            if (k.crushed > 0) { int v = CrushPts[Mathf.Min(k.crushed, 8)]; AddScore(v); AddPop(k.c * CELL, k.y, v.ToString()); }
                            // Only the round's second landing spawns the vegetable, for 600 ticks.
                            if (rocksDropped == 2) { vegOn = true; vegT = 600; }
                        }
                        break;
                    // Rubble shows for 40 ticks; state 4 then hides the rock.
                    case 3: if (--k.t <= 0) k.st = 4; break;
                }
            }
        }
        /// <summary>
        /// Only the first hit during PLAY counts; later calls in the same death do nothing.
        /// </summary>
        void Die()
        {
            if (state != S_PLAY) return;
            state = S_DEATH; deathAnim = 0; hState = 0; hTarget = -1; moving = false;
            Sfx.Play("die"); Pad.I.Rumble(.8f, .5f);
        }
        void AddPop(float x, float y, string t) { pops.Add(new Pop { x = x + 8, y = y, t = t, life = 90 }); }
        /// <summary>
        /// Layers drawn back to front: sky, earth, rocks, vegetable, monsters, harpoon, player,
        /// popups, then the HUD.
        /// </summary>
        public override void Draw(Canvas c)
        {
            c.Clear(Pal.Black);
            // sky gradient
            for (int y = FY; y < 48; y++) c.HLine(0, W - 1, y, Pal.Lerp(Pal.C(0x0A1440), Pal.C(0x2A4AA0), (y - FY) / 32f));
            c.Disc(196, 26, 5, Pal.C(0xFFF2B0));
            // layered earth
            for (int r = 8; r < MH; r++)
            {
                // Block row r lies in cell row r / 4; the bands match the pump score bands.
                int layer = r / 4 <= 4 ? 0 : r / 4 <= 8 ? 1 : r / 4 <= 12 ? 2 : 3;
                for (int cc = 0; cc < MW; cc++)
                {
                    if (dug[r * MW + cc]) continue;
                    int x = cc * 4, y = FY + r * 4;
                    c.Fill(x, y, 4, 4, Layer[layer]);
                    // Speckles come from fixed block-coordinate patterns, so they stay in place
                    // between frames and vanish with their block.
                    if ((cc * 7 + r * 13) % 5 == 0) c.Set(x + 1, y + 1, LayerDot[layer]);
                    if ((cc * 11 + r * 5) % 7 == 0) c.Set(x + 3, y + 2, LayerDot[layer]);
                }
            }
            // rocks
            foreach (var k in rocks)
            {
                if (k.st == 4) continue;
                // A wobbling rock shifts 1 px left or right, flipping every 4 ticks of its
                // countdown.
                int jx = k.st == 1 ? ((k.t / 4 % 2 == 0) ? -1 : 1) : 0;
                int x = k.c * CELL + jx, y = FY + (int)k.y;
                if (k.st == 3) { c.Fill(x + 1, y + 10, 5, 5, Pal.Grey); c.Fill(x + 9, y + 11, 6, 4, Pal.Grey); }
                else
                {
                    c.Disc(x + 8, y + 9, 7.5f, Pal.C(0x8A8A96));
                    c.Disc(x + 6, y + 6, 3, Pal.C(0xC4C4D0));
                    c.Fill(x + 9, y + 11, 3, 2, Pal.C(0x5A5A66));
                }
            }
            // vegetable
            if (vegOn)
            {
                // blinks before it disappears
                if (vegT > SurfaceWaitTicks || vegT / 8 % 2 == 0) DrawVeg(c, 96, 128 + 16);
            }
            // mons
            foreach (var m in mons) if (!m.dead && !m.gone) DrawMon(c, m);
            // harpoon
            if (hState != 0 && state == S_PLAY)
            {
                int ox = px + 8, oy = FY + py + 8;
                // When attached, the line reaches 4 px short of the target along the larger axis
                // gap; otherwise it reaches the tip.
                float len = hState == 2 && hTarget >= 0 ? Mathf.Max(Mathf.Abs(mons[hTarget].x - px), Mathf.Abs(mons[hTarget].y - py)) - 4 : hLen + 8;
                int tx = ox + (int)(DX(hDir) * len), ty = oy + (int)(DY(hDir) * len);
                c.Line(ox, oy, tx, ty, Pal.White);
                c.Fill(tx - 1, ty - 1, 3, 3, Pal.Cyan);
            }
            // player
            if (state == S_DEATH) DrawDying(c);
            else if (state != S_OVER) DrawPlayer(c, px, FY + py, face, walk);
            // score popups
            foreach (var k in pops) c.TextC((int)k.x, FY + (int)k.y, k.t, Pal.White);

            DrawTopHud(c, 8, 112, 216);
            // Reserve icons exclude the life in play, except after game over, with at most 6
            // shown.
            int left = Lives - (state == S_OVER ? 0 : 1);
            for (int i = 0; i < Mathf.Min(left, 6); i++) DrawPlayer(c, 4 + i * 18, H - 16, 3, 0, true);
            c.TextR(220, H - 10, "ROUND " + Level, Pal.White);
            if (state == S_READY)
            {
                c.TextC(112, 100, PlayerNumber == 1 ? "PLAYER ONE" : "PLAYER TWO", Pal.Cyan);
                c.TextC(112, 116, "ROUND " + Level, Pal.Yellow);
            }
            if (state == S_OVER)
            {
                c.TextC(112, 116, "GAME  OVER", Pal.Red);
            }
        }
        /// <summary>
        /// Player sprite at screen coordinates; face 1 puts eye and arm on the left, other values
        /// on the right, and the small form is the life icon.
        /// </summary>
        void DrawPlayer(Canvas c, int x, int y, int f, int w, bool small = false)
        {
            if (small) { c.Fill(x + 3, y + 4, 10, 8, Pal.C(0xFF8A2E)); c.Fill(x + 4, y + 1, 8, 4, Pal.Yellow); return; }
            bool side = f == 1; // 1 left 3 right else fronts
            Color32 suit = Pal.C(0xFF8A2E), hel = Pal.Yellow, skin = Pal.C(0xFFD0A0);
            c.Fill(x + 3, y + 6, 10, 7, suit);
            c.Fill(x + 4, y + 2, 8, 5, skin);
            c.Fill(x + 3, y + 1, 10, 3, hel);
            c.Fill(side ? x + 2 : x + 12, y + 2, 2, 2, Pal.White);
            c.Set(side ? x + 5 : x + 10, y + 4, Pal.Black);
            // Feet alternate every 6 walk steps.
            bool step = w / 6 % 2 == 0;
            c.Fill(x + 4, y + 13, 3, 3, step ? suit : Pal.C(0x6A3A10));
            c.Fill(x + 9, y + 13, 3, 3, step ? Pal.C(0x6A3A10) : suit);
            c.Fill(side ? x + 1 : x + 13, y + 8, 2, 3, skin);
        }
        void DrawDying(Canvas c)
        {
            // blink, then flatten
            int x = px, y = FY + py;
            // Blinks every 6 ticks for 60 ticks, then an orange bar 2k wide shrinks k by one per 7
            // ticks, from 8 to 0 by tick 116.
            if (deathAnim < 60) { if (deathAnim / 6 % 2 == 0) DrawPlayer(c, x, y, face, 0); }
            else { int k = Mathf.Max(0, 8 - (deathAnim - 60) / 7); c.Fill(x + 8 - k, y + 8 - k / 2, k * 2, k, Pal.C(0xFF8A2E)); }
        }
        void DrawMon(Canvas c, Mon m)
        {
            int x = Mathf.RoundToInt(m.x), y = FY + Mathf.RoundToInt(m.y);
            if (m.ghost)
            {
                // Ghosts show only eyes, hidden one 4-tick slot in three.
                if (Ticks / 4 % 3 != 0) { c.Fill(x + 4, y + 6, 3, 3, Pal.White); c.Fill(x + 9, y + 6, 3, 3, Pal.White); }
                return;
            }
            Color32 pump = m.type == 0 ? Pal.C(0xB04AFF) : Pal.C(0x3A7BFF);
            if (m.inflate > 0)
            {
                // Radius grows 2.5 px per pump from 7 (9.5 at one pump, 14.5 at three) and the
                // colour lightens 15% per step.
                float r = 7 + m.inflate * 2.5f;
                c.Disc(x + 8, y + 8, r, Pal.Lerp(pump, Pal.White, m.inflate * .15f));
                c.Fill(x + 5, y + 5, 3, 3, Pal.White); c.Fill(x + 9, y + 5, 3, 3, Pal.White);
                return;
            }
            bool side = m.face == 1;
            bool step = Ticks / 10 % 2 == 0;
            if (m.type == 0)
            {
                c.Disc(x + 8, y + 8, 7, pump);
                c.Disc(x + 8, y + 7, 3.5f, Pal.White);
                c.Fill(side ? x + 6 : x + 8, y + 6, 2, 2, Pal.Black);
                c.Fill(x + 3, y + 14, 3, 2, step ? pump : Pal.C(0x601AA0));
                c.Fill(x + 10, y + 14, 3, 2, step ? Pal.C(0x601AA0) : pump);
            }
            else
            {
                // A Breather winding up to fire flashes red every 3 ticks.
                Color32 body = m.fireState == 1 && Ticks / 3 % 2 == 0 ? Pal.C(0xFF5A3A) : pump;
                c.Fill(x + 2, y + 5, 12, 8, body);
                c.Fill(side ? x : x + 12, y + 6, 4, 4, body);
                c.Fill(x + 4, y + 2, 2, 3, Pal.Orange);
                c.Fill(x + 8, y + 1, 2, 4, Pal.Orange);
                c.Fill(side ? x + 3 : x + 11, y + 6, 2, 2, Pal.White);
                c.Fill(x + 3, y + 13, 3, 3, step ? body : Pal.C(0x1A3A90));
                c.Fill(x + 10, y + 13, 3, 3, step ? Pal.C(0x1A3A90) : body);
                if (m.fireState == 2)
                {
                    // The flame strip covers the same 32 px as the hit test in Tick, drawn as 16
                    // two-pixel bars flickering between 4 and 9 px tall.
                    int fx = side ? x - 2 * CELL : x + CELL;
                    for (int i = 0; i < 32; i += 2)
                    {
                        int fh = 4 + (i + (int)Ticks) % 6;
                        Color32 fc = (i / 4 + Ticks / 3) % 2 == 0 ? Pal.Yellow : Pal.Orange;
                        c.Fill(fx + (side ? 2 * CELL - i - 2 : i), y + 8 - fh / 2, 2, fh, fc);
                    }
                }
            }
        }
        /// <summary>
        /// Ten orange rows narrowing by a pixel on each side every three rows, topped by two green
        /// leaves.
        /// </summary>
        void DrawVeg(Canvas c, int x, int y)
        {
            for (int i = 0; i < 10; i++) c.HLine(x + 4 + i / 3, x + 12 - i / 3, y + 5 + i, Pal.Orange);
            c.Fill(x + 6, y + 1, 2, 5, Pal.Green); c.Fill(x + 9, y, 2, 6, Pal.Green);
        }
    }
}
