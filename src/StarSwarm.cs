/*
 * Runs a wave shooter on a 224×256 field: each Tick call advances a ready, play, clear and
 * game-over state machine, and Draw renders the current state onto a Canvas. Begin reads the game
 * settings, seeds the starfield and builds the first wave. During play each tick moves the swaying
 * formation, the ship and its missiles; Launcher then sends formation aliens into a loop-then-dive
 * path that UpdateAlien advances, with escorts following their flagship by index into the shared
 * alien list. Diving aliens fire from a fixed bullet pool, Kill scores and retires aliens, and
 * ShipHit starts the death and respawn countdown. A wave ends when every alien has finished its
 * death animation, and Spawn rebuilds the same grid at the next level.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Arcade3000
{
    /// Star Swarm. Aliens leave a swaying formation, loop and dive at the player;
    /// flagships dive together with up to two escorts.
    public sealed class StarSwarm : ArcadeGame
    {
        /// <summary>
        /// Alien states. DEAD and GONE must stay the two highest values, because several checks use
        /// st &gt;= DEAD or st &lt; DEAD to mean "no longer alive".
        /// </summary>
        const int FORM = 0, LOOP = 1, DIVE = 2, RETURN = 3, DEAD = 4, GONE = 5;
        const int S_READY = 0, S_PLAY = 1, S_CLEAR = 2, S_OVER = 3;
        /// <summary>
        /// Screen row of the ship, used both for drawing and for every collision and aiming check
        /// against the player.
        /// </summary>
        const float SHIP_Y = 232f;

        /// <summary>
        /// Every field starts at zero except leader; cx and cy are the loop centre, ang the current
        /// loop angle and turned the total angle swept so far.
        /// </summary>
        sealed class Alien
        {
            public int type, col, row, st;
            public int side, shots, fireCd, timer, killedEscorts, escorts;
            public float x, y, ang, cx, cy, turned;
            public float vx, vy;
            public float offX, offY;
            /// <summary>
            /// Index into al of the flagship this alien is escorting, or -1. Indexes stay valid
            /// because aliens are only added in Spawn and never removed within a wave.
            /// </summary>
            public int leader = -1;
        }

        /// <summary>
        /// Enemy bullet, kept in the fixed pool eb; a slot is free whenever on is false.
        /// </summary>
        struct Bullet { public float x, y, vx, vy; public bool on; }

        readonly List<Alien> al = new List<Alien>();
        float sway;
        int swayDir = 1;

        float px = 112;
        bool alive = true;
        int deathTimer, respawnWait;
        int fireCd;
        /// <summary>
        /// Player missile slots. Only the first maxMissiles slots are used for firing, but every
        /// slot is moved and tested each tick.
        /// </summary>
        readonly bool[] mOn = new bool[4];
        readonly float[] mxs = new float[4], mys = new float[4];
        int maxMissiles = 1;
        float shipSpeed = 1f;

        /// <summary>
        /// Fourteen enemy bullet slots; a shot is dropped if all are in use.
        /// </summary>
        readonly Bullet[] eb = new Bullet[14];
        /// <summary>
        /// Ticks left until Launcher may send the next dive.
        /// </summary>
        int diveTimer = 120;
        /// <summary>
        /// Counts dives started this wave; its parity sets the dive side, and multiples of 3 and 4
        /// unlock escorts and flagship groups.
        /// </summary>
        int launches;

        int state;
        int timer;

        string popText;
        int popTimer;
        float popX, popY;

        readonly float[] sx = new float[70], sy = new float[70], sv = new float[70];
        readonly Color32[] sc = new Color32[70];
        /// <summary>
        /// Fixed seed, so the starfield and dive timings follow the same random sequence on every
        /// run.
        /// </summary>
        readonly System.Random rnd = new System.Random(77);

        /// <summary>
        /// Scores by alien type, 0 being the flagship: FormPts when it is hit in formation, DivePts
        /// when it is hit while out of formation.
        /// </summary>
        static readonly int[] FormPts = { 60, 50, 40, 30 };
        static readonly int[] DivePts = { 150, 100, 80, 60 };
        static readonly Color32[] Body = { Pal.C(0xffd23a), Pal.C(0xff7a2e), Pal.C(0x4dff9a), Pal.C(0x45d8ff) };
        static readonly Color32[] Wing = { Pal.C(0xffffff), Pal.C(0xff3b3b), Pal.C(0x2fb06a), Pal.C(0x2f6aff) };

        public StarSwarm() { ExtraAt = new[] { 7000 }; }
        public override string Id => "swarm";
        public override int W => 224;
        public override int H => 256;
        public override bool InPlay => state == S_PLAY && alive;
        public override Vector2 PlayerPos => new Vector2(px, SHIP_Y);
        public override string LoopSound => state == S_PLAY ? "hum" : null;

        float ShipSpeed { get { return shipSpeed; } }
        float MissileSpeed { get { return 4.5f; } }

        public override void Begin(GameOptions o)
        {
            base.Begin(o);
            for (int i = 0; i < sx.Length; i++)
            {
                sx[i] = rnd.Next(W); sy[i] = rnd.Next(H);
                sv[i] = 0.25f + (float)rnd.NextDouble() * 0.6f;
                sc[i] = Pal.Hue((float)rnd.NextDouble(), 0.5f, 1f);
            }
            Spawn();
            px = 112; alive = true;
            for (int k = 0; k < 4; k++) mOn[k] = false;
            Lives = GameSettings.Value(Id, "lives");
            ExtraAt = new[] { GameSettings.Value(Id, "extra") };
            // The setting is halved and scaled, so a setting of 4 gives 1.5 pixels per tick.
            shipSpeed = GameSettings.Value(Id, "shipspeed") / 2f * 0.75f;
            maxMissiles = GameSettings.Value(Id, "missiles");
            state = S_READY; timer = 150;
            Sfx.Play("start", 1f);
        }

        void AddAlien(int type, int col, int row)
        {
            al.Add(new Alien { type = type, col = col, row = row, st = FORM,
                x = SlotX(col), y = SlotY(row) });
        }

        void Spawn()
        {
            al.Clear();
            // 2 + 6 + 8 + 30 = 46 aliens. Flagships go first in the list, so UpdateAlien moves
            // them before their escorts within the same tick.
            AddAlien(0, 3, 0); AddAlien(0, 6, 0);                          // flagships
            for (int c = 2; c <= 7; c++) AddAlien(1, c, 1);          // escorts
            for (int c = 1; c <= 8; c++) AddAlien(2, c, 2);          // red
            for (int r = 3; r <= 5; r++)
                for (int c = 0; c <= 9; c++) AddAlien(3, c, r);      // blue
            diveTimer = 150; launches = 0;
            // Enemy bullets are cleared here, but player missiles are not.
            for (int i = 0; i < eb.Length; i++) eb[i].on = false;
        }

        /// <summary>
        /// Columns 0 to 9 map to x 40 to 184 before the sway is added, and rows 0 to 5 map to y 40
        /// to 100.
        /// </summary>
        float SlotX(int col) { return 40 + col * 16 + sway; }
        static float SlotY(int row) { return 40 + row * 12; }

        public override void Tick(Pad p)
        {
            Ticks++;
            // Stars fall at their own speed and wrap to the top at a new random column.
            for (int i = 0; i < sx.Length; i++)
            {
                sy[i] += sv[i];
                if (sy[i] >= H) { sy[i] -= H; sx[i] = rnd.Next(W); }
            }
            if (popTimer > 0) popTimer--;

            switch (state)
            {
                case S_READY:
                    MoveFormation();
                    // 150 ticks at game start and 90 after a cleared wave.
                    if (--timer <= 0) state = S_PLAY;
                    break;
                case S_CLEAR:
                    if (--timer <= 0) { Level++; Spawn(); state = S_READY; timer = 90; }
                    break;
                case S_OVER: break;
                default:
                {
                    MoveFormation();

                    if (alive)
                    {
                        if (p.Held(Btn.Left)) px -= ShipSpeed;
                        if (p.Held(Btn.Right)) px += ShipSpeed;
                        // Buttons take priority; the analog stick only steers outside a 0.3 dead
                        // zone and only when neither direction button is held.
                        if (Mathf.Abs(p.SteerX) > 0.3f && !p.Held(Btn.Left) && !p.Held(Btn.Right)) px += ShipSpeed * p.SteerX;
                        px = Mathf.Clamp(px, 12, 212);
                        if (fireCd > 0) fireCd--;
                        int slot = -1;
                        // Picks the lowest free missile slot among the allowed ones.
                        for (int k = 0; k < maxMissiles; k++) if (!mOn[k]) { slot = k; break; }
                        if (p.Held(Btn.Fire) && slot >= 0 && fireCd == 0)
                        {
                            mOn[slot] = true; mxs[slot] = px; mys[slot] = SHIP_Y - 8;
                            Actions++;
                            // With a single missile there is no cooldown, so the ship can fire
                            // again on the tick after its missile leaves.
                            fireCd = maxMissiles > 1 ? 10 : 0;
                            Sfx.Play("shoot", 0.8f);
                        }
                    }
                    else
                    {
                        if (deathTimer > 0)
                        {
                            if (--deathTimer == 0)
                            {
                                LifeLostEvent = true;
                                // Lives was already decremented in ShipHit, so this ends the game
                                // when the ship that just died was the last one.
                                if (Lives <= 0) { state = S_OVER; GameOver = true; return; }
                                respawnWait = 240;      // if no enemy is diving, return sooner
                            }
                        }
                        else
                        {
                            respawnWait--;
                            bool safe = true;
                            foreach (var a in al)
                                if (a.st == LOOP || a.st == DIVE) safe = false;
                            // Aliens returning to the formation do not block the early respawn;
                            // only looping or diving ones do.
                            if (respawnWait <= 0 || (safe && respawnWait < 180)) { alive = true; px = 112; }
                        }
                    }

                    for (int k = 0; k < mOn.Length; k++)
                    {
                        if (!mOn[k]) continue;
                        mys[k] -= MissileSpeed;
                        // A missile is removed once it passes y 18, near the top of the field.
                        if (mys[k] < 18) { mOn[k] = false; continue; }
                        foreach (var a in al)
                        {
                            if (a.st >= DEAD) continue;
                            // Missiles can hit aliens in any state before DEAD, including aliens
                            // still in formation.
                            if (Mathf.Abs(mxs[k] - a.x) < 6 && Mathf.Abs(mys[k] - a.y) < 5)
                            {
                                Kill(a); mOn[k] = false; break;
                            }
                        }
                    }

                    // Launcher runs before UpdateAlien, so a newly launched alien takes its first
                    // loop step on the same tick.
                    Launcher();
                    for (int i = 0; i < al.Count; i++) UpdateAlien(al[i], i);
                    UpdateBullets();

                    if (alive)
                    {
                        foreach (var a in al)
                        {
                            if (!(a.st == LOOP || a.st == DIVE || a.st == RETURN)) continue;
                            // The ship collides only with aliens outside the formation; the alien
                            // is scored as a kill and the ship is lost.
                            if (Mathf.Abs(a.x - px) < 9 && Mathf.Abs(a.y - SHIP_Y) < 8)
                            {
                                Kill(a); ShipHit(); break;
                            }
                        }
                    }

                    bool any = false;
                    // DEAD aliens still count until their burst ends, so the clear state waits for
                    // the last explosion.
                    foreach (var a in al) if (a.st != GONE) any = true;
                    if (!any) { state = S_CLEAR; timer = 120; }
                    break;
                }
            }
        }

        void MoveFormation()
        {
            // Sway moves 0.25 per tick and reverses just past ±16, so a full swing takes about 130
            // ticks each way.
            sway += swayDir * 0.25f;
            if (sway > 16) swayDir = -1;
            if (sway < -16) swayDir = 1;
            foreach (Alien a in al)
                if (a.st == FORM) { a.x = SlotX(a.col); a.y = SlotY(a.row); }
        }

        void Launcher()
        {
            // No dives start while the ship is dead.
            if (!alive) return;
            int inFormation = 0, diving = 0, total = 0;
            foreach (var a in al)
            {
                if (a.st == FORM) inFormation++;
                if (a.st == LOOP || a.st == DIVE || a.st == RETURN) diving++;
                if (a.st < DEAD) total++;
            }
            // Level 1 allows 2 aliens out at once, rising by one every two levels up to 7; once
            // six or fewer aliens remain, all of them may dive.
            int maxDiving = Mathf.Min(7, 2 + Level / 2);
            if (total <= 6) maxDiving = total;
            if (--diveTimer > 0 || inFormation == 0 || diving >= maxDiving) return;

            // At level 1 the base interval is 138 ticks, and a factor of 0.6 to 1.4 spreads it to
            // about 82 to 193 ticks at speed scale 1. With six or fewer aliens left the base drops
            // to 25.
            float interval = total <= 6 ? 25 : Mathf.Max(45, 150 - Level * 12);
            diveTimer = (int)(interval * (0.6f + (float)rnd.NextDouble() * 0.8f) / Opt.EnemySpeedScale);
            ++launches;
            // The dive side alternates with each launch.
            int side = launches % 2 == 0 ? -1 : 1;

            // Every fourth launch a flagship tries to gather two escorts.
            if (launches % 4 == 0)
                foreach (Alien f in al)
                {
                    // Only the first flagship still in formation leads the group; if none is left,
                    // the launch falls through to a single dive below.
                    if (f.type != 0 || f.st != FORM) continue;
                    StartLoop(f, side);
                    f.escorts = 0;
                    int idx = al.IndexOf(f);
                    foreach (Alien e in al)
                    {
                        if (f.escorts >= 2) break;
                        if (e.type != 1 || e.st != FORM || Mathf.Abs(e.col - f.col) > 1) continue;
                        e.st = LOOP; e.leader = idx;
                        // Escorts are taken in list order, left to right, so a flagship in column 3
                        // gets the ones in columns 2 and 3, with offsets -10 and 8. The same-column
                        // escort is pushed away from the other, left when taken first and right when
                        // second, so the two don't overlap.
                        e.offX = (e.col - f.col) * 10 + (e.col == f.col ? (f.escorts == 0 ? -8 : 8) : 0);
                        e.offY = 10;
                        // Escorts copy the shot count set for their flagship by StartLoop, but
                        // keep their own fire delay.
                        e.shots = f.shots; e.fireCd = 30 + rnd.Next(30);
                        ++f.escorts;
                    }
                    Sfx.Play("dive");
                    return;
                }

            Alien pick = null;
            foreach (Alien a in al)
            {
                if (a.st != FORM || a.type == 0) continue;
                // Escort-type aliens dive alone only on every third launch.
                if (a.type == 1 && launches % 3 != 0) continue;
                // Diving left picks the lowest column and diving right the highest; when the
                // column ties, a coin flip decides whether to replace the earlier pick.
                if (pick != null && (side < 0 ? a.col >= pick.col : a.col <= pick.col) &&
                    !(a.col == pick.col && rnd.Next(2) == 0))
                    continue;
                pick = a;
            }
            // Fallback, which may pick a flagship: the first formation alien of any type.
            if (pick == null) foreach (Alien a in al) if (a.st == FORM) { pick = a; break; }
            if (pick != null)
            {
                StartLoop(pick, side);
                Sfx.Play("dive");
            }
        }

        void StartLoop(Alien a, int side)
        {
            a.st = LOOP; a.side = side; a.leader = -1; a.killedEscorts = 0;
            // The centre sits 12 pixels to the dive side, and the start angle puts the alien
            // exactly on its current position, so the loop begins without a jump.
            a.cx = a.x + side * 12; a.cy = a.y;
            a.ang = side > 0 ? Mathf.PI : 0f; a.turned = 0;
            // Shots per dive: 1 at level 1, plus one every two levels, capped at 4.
            a.shots = Mathf.Min(1 + Level / 2, 4);
            a.fireCd = 20 + rnd.Next(40);
        }

        void UpdateAlien(Alien a, int index)
        {
            // Death burst lasts 24 ticks before the alien becomes GONE.
            if (a.st == DEAD) { if (--a.timer <= 0) a.st = GONE; return; }
            if (a.st == GONE || a.st == FORM) return;

            if (a.leader >= 0)
            {
                Alien f = al[a.leader];
                // An escort copies the position, state and velocity of its flagship only while
                // both are looping or diving. When the flagship dies or leaves, the escort breaks
                // away, and an escort still looping starts its own straight dive.
                if ((f.st == LOOP || f.st == DIVE) && (a.st == LOOP || a.st == DIVE))
                {
                    a.x = f.x + a.offX; a.y = f.y + a.offY;
                    a.st = f.st; a.vx = f.vx; a.vy = f.vy;
                    TryFire(a);
                    // An escort that leaves the bottom returns alone and no longer follows the
                    // flagship.
                    if (a.y > H + 10) { a.y = -12f; a.st = RETURN; a.leader = -1; }
                    return;
                }
                a.leader = -1;
                if (a.st == LOOP) { a.st = DIVE; a.vy = DiveVy; }
            }

            switch (a.st)
            {
                case LOOP:
                    // At 0.07 radians per tick, the 1.25π turn takes 57 ticks before the dive
                    // starts.
                    a.ang += a.side * 0.07f;
                    a.turned += 0.07f;
                    a.x = a.cx + 12 * Mathf.Cos(a.ang);
                    a.y = a.cy + 12 * Mathf.Sin(a.ang);
                    if (a.turned >= Mathf.PI * 1.25f)
                    {
                        a.st = DIVE;
                        // Drifts away from the loop side at first; steering toward the ship then
                        // takes over.
                        a.vx = -a.side * 0.4f;
                        a.vy = DiveVy;
                    }
                    break;
                case DIVE:
                    // The alien homes on the ship at 0.05 per tick, capped at ±1.4, until it comes
                    // within 32 pixels above the ship row; from there it keeps a straight line.
                    if (a.y < SHIP_Y - 32)
                    {
                        a.vx += Mathf.Sign(px - a.x) * 0.05f;
                        a.vx = Mathf.Clamp(a.vx, -1.4f, 1.4f);
                    }
                    a.x += a.vx; a.y += a.vy;
                    // Bounces off the side margins 6 pixels in from each edge.
                    if (a.x < 6) { a.x = 6; a.vx = Mathf.Abs(a.vx); }
                    if (a.x > W - 6) { a.x = W - 6; a.vx = -Mathf.Abs(a.vx); }
                    TryFire(a);
                    // After leaving the bottom it reappears above the screen and flies back to its
                    // slot.
                    if (a.y > H + 10) { a.y = -12f; a.st = RETURN; }
                    break;
                case RETURN:
                {
                    float tx = SlotX(a.col), ty = SlotY(a.row);
                    float dx = tx - a.x, dy = ty - a.y, d = Mathf.Sqrt(dx * dx + dy * dy);
                    // Moves 1.6 pixels per tick straight toward the swaying slot and snaps in once
                    // within 2 pixels.
                    if (d < 2f) { a.st = FORM; a.x = tx; a.y = ty; }
                    else { a.x += dx / d * 1.6f; a.y += dy / d * 1.6f; }
                    break;
                }
            }
        }

        /// <summary>
        /// Level 1 at speed scale 1 gives 1.38 pixels per tick, capped at 2.4.
        /// </summary>
        float DiveVy { get { return Mathf.Min(2.4f, (1.3f + Level * 0.08f) * Opt.EnemySpeedScale); } }

        void TryFire(Alien a)
        {
            // Aliens fire only while diving and only between y 60 and 190. Escorts pass this check
            // only after copying DIVE from their flagship.
            if (a.st != DIVE || a.shots <= 0 || a.y < 60 || a.y > 190) return;
            // The first shot comes after the random delay set at launch, and later shots come 18
            // ticks apart.
            if (--a.fireCd > 0) return;
            a.fireCd = 18;
            a.shots--;
            for (int i = 0; i < eb.Length; i++)
                if (!eb[i].on)
                {
                    // Aims at the ship's current x over the ticks the bullet needs to reach the
                    // ship row. Example: an alien at (100, 100) with the ship at x 150 gives 132 /
                    // 2.2 = 60 steps and a drift of 0.83, clamped to 0.8.
                    float steps = Mathf.Max(20, (SHIP_Y - a.y) / 2.2f);
                    eb[i] = new Bullet
                    {
                        on = true, x = a.x, y = a.y + 5, vy = 2.2f,
                        vx = Mathf.Clamp((px - a.x) / steps, -0.8f, 0.8f)
                    };
                    break;
                }
        }

        void UpdateBullets()
        {
            for (int i = 0; i < eb.Length; i++)
            {
                if (!eb[i].on) continue;
                eb[i].x += eb[i].vx; eb[i].y += eb[i].vy;
                if (eb[i].y > H) eb[i].on = false;
                else if (alive && Mathf.Abs(eb[i].x - px) < 5 && eb[i].y > SHIP_Y - 6 && eb[i].y < SHIP_Y + 6)
                {
                    eb[i].on = false; ShipHit();
                }
            }
        }

        void Kill(Alien a)
        {
            int pts;
            if (a.st == FORM)
                pts = FormPts[a.type];
            else if (a.type == 0)
            {
                // A diving flagship scores by escorts still following it. If both escorts were
                // shot first in this dive it scores 800; otherwise it scores 300, 200 or 150 for
                // two, one or no live followers.
                int visible = 0, idx = al.IndexOf(a);
                foreach (var e in al) if (e.leader == idx && e.st < DEAD) visible++;
                pts = a.killedEscorts >= 2 ? 800 : visible == 2 ? 300 : visible == 1 ? 200 : 150;
            }
            else
                pts = DivePts[a.type];
            // Shooting a diving escort is credited to its flagship, which raises that flagship's
            // score.
            if (a.leader >= 0 && a.st != FORM) al[a.leader].killedEscorts++;
            if (a.st != FORM && (a.type == 0 || pts >= 150))
            {
                popText = pts.ToString(); popX = a.x; popY = a.y; popTimer = 90;
            }
            AddScore(pts);
            a.st = DEAD; a.timer = 24;
            Sfx.Play("hit");
        }

        void ShipHit()
        {
            // Guards against a missile and an alien collision hitting the ship twice in one tick.
            if (!alive) return;
            alive = false;
            deathTimer = 100;
            Lives--;
            for (int i = 0; i < 4; i++) mOn[i] = false;
            Sfx.Play("boom");
            Pad.I.Rumble(1f, 0.6f);
        }

        // ------------------------------------------------------------------
        // Drawing
        // ------------------------------------------------------------------
        public override void Draw(Canvas c)
        {
            c.Clear(Pal.Black);
            for (int i = 0; i < sx.Length; i++)
                if (((Ticks + i * 7) / 20) % 4 != 0) c.Set((int)sx[i], (int)sy[i], sc[i]);

            int frame = (int)((Ticks / 12) % 2);
            foreach (var a in al)
            {
                if (a.st == GONE) continue;
                if (a.st == DEAD) DrawBurst(c, a.x, a.y, 24 - a.timer);
                else DrawAlien(c, a, a.st == FORM ? frame : 1 - frame);
            }

            for (int i = 0; i < eb.Length; i++)
                if (eb[i].on) c.Fill((int)eb[i].x, (int)eb[i].y, 1, 4, Pal.White);

            if (alive && state != S_OVER)
                DrawShip(c, px, SHIP_Y, Array.IndexOf(mOn, false) >= 0 && Array.IndexOf(mOn, false) < maxMissiles);
            else if (deathTimer > 0)
                DrawBurst(c, px, SHIP_Y, (100 - deathTimer) / 3, true);

            for (int k = 0; k < mOn.Length; k++)
                if (mOn[k]) c.Fill((int)mxs[k], (int)mys[k], 1, 5, Pal.Yellow);

            if (popTimer > 0) c.TextC((int)popX, (int)popY - 3, popText, Pal.Cyan);

            DrawTopHud(c, 8, 112, 216);
            // While alive, the ship on screen uses one life, so one fewer icon is shown; after a
            // death Lives is already reduced.
            int icons = Mathf.Min((alive ? Lives - 1 : Lives), 6);
            if (state == S_READY) icons = Mathf.Min(Lives - 1, 6);
            for (int i = 0; i < icons; i++) DrawShipIcon(c, 10 + i * 12, 248);
            // One flag per level, drawn right to left and capped at 12.
            for (int i = 0; i < Mathf.Min(Level, 12); i++) DrawFlag(c, 214 - i * 8, 245);

            if (state == S_READY)
            {
                c.TextC(112, 140, PlayerNumber == 1 ? "PLAYER ONE" : "PLAYER TWO", Pal.Cyan);
                c.TextC(112, 152, "WAVE " + Level, Pal.Yellow);
            }
            if (!alive && deathTimer == 0 && state == S_PLAY && Lives > 0) c.TextC(112, 152, "READY", Pal.Yellow);
            if (state == S_OVER) c.TextC(112, 140, "GAME  OVER", Pal.Red);
        }

        void DrawAlien(Canvas c, Alien a, int frame)
        {
            int x = Mathf.RoundToInt(a.x), y = Mathf.RoundToInt(a.y);
            Color32 body = Body[a.type], wing = Wing[a.type];
            bool up = frame == 0;
            for (int s = 1; s <= 5; s++)
            {
                // Wing columns step outward with a vertical offset of 0, 1, 1, 2, 2, raised or
                // lowered by frame to flap.
                int w = y + (up ? -s / 2 : s / 2) - 1;
                c.Fill(x - 2 - s, w, 1, 3, wing);
                c.Fill(x + 2 + s, w, 1, 3, wing);
            }
            // Flagships get a larger body and three white pixels above it.
            c.Disc(x + 0.5f, y + 0.5f, a.type == 0 ? 4f : 3.3f, body);
            c.Set(x - 1, y - 1, Pal.Black); c.Set(x + 1, y - 1, Pal.Black);
            c.Set(x, y + 2, wing);
            if (a.type == 0) { c.Set(x - 2, y - 5, Pal.White); c.Set(x, y - 6, Pal.White); c.Set(x + 2, y - 5, Pal.White); }
        }

        void DrawShip(Canvas c, float fx, float fy, bool loaded)
        {
            int x = Mathf.RoundToInt(fx), y = Mathf.RoundToInt(fy);
            Color32 hull = Pal.C(0xe8ecff);
            Color32 fin = Pal.C(0xff4a6a);
            Color32 cock = Pal.C(0x45e8ff);
            c.Fill(x - 1, y - 6, 3, 12, hull);
            c.Fill(x - 3, y - 1, 7, 6, hull);
            c.Fill(x - 6, y + 2, 13, 3, fin);
            c.Fill(x - 6, y - 1, 2, 3, fin);
            c.Fill(x + 5, y - 1, 2, 3, fin);
            c.Set(x, y - 3, cock);
            c.Set(x, y - 2, cock);
            // Exhaust flickers every 3 ticks.
            if (Ticks / 3 % 2 == 0) c.Fill(x - 1, y + 6, 3, 1, Pal.Orange);
            if (loaded) c.Fill(x, y - 10, 1, 4, Pal.Yellow);
        }

        void DrawShipIcon(Canvas c, int x, int y)
        {
            c.Fill(x, y - 4, 1, 6, Pal.C(0xe8ecff));
            c.Fill(x - 3, y, 7, 2, Pal.C(0xff4a6a));
        }

        void DrawFlag(Canvas c, int x, int y)
        {
            c.Fill(x, y, 1, 8, Pal.Grey);
            c.Fill(x + 1, y, 4, 3, Pal.Red);
        }

        void DrawBurst(Canvas c, float fx, float fy, int t, bool big = false)
        {
            int x = Mathf.RoundToInt(fx), y = Mathf.RoundToInt(fy);
            // Twelve 2×2 sparks on a ring that grows 0.45 pixels per step, or 0.9 for the ship,
            // and rotates slowly. They turn from white to yellow to red, and a white core shrinks
            // over the first 8 steps.
            float d = t * (big ? 0.9f : 0.45f);
            Color32 col = t < 6 ? Pal.White : t < 14 ? Pal.Yellow : Pal.Red;
            for (int i = 0; i < 12; i++)
            {
                float a = i * Mathf.PI / 6f + t * 0.05f;
                c.Fill(x + (int)(Mathf.Cos(a) * d), y + (int)(Mathf.Sin(a) * d), 2, 2, col);
            }
            if (t < 8) c.Disc(x, y, 3f - t * 0.3f, Pal.White);
        }
    }

    public enum Btn
    {
        Up = 0,
        Left = 1,
        Down = 2,
        Right = 3,
        Fire = 4,
        Gear = 5,
        Brake = 6,
        Start = 7,
        Back = 8,
        /// <summary>
        /// Count is one past the last button value, so it equals the number of buttons.
        /// </summary>
        Count = 9,
    }
}
