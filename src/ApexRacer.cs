/*
 * Runs an arcade racing game on a looping track built from fixed-length segments, drawn in
 * pseudo-3D from a camera that follows the car. Tick advances one fixed 1/60 s step through a
 * state machine: qualifying intro, one timed qualifying lap that sets the grid slot and bonus,
 * race countdown, a four-lap race with time extensions, then goal, time-up or game over. Drive
 * moves the player's car and UpdateCars moves the rival cars; both work on shared track distances
 * in which `progress` is the camera and the player's car sits PLAYERZ ahead of it. Lateral
 * positions are measured in road half-widths, so a value past ±1 is off the road. Draw first
 * projects the segments from near to far and caches the screen results on each Seg, then reuses
 * those caches to draw props and cars from far to near, and draws the HUD last.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Arcade3000
{
    /// <summary>
    /// Pseudo-3D racer. Qualify by lap time — the better your lap, the higher on the grid —
    /// then run a four-lap race against a field of cars with the clock running. Two gears,
    /// LO and HI, and the gear button flicks between them.
    /// </summary>
    public sealed class ApexRacer : ArcadeGame
    {
        /// <summary>
        /// SEGL is the world length of one segment. ROADW is the road's half-width in world units,
        /// because the road spans x ± w with w = scale*ROADW*W/2. CAMH is the camera height. DEPTH
        /// is the projection factor and also the near-clip depth.
        /// </summary>
        private const float SEGL = 200f, ROADW = 2000f, CAMH = 1000f, DEPTH = 0.84f;
        private const float CENTRIF = 0.30f;
        /// <summary>
        /// DRAW is the number of segments projected each frame and HZ is the horizon row. The sky
        /// and hill loops in Draw repeat 104 and 103 as literals, so changing HZ also means
        /// changing those literals.
        /// </summary>
        private const int DRAW = 200, LANES = 3, HZ = 104;
        /// <summary>
        /// The player's car sits this far ahead of the camera. Collisions, overtakes and AI
        /// avoidance all use progress + PLAYERZ, while lap counting uses progress itself.
        /// </summary>
        private const float PLAYERZ = 840f;
        /// <summary>
        /// Speed units map linearly onto km/h: 12000 units/s reads as 195 km/h, so 1200 units/s
        /// reads as 19.5 km/h.
        /// </summary>
        private const float MAXSPEED = 12000f;
        private const float CARW = 0.30f;
        // The indicated top speed in km/h.
        private const float TOPKMH = 195f;
        /// <summary>
        /// These use the same units as the gear tables. Multiplying by 90 gives km/h per second, so
        /// coasting loses 13.2 km/h/s and a full brake loses 30 km/h/s.
        /// </summary>
        private const float COAST = -0.14667f, BRAKE = -0.33333f;

        /// <summary>
        /// Built once in the constructor and never changed afterwards; the position of each Seg in
        /// the list equals its `i`.
        /// </summary>
        private readonly List<Seg> segs = new List<Seg>();
        private float trackLen;
        private float progress, playerX, speed;
        private float lapStartProg;
        /// <summary>
        /// A bestLap below zero means no lap has been recorded yet.
        /// </summary>
        private float lapTime, bestLap = -1f, timeLeft, qualTime;
        private int gear;
        private int state;
        // States: 0 quali intro count 1 qual timing 2 qual done 3 race intro count 4 racing
        //         5 goal screen 6 out of time 7 game over
        private const int S_PREPQ = 0, S_QUAL = 1, S_QRESULT = 2, S_PREPR = 3, S_RACE = 4, S_GOAL = 5, S_OUT = 6, S_OVER = 7;
        private int timer;
        private string msg, msg2;
        private int msgT;
        /// <summary>
        /// This is a 1-based grid slot. LapDone sets it to 0 when the qualifying lap is too slow,
        /// which routes the game to game over.
        /// </summary>
        private int gridPos = 8;
        /// <summary>
        /// Counts distance not yet turned into points; each 400 units pays 5 points.
        /// </summary>
        private float segAcc;
        private bool mouseSteering;
        private int crashT, skidCd;
        private bool skidding;
        private int lap;
        private int racePos;
        /// <summary>
        /// Accumulates curve times speed each tick, and the hill layers scroll by this amount to
        /// give parallax.
        /// </summary>
        private float skyOff;

        private readonly List<Car> cars = new List<Car>();
        /// <summary>
        /// One reusable list per segment ahead of the camera; cars are sorted into them so they can
        /// be drawn from far to near.
        /// </summary>
        private readonly List<Car>[] buckets = new List<Car>[DRAW];
        /// <summary>
        /// Fixed seed, so rival lane changes and skid smoke repeat from run to run when the calls
        /// happen in the same order.
        /// </summary>
        private readonly System.Random rnd = new System.Random(99);
        /// <summary>
        /// Height profiles for the two hill layers, in pixels above the horizon, with one full
        /// period across 1024 columns.
        /// </summary>
        private readonly float[] farHills = new float[1024], nearHills = new float[1024];

        private static readonly Color32[] CarCols = {
            Pal.C(0x3A7BFF), Pal.C(0xFFD23A), Pal.C(0x4DFF9A), Pal.C(0xFF7AFF), Pal.C(0xFFFFFF), Pal.C(0xFF9A2E), Pal.C(0x45E8FF), Pal.C(0xA0A0B0)
        };
        private static readonly Color32[] BoardCols =
            { Pal.C(0xFF3B3B), Pal.C(0x3A7BFF), Pal.C(0xFFD23A), Pal.C(0x4DFF9A), Pal.C(0xFF7A2E) };
        /// <summary>
        /// Both arrays are indexed by grid slot minus one. A lap of 61 s first fits the limit of 62
        /// s, which gives slot 3 and a bonus of 1400.
        /// </summary>
        private static readonly int[] QualBonus = { 4000, 2000, 1400, 1000, 800, 600, 400, 200 };
        private static readonly float[] QualLimits = { 58.5f, 60f, 62f, 64f, 66f, 68f, 70f, 73f };

        private static readonly Color32 SkyTop = Pal.C(0x2A5CC8), SkyLow = Pal.C(0xA6D8FF);
        private static readonly Color32[] Grass = { Pal.C(0x2F9E3C), Pal.C(0x278630) };
        private static readonly Color32[] Rumble = { Pal.C(0xF2F2F2), Pal.C(0xD82A2A) };
        private static readonly Color32[] RoadC = { Pal.C(0x6C6C74), Pal.C(0x65656D) };
        private static readonly Color32 Haze = Pal.C(0x9AC8E8);

        public ApexRacer()
        {
            for (int i = 0; i < DRAW; i++) buckets[i] = new List<Car>();
            BuildTrack();
            // Every sine here has a whole-number frequency over 2π, so each profile joins up
            // seamlessly at index 1024. Far hills reach at most 49 px and near hills at most 22
            // px.
            for (int i = 0; i < 1024; i++)
            {
                float t = i / 1024f * Mathf.PI * 2f;
                farHills[i] = 26 + 12 * Mathf.Sin(t * 3) + 7 * Mathf.Sin(t * 7 + 1) + 4 * Mathf.Sin(t * 17 + 2);
                nearHills[i] = 10 + 6 * Mathf.Sin(t * 5 + 0.5f) + 4 * Mathf.Sin(t * 11 + 3) + 2 * Mathf.Sin(t * 29);
            }
        }

        public override string Id => "apex";
        public override int W => 320;
        public override int H => 240;
        public override bool AllowTwoPlayers => false;
        /// <summary>
        /// Only the timed qualifying lap and the race count as in play; intros, result screens and
        /// game over do not.
        /// </summary>
        public override bool InPlay => state == S_QUAL || state == S_RACE;
        public override Vector2 PlayerPos => new Vector2(playerX, progress);
        public override string LoopSound => state == S_OVER ? null : "engine";
        /// <summary>
        /// The low-gear pitch climbs more steeply because low gear tops out near 115 km/h. For
        /// example, 100 km/h in LO gives 0.45 + 100/115*1.25 ≈ 1.54.
        /// </summary>
        public override float LoopPitch => gear == 0 ? 0.45f + SpeedKmh / 115f * 1.25f : 0.55f + SpeedKmh / TOPKMH * 1.3f;
        public override float SpeedKmh => speed / MAXSPEED * TOPKMH;

        private float QualifyTime => 90f + GameSettings.Value(Id, "qualify");
        private float RaceStartTime => 75f + GameSettings.Value(Id, "race");
        /// <summary>
        /// Seconds added after the first and second race laps. Any other lap count adds nothing,
        /// and LapDone treats that as the final lap.
        /// </summary>
        private static float ExtendFor(int lapsDone) { switch (lapsDone) { case 1: return 46; case 2: return 59; default: return 0f; } }

        /// <summary>
        /// Table values times 90 give km/h per second, so below 100 km/h the car gains 41.4 km/h/s.
        /// The gain falls to zero between 114 and 115 km/h and turns strongly negative above that,
        /// which holds low gear near 114 km/h.
        /// </summary>
        private static float LowGearAccel(float k)
        {
            if (k < 100f) return 0.46f;
            if (k < 106f) return 0.13333f;
            if (k < 114f) return 0.03333f;
            if (k < 115f) return 0f;
            if (k < 160f) return -0.74f;
            return -3.33333f;
        }

        /// <summary>
        /// High gear is weak below 80 km/h (18 km/h/s) and strongest from 80 to 125 km/h (51
        /// km/h/s). It stays positive at the top end, so speed climbs until the MAXSPEED clamp.
        /// </summary>
        private static float HighGearAccel(float k)
        {
            if (k < 80f) return 0.2f;
            if (k < 125f) return 0.56667f;
            if (k < 150f) return 0.43333f;
            if (k < 180f) return 0.15333f;
            return 0.04167f;
        }

        /// <summary>
        /// This is added on top of the gear value. In LO below 100 km/h the net is still +0.187, so
        /// the car accelerates off-road and settles around 100 km/h. In HI below 80 km/h the net is
        /// −0.073, so the car cannot build speed on the grass.
        /// </summary>
        private static float OffRoadDrag(float k)
        {
            if (k < 110f) return -0.27333f;
            if (k < 160f) return -0.74f;
            return -3.33333f;
        }

        // --- track ----------------------------------------------------------------------

        private void AddSeg(float curve) { Seg s = new Seg { i = segs.Count, curve = curve }; s.band = (s.i / 3) % 2; segs.Add(s); }
        /// <summary>
        /// Cosine easing that returns a at t=0 and b at t=1, with zero slope at both ends.
        /// </summary>
        private static float Ease(float a, float b, float t) { return a + (b - a) * (-Mathf.Cos(t * Mathf.PI) / 2f + 0.5f); }

        /// <summary>
        /// Eases into the curve, holds it, then eases out. Because t only reaches (n−1)/n, the
        /// enter phase starts at exactly 0 and the leave phase ends one step short of 0.
        /// </summary>
        private void Road(int enter, int hold, int leave, float curve)
        {
            for (int i = 0; i < enter; i++) AddSeg(Ease(0, curve, (float)i / enter));
            for (int i = 0; i < hold; i++) AddSeg(curve);
            for (int i = 0; i < leave; i++) AddSeg(Ease(curve, 0, (float)i / leave));
        }
        private void Straight(int n) { Road(0, n, 0, 0f); }

        /// <summary>
        /// The sections add up to 3180 segments, so a lap is 636000 units, about 53 s at full
        /// speed.
        /// </summary>
        private void BuildTrack()
        {
            Straight(150);
            Road(60, 120, 60, 2.5f);
            Straight(200);
            Road(50, 80, 50, -4f);
            Straight(100);
            Road(40, 60, 40, 5f);
            Straight(250);
            Road(30, 60, 30, -3f);
            Road(30, 60, 30, 3f);
            Straight(300);
            Road(60, 200, 60, -2f);
            Straight(150);
            Road(50, 100, 50, 4.5f);
            Straight(200);
            Road(40, 80, 40, -5f);
            Straight(350);
            trackLen = segs.Count * SEGL;

            // The first three segments are painted as the chequered start/finish line.
            for (int i = 0; i < 3; i++) segs[i].line = true;
            // The `continue` statements give each segment at most one prop from this loop.
            // Priority goes corner sign, then hoarding, then tree. The first 20 segments are left
            // bare.
            for (int i = 20; i < segs.Count; i++)
            {
                Seg s = segs[i];
                // Corner signs go every 12th segment on bends sharper than 1.5, placed at ±1.35 on
                // the side opposite the curve's sign.
                if (Mathf.Abs(s.curve) > 1.5f && i % 12 == 0)
                { s.props.Add(new Prop { kind = 2, off = s.curve > 0 ? -1.35f : 1.35f }); continue; }                      // corner sign
                // Hoardings go every 40th segment. They alternate sides by the parity of i/40 and
                // cycle through the board colours.
                if (i % 40 == 0) { s.props.Add(new Prop { kind = 0, off = (i / 40 % 2 == 0) ? -1.75f : 1.75f, col = BoardCols[(i / 40) % BoardCols.Length] }); continue; }  // hoarding
                // Trees go every 9th segment at a distance of 2.2 to 4.18 from the centre, with
                // the side chosen by the parity of i.
                if (i % 9 == 0) { s.props.Add(new Prop { kind = 1, off = ((i % 2 == 0) ? -1 : 1) * (2.2f + (i * 37) % 100 / 50f) }); continue; }      // trees
            }
            // gantry over the start/finish line
            segs[2].props.Add(new Prop { kind = 3, off = -1.25f });
            segs[2].props.Add(new Prop { kind = 3, off = 1.25f });
        }

        /// <summary>
        /// Wraps any distance, including the negative grid positions, onto the looped track. The
        /// final modulo covers the float case where Mod returns exactly trackLen.
        /// </summary>
        private Seg SegAt(float z) { return segs[(int)(Mod(z, trackLen) / SEGL) % segs.Count]; }
        /// <summary>
        /// Unlike the C# % operator, this always gives a result in [0, b), so Mod(−1060, 636000) =
        /// 634940.
        /// </summary>
        private static float Mod(float a, float b) { float r = a % b; return r < 0 ? r + b : r; }

        // --- session --------------------------------------------------------------------

        public override void Begin(GameOptions o)
        {
            base.Begin(o);
            // The game gets a single life; a crash costs time, not a life.
            Lives = 1;
            Opt.Skidding = GameSettings.Value(Id, "skid") == 1;
            mouseSteering = GameSettings.Value(Id, "mouse") == 1;
            SetupQualify();
        }

        private void SetupQualify()
        {
            // Resets the whole driving state; qualifying always starts from the line in low gear.
            progress = 0; playerX = 0; speed = 0; gear = 0; lap = 0; lapTime = 0; crashT = 0;
            timeLeft = QualifyTime;
            lapStartProg = 0;
            cars.Clear();
            // Six slow rivals are spread around the lap in three lanes. Car 0 starts at 3000 going
            // 6000 units/s (97.5 km/h), and car 5 starts at about 492231 going 8500 units/s.
            for (int i = 0; i < 6; i++)
                cars.Add(new Car { prog = 3000 + i * trackLen / 6.5f, off = ((i % LANES) - 1) * 0.55f, target = ((i % LANES) - 1) * 0.55f,
                    speed = 6000f + i * 500, top = 6000f + i * 500, col = CarCols[(i + 1) % CarCols.Length] });
            foreach (Car c in cars) c.ahead = true; // ahead of the player at the start
            // 180 ticks is a 3 s intro before the timed lap begins.
            state = S_PREPQ; timer = 180;
            Show("PREPARE TO QUALIFY", "", 180);
            Sfx.Play("start", 1f);
        }

        private void SetupRace()
        {
            // Position 1 is on the inside (left); grid goes alternately left-in / right-out.
            cars.Clear();
            // `slot` counts only the rival cars, so top speeds fall by 180 down that order,
            // starting at 11300 (≈183.6 km/h), and skip the player's grid position.
            int slot = 0;
            for (int pos = 1; pos <= 8; pos++)
            {
                // Slots are 500 units apart, with pos 1 at −60 and pos 8 at −3560. Odd positions
                // are on the left (−0.45). The camera stands PLAYERZ behind the player's slot.
                float back = -(60f + (pos - 1) * 500f);
                float side = (pos % 2 == 0) ? 0.45f : -0.45f;
                // The camera is placed PLAYERZ behind the slot, so the player's car itself sits
                // exactly on the slot. For example, grid 3 gives a car at −1060 and a camera at
                // −1900.
                if (pos == gridPos) { progress = back - PLAYERZ; playerX = side; continue; }
                float topSpeed = 11300f - slot * 180f;
                cars.Add(new Car { prog = back, off = side, target = side, speed = 0f, top = topSpeed * Opt.EnemySpeedScale,
                    col = CarCols[slot % CarCols.Length] });
                slot++;
            }
            // Seeds the overtake tracking, so only cars that start ahead can pay the 50-point pass
            // bonus.
            foreach (Car c in cars) c.ahead = c.prog > progress + PLAYERZ;
            speed = 0; gear = 0; lap = 0; lapTime = 0; crashT = 0;
            lapStartProg = 0;
            // In the race, lapStartProg stays 0 while progress starts negative, so the first lap
            // also covers the run from the grid slot to the line.
            timeLeft = RaceStartTime;
            racePos = gridPos;
            // 300 ticks is 5 s. Beeps sound at 180, 120 and 60, and DrawHud shows the lights once
            // the timer reaches 200.
            state = S_PREPR; timer = 300;
            Show("PREPARE TO RACE", "", 120);
        }

        private void Show(string a, string b, int t) { msg = a; msg2 = b; msgT = t; }

        // --- per frame ------------------------------------------------------------------

        public override void Tick(Pad p)
        {
            Ticks++;
            if (msgT > 0) msgT--;
            // The step is fixed, so game speed depends on how often Tick is called rather than on
            // real elapsed time.
            float dt = 1f / 60f;

            switch (state)
            {
                // Rivals already drive during the qualifying intro while the player's car waits on
                // the line.
                case S_PREPQ:
                    if (--timer <= 0) { state = S_QUAL; Sfx.Play("go", 1f); }
                    UpdateCars(dt);
                    break;
                case S_QRESULT:                      // showing result
                    Coast(dt);
                    if (--timer <= 0)
                    {
                        if (gridPos > 0) SetupRace(); else { state = S_OVER; GameOver = true; }
                    }
                    break;
                // Nothing moves during the race countdown; neither Drive nor UpdateCars runs.
                case S_PREPR:                        // race countdown
                    timer--;
                    if (timer == 180 || timer == 120 || timer == 60) Sfx.Play("beep", 1f);
                    if (timer <= 0) { state = S_RACE; Sfx.Play("go", 1f); }
                    break;
                case S_GOAL:
                    Coast(dt);
                    if (--timer <= 0) { state = S_OVER; GameOver = true; }
                    break;
                case S_OUT:
                    Coast(dt);
                    UpdateCars(dt);
                    // The game waits until the car has rolled to a stop, then 120 more ticks,
                    // before game over.
                    if (speed <= 0 && --timer <= 0) { state = S_OVER; GameOver = true; }
                    break;
                case S_OVER:
                    speed = 0;
                    break;
                // This branch handles S_QUAL and S_RACE, the states where the player drives.
                default:
                    Drive(p, dt);
                    UpdateCars(dt);
                    lapTime += dt;
                    timeLeft -= dt;
                    // The clock is checked before the lap, so a lap that would finish on the tick
                    // time runs out does not count.
                    if (timeLeft <= 0) { timeLeft = 0; state = S_OUT; timer = 120; Show("TIME UP", "", 300); break; }
                    if (progress - lapStartProg >= trackLen)
                    {
                        lapStartProg += trackLen;
                        LapDone();
                    }
                    break;
            }
            // The mouse gear click is cleared every tick, even with mouse steering off or the car
            // not driven, so a stale click never shifts later.
            p.MouseGearPressed = false;
        }

        private void LapDone()
        {
            float t = lapTime;
            lapTime = 0;
            // The qualifying lap also counts toward bestLap, which the game-over screen shows.
            if (bestLap < 0 || t < bestLap) bestLap = t;
            if (state == S_QUAL)
            {
                qualTime = t;
                gridPos = 0;
                // Takes the first limit the lap time meets. A time over 73 s leaves gridPos at 0.
                for (int i = 0; i < QualLimits.Length; i++)
                    if (t <= QualLimits[i]) { gridPos = i + 1; break; }
                if (gridPos == 0)
                {
                    state = S_QRESULT; timer = 240; Show("NOT QUALIFIED", "LAP " + t.ToString("0.00") + " S", 240);
                    return;
                }
                int b = QualBonus[gridPos - 1];
                AddScore(b);
                state = S_QRESULT; timer = 240; Show("QUALIFIED  " + Ordinal(gridPos), "BONUS " + b.ToString(), 240);
                Sfx.Play("goal", 1f);
                return;
            }
            lap++;
            if (lap >= 4)
            {
                // The unused race time is paid at 200 points per whole second, so 12.7 s left pays
                // 2400.
                int b = Mathf.FloorToInt(timeLeft) * 200;
                AddScore(b);
                state = S_GOAL; timer = 360; Show("GOAL", "TIME BONUS " + b.ToString(), 360);
                Sfx.Play("goal", 1f);
                return;
            }
            // Lap 1 adds 46 s and lap 2 adds 59 s. After lap 3 the extension is 0, so the
            // final-lap message shows instead.
            float extra = ExtendFor(lap);
            timeLeft += extra;
            if (extra > 0) { Show("EXTENDED PLAY", "LAP " + (lap + 1).ToString() + " OF 4", 150); Sfx.Play("extra", 1f); }
            else Show("FINAL LAP", "", 120);
        }

        private static string Ordinal(int n)
        {
            string s = n.ToString();
            return s + (n == 1 ? "ST" : n == 2 ? "ND" : n == 3 ? "RD" : "TH");
        }

        /// <summary>
        /// Slows the car by 4000 units/s², about 65 km/h per second, with no input. It still
        /// advances progress, so the car rolls on behind result screens.
        /// </summary>
        private void Coast(float dt) { speed = Mathf.Max(0, speed - 4000f * dt); progress += speed * dt; skidding = false; }

        private void Drive(Pad p, float dt)
        {
            // Physics uses the segment under the player's car, not the one under the camera.
            Seg pseg = SegAt(progress + PLAYERZ);
            float spL = speed / MAXSPEED;
            // Lateral movement scales with speed, so steering does nothing at a standstill and
            // moves up to 2 half-widths per second at full speed.
            float dxSpeed = dt * 2 * spL;
            skidding = false;
            // For the 150 ticks after a crash the car is held still. When the count ends it is
            // placed back on the centre line.
            if (crashT > 0)
            {
                crashT--;
                speed = 0;
                if (crashT == 0) playerX = 0;
                return;
            }

            // The gear button shifts. With mouse steering the mouse gear button does the same.
            bool shift = p.Pressed(Btn.Gear) || (mouseSteering && p.MouseGearPressed);
            // XOR toggles gear between 0 (LO) and 1 (HI).
            if (shift) { gear ^= 1; Sfx.Play("shift", 1f); }

            // Steering
            float steer = p.SteerX;
            // The mouse steers only when the pad's own steering is near centre.
            if (mouseSteering && p.MouseMovedRecently && Mathf.Abs(steer) < 0.05f)
                steer = Mathf.Clamp(p.MouseNX * GameSettings.Value(Id, "sens") / 5f, -1f, 1f);
            playerX += dxSpeed * steer;
            // Bends push the car outward at speed² × curve × 0.3. Full steering cancels that only
            // while speed fraction × curve × 0.3 ≤ 1, so on a curve of 5 the limit is about
            // two-thirds of top speed (130 km/h).
            playerX -= dxSpeed * spL * pseg.curve * CENTRIF;

            // Since the speed fraction is at most 1, only bends sharper than 2.2 can cause a skid.
            // A curve of 5 at full speed gives cfug 5, which adds 0.7 half-widths/s of slide and
            // takes about 23 km/h off every second.
            float cfug = Mathf.Abs(pseg.curve) * spL * spL;
            if (Opt.Skidding && cfug > 2.2f)
            {
                skidding = true;
                playerX -= Mathf.Sign(pseg.curve) * dt * 0.25f * (cfug - 2.2f);
                speed -= MAXSPEED * 0.12f * dt;
                if (--skidCd <= 0) { Sfx.Play("skid", 1f); skidCd = 20; }
            }

            // Accelerate / brake
            float gas = p.Throttle, brake = p.BrakeAxis;
            if (mouseSteering && p.MouseMovedRecently)
            {
                if (p.MouseGas) gas = 1.0f;
                if (p.MouseBrake) brake = 1.0f;
            }
            const float expFactor = 61.53846f; // accel multiplier for the per-km/hour tables
            // expFactor equals MAXSPEED/TOPKMH, so a table value times 90 reads directly as km/h
            // gained per second.
            float accel = 0, k = SpeedKmh;
            // The brake takes priority over the throttle when both are held.
            if (brake > 0.1f) accel = BRAKE * 90f * brake;
            else if (gas > 0.1f)
                accel = (gear == 0 ? LowGearAccel(k) : HighGearAccel(k)) * 90f * gas;
            else
                accel = COAST * 90f;

            // Off the road the car is held back.
            bool offRoad = Mathf.Abs(playerX) > 1f;
            if (offRoad)
                accel += OffRoadDrag(k) * 90f;

            speed += accel * expFactor * dt;
            speed = Mathf.Clamp(speed, 0, MAXSPEED);
            // Caps how far the car can wander onto the grass, which keeps it inside the tree
            // line's reach.
            playerX = Mathf.Clamp(playerX, -2.6f, 2.6f);

            // Objects at the kerb
            if (Mathf.Abs(playerX) > 0.9f)
            {
                // A hit above 1200 units (about 19.5 km/h) crashes. A slower one stops the car on
                // the road side of the prop, 0.01 clear of its hit box, so it can drive on. Both
                // return early, so the car does not advance that tick.
                foreach (Prop pr in pseg.props)
                {
                    // Hit widths by prop kind: hoarding 0.7, tree 0.3, sign 0.25, gantry post 0.1.
                    // Only props on the car's own segment are tested.
                    float w = pr.kind == 0 ? 0.7f : pr.kind == 1 ? 0.3f : pr.kind == 2 ? 0.25f : 0.1f;
                    float half = (CARW + w) / 2;
                    // Example: for a tree at 2.5 the half-gap is (0.3+0.3)/2 = 0.3, so any playerX
                    // between 2.2 and 2.8 hits it.
                    if (Mathf.Abs(playerX - pr.off) < half)
                    { if (speed > MAXSPEED * 0.1f) Crash(); else { speed = 0; playerX = pr.off - Mathf.Sign(pr.off) * (half + 0.01f); } return; }
                }
            }

            // Enemy cars
            float myZ = progress + PLAYERZ;
            foreach (Car c in cars)
            {
                float dz = c.prog - myZ;
                // Only cars 0 to 180 units ahead of the player's car count, and only when the
                // player is closing on them within 0.27 laterally.
                if (dz <= 0 || dz >= ROADW * 0.09f) continue;
                if (speed <= c.speed || Mathf.Abs(playerX - c.off) >= 0.27f) continue;
                // A closing speed over 1440 units/s (23.4 km/h) crashes. A gentler bump drops the
                // player to 90% of the rival's speed, so 9000 against 8000 becomes 7200.
                if (speed - c.speed > MAXSPEED * 0.12f) { Crash(); return; }
                speed = c.speed * 0.9f;
            }

            float dist = speed * dt;
            progress += dist;
            segAcc += dist;
            // Pays 5 points per 400 units driven, with the remainder carried over to later ticks.
            while (segAcc >= SEGL * 2) { segAcc -= SEGL * 2; AddScore(5); }
            skyOff += pseg.curve * spL * 0.6f;

            // Counts the cars still ahead of the player's car for the race position, and pays 50
            // points for each car that changed from ahead to behind this tick. A car that passes
            // the player back costs nothing.
            int pos = 0;
            foreach (Car c in cars)
            {
                bool a = c.prog > myZ;
                if (c.ahead && !a) AddScore(50);
                c.ahead = a;
                if (a) pos++;
            }
            racePos = pos + 1;
        }

        private void Crash()
        {
            // 150 ticks is 2.5 s; DrawExplosion counts its animation from this value.
            crashT = 150;
            speed = 0;
            Sfx.Play("boom", 1f);
            Pad.I.Rumble(1f, 0.8f);
        }

        private void UpdateCars(float dt)
        {
            float myZ = progress + PLAYERZ;
            foreach (Car c in cars)
            {
                // Cars climb toward their top speed at 2000 units/s², which matters in the race
                // where they start from rest.
                if ((state == S_RACE || state == S_QUAL || state == S_OUT || state == S_GOAL || state == S_PREPQ || state == S_QRESULT) && c.speed < c.top)
                    c.speed = Mathf.Min(c.top, c.speed + ROADW * dt);
                // On bends sharper than 3.5, cars run at 85% of their speed.
                float slow = Mathf.Abs(SegAt(c.prog).curve) > 3.5f ? 0.85f : 1f;
                c.prog += c.speed * slow * dt;
                // Each car has a 0.4% chance per tick of picking a new lane among −0.55, 0 and
                // 0.55.
                if (rnd.NextDouble() < 0.004) c.target = (rnd.Next(LANES) - 1) * 0.55f;
                // cars close behind move out of the player's lane
                float dz = c.prog - myZ;
                // A car up to 400 units behind the player's car and within 0.4 laterally steers to
                // the lane on the far side of the player.
                if (dz > -400 && dz < ROADW && Mathf.Abs(c.off - playerX) < 0.4f && dz < 0)
                    c.target = playerX > 0 ? -0.55f : 0.55f;
                // Lateral moves are rate-limited to 0.5 half-widths per second, so lane changes
                // glide.
                c.off = Mathf.MoveTowards(c.off, c.target, 0.5f * dt);
            }
        }

        // --- draw -----------------------------------------------------------------------

        public override void Draw(Canvas cv)
        {
            // Sky gradient from top to horizon, one row at a time.
            for (int y = 0; y < HZ; y++)
                cv.HLine(0, W - 1, y, Pal.Lerp(SkyTop, SkyLow, y / 104f));
            // The far hills scroll at half the rate of the near hills to give depth.
            int oa = Mathf.FloorToInt(skyOff * 0.5f), ob = Mathf.FloorToInt(skyOff);
            Color32 ha = Pal.C(0x6A86B8), hb = Pal.C(0x2F7A46);
            for (int x = 0; x < W; x++)
            {
                // The double modulo keeps the index in 0..1023 when the scroll offset is negative.
                int h = (int)farHills[((x + oa) % 1024 + 1024) % 1024];
                cv.VLine(x, HZ - h, 103, ha);
                int h2 = (int)nearHills[((x + ob) % 1024 + 1024) % 1024];
                cv.VLine(x, HZ - h2, 103, hb);
            }
            // Fills everything below the horizon with grass first, so gaps between road segments
            // never show the hills.
            cv.Fill(0, HZ, W, H - HZ, Grass[0]);

            Seg baseSeg = SegAt(progress);
            float basePct = Mod(progress, trackLen), baseX = playerX;
            float x0 = 0f;
            // dx starts at minus the share of the camera segment's curve already travelled, so a
            // bend shifts smoothly as the camera moves through a segment instead of jumping at
            // each boundary.
            float dx = -(baseSeg.curve * (basePct % SEGL / SEGL));
            int maxy = H;
            for (int n = 0; n < DRAW; n++)
            {
                Seg s = segs[(baseSeg.i + n) % segs.Count];
                // Segments past the end of the track get a camera moved back by trackLen. For
                // example, with basePct 635900, segment 0 lands 100 units ahead.
                bool wrapped = s.i < baseSeg.i;
                float cam = basePct - (wrapped ? trackLen : 0f);
                float worldX = baseX * ROADW;
                // Each segment's near edge is offset by the bend accumulated so far and its far
                // edge by one step more; the results are cached on the Seg for the prop and car
                // pass.
                Project(s.i * SEGL, worldX - x0, cam, out s.x1, out s.y1, out s.w1, out s.s1, out s.cz1);
                Project((s.i + 1) * SEGL, worldX - x0 - dx, cam, out s.x2, out s.y2, out s.w2, out s.s2, out _);
                x0 += dx;
                dx += s.curve;
                s.clip = maxy;
                s.vis = false;
                // Skips segments at or behind the near plane, segments whose far edge is not above
                // their near edge, and segments hidden by nearer road.
                if (s.cz1 <= DEPTH || s.y2 >= s.y1 || s.y2 >= maxy) continue;
                s.vis = true;
                // Haze starts 110 segments out and reaches 80% at the far end.
                float fog = Mathf.Clamp01((n - 110) / 90f) * 0.8f;
                DrawSegment(cv, s, maxy, fog);
                // Farther segments are clipped to the top of this one, so road over a crest is cut
                // off correctly.
                maxy = Mathf.CeilToInt(s.y2);
            }

            // Cars, nearest last
            for (int i = 0; i < DRAW; i++) buckets[i].Clear();
            foreach (Car c in cars)
            {
                // Cars are sorted by segment distance from the camera. Cars in the camera's own
                // segment or beyond DRAW are not drawn.
                int idx = (int)(Mod(c.prog, trackLen) / SEGL) % segs.Count;
                int rel = ((idx - baseSeg.i) % segs.Count + segs.Count) % segs.Count;
                if (rel > 0 && rel < DRAW) buckets[rel].Add(c);
            }
            // Draws from far to near so nearer sprites cover farther ones. Props on a segment are
            // drawn before the cars on it.
            for (int n = DRAW - 1; n > 0; n--)
            {
                Seg s = segs[(baseSeg.i + n) % segs.Count];
                if (!s.vis) continue;
                foreach (Prop pr in s.props)
                {
                    // Places the prop at the segment's near edge, shifted by its offset in road
                    // half-widths.
                    float px = s.x1 + s.s1 * pr.off * ROADW * W / 2f;
                    DrawProp(cv, pr, px, s.y1, s.s1, s.clip, Mathf.Sign(s.curve));
                }
                foreach (Car c in buckets[n])
                {
                    // Interpolates between the segment's cached near and far projections by the
                    // car's fractional position within the segment.
                    float t = Mod(c.prog, trackLen) % SEGL / SEGL;
                    float scale = Mathf.Lerp(s.s1, s.s2, t);
                    float cx = Mathf.Lerp(s.x1, s.x2, t) + scale * c.off * ROADW * W / 2f;
                    float cy = Mathf.Lerp(s.y1, s.y2, t);
                    float w = scale * CARW * ROADW * W / 2f;
                    DrawCar(cv, cx, cy, w, c.col, 0f);
                }
            }

            // The player's car
            if (crashT > 0) DrawExplosion(cv, W / 2, H - 22, 150 - crashT);
            else
            {
                // Off-road, the car bounces one pixel every other pair of ticks while it moves.
                int bob = (Mathf.Abs(playerX) > 1f && speed > 0 && (Ticks / 2) % 2 == 0) ? 1 : 0;
                float steerTurn = InPlay ? Mathf.Clamp(Pad.I.SteerX, -1, 1) : 0;
                // The player's car is always drawn at a fixed screen spot; the road moves beneath
                // it.
                DrawCar(cv, W / 2f, H - 4 - bob, 72, Pal.C(0xE02828), steerTurn, true);
                if (skidding)
                    for (int i = 0; i < 4; i++)
                        cv.Disc(W / 2 + (i % 2 == 0 ? -30 : 30) + rnd.Next(-3, 4), H - 8 - rnd.Next(6), 4 + rnd.Next(3), Pal.C(0xD8D8D8));
            }

            DrawHud(cv);
        }

        /// <summary>
        /// Flat-road projection from a camera at height CAMH. At cz = 840 (the player's car) the
        /// scale is 0.001, so y = 104 + 0.001*1000*120 = 224 and the road half-width is 320 px,
        /// wider than the screen.
        /// </summary>
        private void Project(float wz, float camX, float camZ, out float sx, out float sy, out float sw, out float scale, out float cz)
        {
            cz = wz - camZ;
            // Clamping keeps the division away from zero for points at or behind the camera; Draw
            // then rejects those via cz1.
            if (cz < 0.0001f) cz = 0.0001f;
            scale = DEPTH / cz;
            sx = W / 2f + scale * -camX * W / 2f;
            sy = HZ + scale * CAMH * H / 2f;
            sw = scale * ROADW * W / 2f;
        }

        private void DrawSegment(Canvas cv, Seg s, int clip, float fog)
        {
            // Blends each colour toward the haze colour by the segment's fog amount.
            Color32 F(Color32 c) => fog > 0 ? Pal.Lerp(c, Haze, fog) : c;
            int band = s.band;
            Color32 g = F(Grass[band]);
            cv.Trap(s.y1, 0, W, s.y2, 0, W, g, clip);
            // Rumble strips are one sixth of the road half-width, drawn just outside each edge.
            float r1 = s.w1 / 6f, r2 = s.w2 / 6f;
            Color32 rum = F(Rumble[band]);
            cv.Trap(s.y1, s.x1 - s.w1 - r1, s.x1 - s.w1, s.y2, s.x2 - s.w2 - r2, s.x2 - s.w2, rum, clip);
            cv.Trap(s.y1, s.x1 + s.w1, s.x1 + s.w1 + r1, s.y2, s.x2 + s.w2, s.x2 + s.w2 + r2, rum, clip);
            Color32 road = s.line ? F(Pal.C(0xF0F0F0)) : F(RoadC[band]);
            cv.Trap(s.y1, s.x1 - s.w1, s.x1 + s.w1, s.y2, s.x2 - s.w2, s.x2 + s.w2, road, clip);
            if (s.line)
            {
                // Fills alternate eighths of the road, flipped with each segment's parity, so the
                // three start segments form a chequerboard.
                for (int k = 0; k < 8; k++)
                {
                    float a0 = (float)k / 8, a1 = (float)(k + 1) / 8;
                    if (k % 2 != (s.i % 2))
                        cv.Trap(s.y1, s.x1 - s.w1 + 2 * s.w1 * a0, s.x1 - s.w1 + 2 * s.w1 * a1,
                                s.y2, s.x2 - s.w2 + 2 * s.w2 * a0, s.x2 - s.w2 + 2 * s.w2 * a1, F(Pal.C(0x202020)), clip);
                }
            }
            else if (band == 0)
            {
                // With LANES 3, two divider lines sit at thirds of the road width. They are drawn
                // only on band-0 segments, which makes them dashes three segments long.
                float l1 = s.w1 / 32f, l2 = s.w2 / 32f;
                for (int k = 1; k < LANES; k++)
                {
                    float lx1 = s.x1 - s.w1 + 2 * s.w1 * k / LANES, lx2 = s.x2 - s.w2 + 2 * s.w2 * k / LANES;
                    cv.Trap(s.y1, lx1 - l1, lx1 + l1, s.y2, lx2 - l2, lx2 + l2, F(Pal.C(0xE8E8E8)), clip);
                }
            }
        }

        private void DrawProp(Canvas cv, Prop pr, float sx, float sy, float scale, int clip, float curveSign)
        {
            // k converts world units to pixels at this depth; each prop's sizes are given in world
            // units.
            float k = scale * W / 2f;
            switch (pr.kind)
            {
                case 0: // hoarding on a pair of posts
                    {
                    float w = 1400 * k, h = 700 * k, post = 600 * k;
                    // Props narrower than 2 px are skipped.
                    if (w < 2) return;
                    cv.FillF(sx - w * 0.35f, sy - post, Mathf.Max(1, w * 0.05f), post, Pal.C(0x505058));
                    cv.FillF(sx + w * 0.3f, sy - post, Mathf.Max(1, w * 0.05f), post, Pal.C(0x505058));
                    cv.FillF(sx - w / 2, sy - post - h, w, h, Pal.White);
                    cv.FillF(sx - w / 2 + w * 0.05f, sy - post - h + h * 0.15f, w * 0.9f, h * 0.7f, pr.col);
                    cv.FillF(sx - w * 0.3f, sy - post - h * 0.6f, w * 0.6f, h * 0.2f, Pal.White);
                    break;
                }
                case 1: // tree
                    {
                    float w = 700 * k, h = 1500 * k;
                    if (w < 2) return;
                    cv.FillF(sx - w * 0.08f, sy - h * 0.3f, w * 0.16f, h * 0.3f, Pal.C(0x6A3A1A));
                    cv.Trap(sy - h * 0.25f, sx - w / 2, sx + w / 2, sy - h, sx, sx + 1, Pal.C(0x1E6A2C), int.MaxValue);
                    cv.Trap(sy - h * 0.45f, sx - w * 0.35f, sx + w * 0.35f, sy - h, sx, sx + 1, Pal.C(0x2A8A3A), int.MaxValue);
                    break;
                }
                case 2: // warning sign on a post
                    {
                    float w = 500 * k, h = 400 * k, post = 300 * k;
                    if (w < 2) return;
                    cv.FillF(sx - w * 0.04f, sy - post, Mathf.Max(1, w * 0.08f), post, Pal.C(0x505058));
                    cv.FillF(sx - w / 2, sy - post - h, w, h, Pal.Yellow);
                    // chevrons pointing the way the corner goes
                    for (int i = 0; i < 2; i++)
                    {
                        float cx = sx - w / 4 + i * w / 2f;
                        // The chevrons point one way or the other according to the sign of the
                        // segment's curve.
                        float d = curveSign >= 0 ? 1 : -1;
                        cv.Line(Mathf.RoundToInt(cx - d * w * 0.12f), Mathf.RoundToInt(sy - post - h * 0.85f), Mathf.RoundToInt(cx + d * w * 0.12f), Mathf.RoundToInt(sy - post - h * 0.5f), Pal.Black);
                        cv.Line(Mathf.RoundToInt(cx + d * w * 0.12f), Mathf.RoundToInt(sy - post - h * 0.5f), Mathf.RoundToInt(cx - d * w * 0.12f), Mathf.RoundToInt(sy - post - h * 0.15f), Pal.Black);
                    }
                    break;
                }
                case 3: // start gantry post; the left one carries the banner
                    {
                    float w = 150 * k, h = 1800 * k;
                    if (w < 1) return;
                    cv.FillF(sx - w / 2, sy - h, w, h, Pal.C(0xD0D0D8));
                    // Only the left post, with negative offset, draws the 5000-unit banner across
                    // to the right. The START text appears once the banner is wider than 40 px.
                    if (pr.off < 0)
                    {
                        float bw = 5000 * k;
                        cv.FillF(sx, sy - h, bw, Mathf.Max(2, h * 0.12f), Pal.C(0x1A1A24));
                        if (bw > 40) cv.TextC(Mathf.RoundToInt(sx + bw / 2), Mathf.RoundToInt(sy - h + 1), "START", Pal.White, 1);
                    }
                    break;
                }
            }
        }

        private void DrawCar(Canvas cv, float cx, float by, float w, Color32 col, float steer, bool player = false)
        {
            // Cars narrower than 3 px are drawn as a 2×1 dot.
            if (w < 3) { cv.FillF(cx - 1, by - 1, 2, 1, col); return; }
            float h = w * 0.5f;
            Color32 dark = Pal.Lerp(col, Pal.Black, 0.45f);
            // Steering shifts the body, cockpit and wing sideways by growing amounts to suggest a
            // turn. Rival cars pass 0.
            float lean = steer * w * 0.04f;
            cv.FillF(cx - w * 0.5f, by - h * 0.55f, w * 0.22f, h * 0.55f, Pal.C(0x141418));
            cv.FillF(cx + w * 0.28f, by - h * 0.55f, w * 0.22f, h * 0.55f, Pal.C(0x141418));
            cv.FillF(cx - w * 0.3f + lean, by - h * 0.7f, w * 0.6f, h * 0.55f, col);
            cv.FillF(cx - w * 0.2f + lean, by - h * 0.95f, w * 0.4f, h * 0.3f, dark);
            cv.FillF(cx - w * 0.06f + lean * 1.5f, by - h * 1.05f, w * 0.12f, h * 0.2f, player ? Pal.Yellow : Pal.White);
            cv.FillF(cx - w * 0.38f + lean * 2, by - h * 1.15f, w * 0.76f, Mathf.Max(1, h * 0.12f), dark);
            // Tail lights and the exhaust are drawn only when the car is wider than 20 px.
            if (w > 20)
            {
                cv.FillF(cx - w * 0.22f + lean, by - h * 0.35f, w * 0.08f, h * 0.1f, Pal.C(0xFF5050));
                cv.FillF(cx + w * 0.14f + lean, by - h * 0.35f, w * 0.08f, h * 0.1f, Pal.C(0xFF5050));
                cv.FillF(cx - w * 0.06f, by - h * 0.2f, w * 0.12f, h * 0.12f, Pal.C(0x303038));
            }
            if (player && w > 40) cv.FillF(cx - w * 0.04f + lean, by - h * 0.7f, w * 0.08f, h * 0.55f, Pal.White);
        }

        private void DrawExplosion(Canvas cv, int x, int y, int t)
        {
            // The radius grows 0.8 px per tick from 6 and stops at 40 after about 43 ticks. The
            // core colour flickers every 3 ticks.
            float rr = Mathf.Min(40, 6 + t * 0.8f);
            Color32 a = t / 3 % 2 == 0 ? Pal.Yellow : Pal.Orange;
            cv.Disc(x, y, rr, Pal.Red);
            cv.Disc(x, y - rr * 0.2f, rr * 0.7f, a);
            cv.Disc(x, y - rr * 0.3f, rr * 0.35f, Pal.White);
            for (int i = 0; i < 10; i++)
            {
                float ang = i * 0.63f + t * 0.03f;
                float d = rr + 4 + (t % 7);
                cv.Fill(x + (int)(Mathf.Cos(ang) * d), y + (int)(Mathf.Sin(ang) * d * 0.6f), 2, 2, Pal.DarkGrey);
            }
        }

        private static string FmtLap(float t)
        {
            // Minutes, whole seconds and truncated hundredths, so 63.456 s prints as 1'03"45.
            int m = (int)(t / 60), s = (int)(t - m * 60), cs = (int)((t - ((int)t)) * 100);
            return m + "'" + s.ToString("00") + "\"" + cs.ToString("00");
        }

        private void DrawHud(Canvas cv)
        {
            cv.Text(6, 4, "TOP", Pal.Yellow, 1);
            cv.Text(6, 13, HiScore.ToString(), Pal.White, 1);
            cv.TextC(160, 4, "TIME", Pal.Yellow, 1);
            // Shows whole seconds rounded up. During the qualifying intro it shows the full
            // qualifying allowance in place of the running clock.
            int tl = Mathf.CeilToInt(timeLeft);
            if (state == S_PREPQ) tl = Mathf.CeilToInt(QualifyTime);
            // At 10 s or less the digits flash red every 15 ticks.
            cv.TextShadow(160, 13, tl.ToString(), tl <= 10 && Ticks / 15 % 2 == 0 ? Pal.Red : Pal.Yellow, 3);
            cv.TextR(314, 4, "SCORE", Pal.Yellow, 1);
            cv.TextR(314, 13, Score.ToString(), Pal.White, 1);

            // lap time and speed
            cv.Text(6, 26, "LAP", Pal.Yellow, 1);
            cv.Text(30, 26, FmtLap(lapTime), Pal.White, 1);
            cv.TextR(314, 26, "SPEED", Pal.Yellow, 1);
            cv.TextR(314, 35, Mathf.RoundToInt(SpeedKmh).ToString() + " KM", Pal.White, 1);
            HudDrawn = true;

            // gear
            cv.Fill(4, H - 22, 22, 14, Pal.Black);
            cv.Frame(4, H - 22, 22, 14, Pal.Grey);
            cv.TextC(15, H - 18, gear == 0 ? "LO" : "HI", gear == 0 ? Pal.Cyan : Pal.Red, 1);

            // Position and lap show during the race phases, and after time-up only if a race lap
            // was completed. The lap count is capped at 4/4.
            if (state == S_RACE || state == S_PREPR || state == S_GOAL || (state == S_OUT && lap > 0))
            {
                cv.Text(6, 37, "POS " + racePos.ToString(), Pal.White, 1);
                cv.Text(6, 46, "LAP " + Mathf.Min(lap + 1, 4).ToString() + "/4", Pal.White, 1);
            }
            if (state == S_QUAL)
            {
                cv.Text(6, 37, "QUALIFYING", Ticks / 20 % 2 == 0 ? Pal.Cyan : Pal.White, 1);
            }

            // One red light is lit from 200 to 121 ticks, two down to 61, and three after that.
            if (state == S_PREPR && timer <= 200)
            {
                // the starting lights
                int lit = timer > 120 ? 1 : timer > 60 ? 2 : 3;
                cv.Fill(130, 60, 60, 20, Pal.C(0x101018));
                for (int i = 0; i < 3; i++)
                {
                    Color32 c = timer <= 0 ? Pal.Green : i < lit ? Pal.Red : Pal.C(0x401010);
                    cv.Disc(142 + i * 18, 70, 6, c);
                }
            }

            // The box is 34 px tall when there is a second line and 24 px otherwise, and as wide
            // as the longer line plus 16.
            if (msgT > 0 && !string.IsNullOrEmpty(msg))
            {
                int w = Mathf.Max(Canvas.TextWidth(msg, 2), Canvas.TextWidth(msg2 ?? "", 1)) + 16;
                cv.Fill(160 - w / 2, 92, w, msg2 != "" ? 34 : 24, Pal.C(0x101030));
                cv.Frame(160 - w / 2, 92, w, msg2 != "" ? 34 : 24, Pal.Yellow);
                cv.TextC(160, 97, msg, Pal.Yellow, 2);
                if (!string.IsNullOrEmpty(msg2)) cv.TextC(160, 114, msg2, Pal.White, 1);
            }
            if (state == S_OVER)
            {
                cv.Fill(100, 92, 120, 24, Pal.C(0x101030));
                cv.TextC(160, 97, "GAME OVER", Pal.Red, 2);
                // Only shown once a lap has been timed, since bestLap starts at −1.
                if (bestLap > 0) cv.TextC(160, 122, "BEST LAP " + FmtLap(bestLap), Pal.White, 1);
            }
        }

        /// <summary>
        /// Holds the fixed track data (index, curve, colour band, start-line flag, props) plus
        /// per-frame projection results. Draw writes the near edge (x1, y1, w1, s1), far edge (x2,
        /// y2, w2, s2), near depth, clip row and visibility, then reads them back when placing
        /// props and cars.
        /// </summary>
        private sealed class Seg
        {
            public int i; public float curve; public int band; public bool line;
            public float x1, y1, w1, s1, x2, y2, w2, s2, cz1;
            public int clip; public bool vis;
            public List<Prop> props = new List<Prop>();
        }
        /// <summary>
        /// `kind` selects hoarding 0, tree 1, sign 2 or gantry post 3. `off` is the lateral
        /// position in road half-widths, and `col` is used only by hoardings.
        /// </summary>
        private struct Prop { public int kind; public float off; public Color32 col; }
        /// <summary>
        /// A rival car: `prog` is its unwrapped track distance and `off` its lateral position,
        /// easing toward `target`. `ahead` records whether it was in front of the player's car at
        /// the last check, which is used to detect overtakes.
        /// </summary>
        private sealed class Car
        {
            public float prog, off, target, speed, top;
            public Color32 col;
            public bool ahead;
        }
    }
}
