/*
 * Runs the whole cabinet from one self-created object: each fixed tick polls the Pad, then drives
 * the running game if there is one, else the settings page or the menu. A non-null players array
 * means a game is running, and turn picks which player's game gets input and is drawn. Each Update
 * draws the current picture into a Canvas sized to it and copies that into a point-filtered
 * texture, which OnGUI scales to the window. The chosen game is remade whenever the cursor moves,
 * so settings and the player count always refer to the highlighted game.
 */
using UnityEngine;

namespace Arcade3000
{
    /// <summary>
    /// The start: boots with no scene, shows the menu of the five games and each game's settings page, runs the
    /// chosen game for one or two players, plays the sound and puts each frame on the screen.
    /// </summary>
    public sealed class Cabinet : MonoBehaviour
    {
        /// <summary>
        /// Index i here must match case i in Create; index 4 and anything past it fall to the
        /// default there.
        /// </summary>
        static readonly string[] Names = { "GOBBLER", "TOUR", "STAR SWARM", "BURROW BUSTER", "APEX RACER" };
        const int MenuW = 224, MenuH = 288;

        /// <summary>
        /// line is the highlighted row of the settings page; playerCount is the menu's choice, 1 or
        /// 2, before Players limits it.
        /// </summary>
        int cursor, playerCount = 1, line;
        /// <summary>A fresh copy of the game under the cursor, for its Id and whether it allows two players.</summary>
        ArcadeGame chosen;
        bool settingsOpen;
        ArcadeGame[] players;
        int turn, overTicks;
        Canvas cv;
        Texture2D tex;

        /// <summary>The game being played, or null in the menu.</summary>
        public ArcadeGame Game => players == null ? null : players[turn];
        /// <summary>
        /// A game that disallows two players gives 1 whatever playerCount holds, so the menu text
        /// and StartGame agree.
        /// </summary>
        int Players => chosen.AllowTwoPlayers ? playerCount : 1;

        [RuntimeInitializeOnLoadMethod]
        static void Boot()
        {
            new GameObject("Arcade3000").AddComponent<Cabinet>();
        }

        void Awake()
        {
            Sfx.Init(gameObject);
            Time.fixedDeltaTime = 1f / 60f;
            // Set before the first tick because Players, SettingsTick and DrawSettings all read
            // chosen.
            chosen = Create(cursor);
        }

        static ArcadeGame Create(int i)
        {
            switch (i)
            {
                case 0: return new MazeGame(0);
                case 1: return new MazeGame(1);
                case 2: return new StarSwarm();
                case 3: return new BurrowBuster();
                default: return new ApexRacer();
            }
        }

        // One tick, 60 a second.
        void FixedUpdate()
        {
            Pad.I.Poll();
            Pad.I.Tick();
            if (Game != null) { GameTick(Pad.I); return; }
            Sfx.SetLoop(null);
            if (settingsOpen) SettingsTick(Pad.I);
            else MenuTick(Pad.I);
        }

        /// <summary>
        /// Gives +1 when only more is pressed, -1 when only less is, and 0 for both or neither;
        /// e.g. Down at cursor 4 gives 5, which MenuTick clamps back to 4.
        /// </summary>
        static int Move(Pad p, Btn less, Btn more) => (p.Pressed(more) ? 1 : 0) - (p.Pressed(less) ? 1 : 0);

        void MenuTick(Pad p)
        {
            int c = Mathf.Clamp(cursor + Move(p, Btn.Up, Btn.Down), 0, Names.Length - 1);
            if (c != cursor) { cursor = c; chosen = Create(c); Sfx.Play("menu"); }
            playerCount = Mathf.Clamp(playerCount + Move(p, Btn.Left, Btn.Right), 1, 2);
            if (p.Pressed(Btn.Fire) || p.Pressed(Btn.Start)) StartGame();
            else if (p.Pressed(Btn.Gear)) { settingsOpen = true; line = 0; }
            else if (p.Pressed(Btn.Back)) Application.Quit();
        }

        void SettingsTick(Pad p)
        {
            var keys = GameSettings.Keys(chosen.Id);
            int l = Mathf.Clamp(line + Move(p, Btn.Up, Btn.Down), 0, keys.Count - 1);
            if (l != line) { line = l; Sfx.Play("menu"); }
            int step = Move(p, Btn.Left, Btn.Right);
            // Each left or right press changes the highlighted setting by one step, -1 or +1.
            if (step != 0) GameSettings.Step(chosen.Id, keys[line], step);
            if (p.Pressed(Btn.Back)) settingsOpen = false;
        }

        void StartGame()
        {
            // Each player gets a separate game from Create, so score, lives and level are never
            // shared.
            players = new ArcadeGame[Players];
            for (int i = 0; i < players.Length; i++)
            {
                players[i] = Create(cursor);
                players[i].PlayerNumber = i + 1;
            }
            // The Other links let DrawTopHud show both players' scores whichever game is drawing.
            if (players.Length == 2) { players[0].Other = players[1]; players[1].Other = players[0]; }
            foreach (var g in players) g.Begin(new GameOptions());
            turn = 0;
            overTicks = 0;
        }

        void GameTick(Pad p)
        {
            // Dropping players makes Game null, so the next tick is back in the menu.
            if (p.Pressed(Btn.Back)) { players = null; return; }
            var g = Game;
            g.Tick(p);
            Sfx.SetLoop(g.LoopSound, g.LoopPitch);
            // A lost life hands the turn to the other player, while that player's game goes on.
            if (g.LifeLostEvent)
            {
                g.LifeLostEvent = false;
                // With two players turn 0 gives 1 and 1 gives 0; with one player next is always 0,
                // so play stays put.
                int next = (turn + 1) % players.Length;
                if (!players[next].GameOver) turn = next;
            }
            foreach (var q in players) if (!q.GameOver) return;
            // With every game over, the last picture stays 3 s before the menu returns.
            if (++overTicks >= 180) players = null;
        }

        // Each frame is drawn at the picture's own size and scaled to the window.
        void Update()
        {
            var g = Game;
            int w = g != null ? g.W : MenuW, h = g != null ? g.H : MenuH;
            // Rebuilt only when the size changes, e.g. from the 224 by 288 menu to a game of
            // another size.
            if (cv == null || cv.W != w || cv.H != h)
            {
                cv = new Canvas(w, h);
                tex = new Texture2D(w, h) { filterMode = FilterMode.Point };
            }
            if (g != null) g.Draw(cv);
            else if (settingsOpen) DrawSettings(cv);
            else DrawMenu(cv);
            // Canvas rows are already bottom-up, so the array goes into the texture as it is.
            tex.SetPixels32(cv.Px);
            tex.Apply();
        }

        void OnGUI()
        {
            if (tex != null) GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), tex, ScaleMode.ScaleToFit);
        }

        void DrawMenu(Canvas c)
        {
            c.Clear(Pal.Black);
            c.TextShadow(MenuW / 2, 40, "ARCADE 3000", Pal.Yellow, 2);
            for (int i = 0; i < Names.Length; i++)
            {
                Color32 col = i == cursor ? Pal.Yellow : Pal.Grey;
                c.TextC(MenuW / 2, 100 + i * 20, Names[i], col);
                // A 4 by 3 marker 10 pixels left of the centred name's first column.
                if (i == cursor) c.Fill(MenuW / 2 - Canvas.TextWidth(Names[i], 1) / 2 - 10, 102 + i * 20, 4, 3, col);
            }
            c.TextC(MenuW / 2, 210, Players == 1 ? "1 PLAYER" : "2 PLAYERS", Pal.Cyan);
            c.TextC(MenuW / 2, 250, "FIRE: PLAY   GEAR: SETTINGS", Pal.Grey);
            c.TextC(MenuW / 2, 262, "BACK: QUIT", Pal.Grey);
        }

        void DrawSettings(Canvas c)
        {
            c.Clear(Pal.Black);
            c.TextC(MenuW / 2, 40, Names[cursor] + " SETTINGS", Pal.Yellow);
            var keys = GameSettings.Keys(chosen.Id);
            for (int i = 0; i < keys.Count; i++)
            {
                Color32 col = i == line ? Pal.Yellow : Pal.Grey;
                c.Text(40, 80 + i * 16, keys[i].ToUpperInvariant(), col);
                c.TextR(184, 80 + i * 16, GameSettings.Value(chosen.Id, keys[i]).ToString(), col);
            }
            c.TextC(MenuW / 2, 262, "BACK: MENU", Pal.Grey);
        }
    }
}
