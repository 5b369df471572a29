/*
 * Runs the game page as a Silverlight user control. A 14 ms storyboard restarts itself to give a
 * tick loop. Each tick steps the music fades and help bubbles, updates every visible GameVisual on
 * GameBoard, counts down three drop-ship spawners, and refreshes the score, level and Moon damage
 * bar. Drop ships drop junk, and the player's bat can reflect that junk back up into the ships.
 * Finished visuals raise RemoveElement, which parks them in per-type spare pools so the Create
 * methods can reuse them. Planet Died events set off explosions, bonuses and, for the Moon, game
 * over. Highscores and plays are exchanged with a web service through Liquid Comms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Net.NetworkInformation;
using System.Windows.Browser;
using System.Xml;
using System.IO;
using SpaceAce.Components;

namespace SpaceAce
{
    public partial class MainPage : UserControl
    {
        /// <summary>
        /// Rebuilt from scratch by EndGetHighscores on every service response, then drawn by
        /// DrawHighscoreTable.
        /// </summary>
        private List<Highscore> _highscores = new List<Highscore>();
        /// <summary>
        /// Pointer position from the previous MouseMove during play, in page coordinates; the next
        /// move's delta is taken against it.
        /// </summary>
        private Point _lastMouse = new Point();
        /// <summary>
        /// Delta between the last two mouse moves. Junk_CanElementMove lets the bat catch junk only
        /// when its Y is zero or negative (pointer not moving down), and uses it to set the
        /// reflected junk's speed.
        /// </summary>
        private Point _lastMouseTravel = new Point();
        /// <summary>
        /// Counts drop ships returned to the pool in visual_RemoveElement, not ships spawned; every
        /// fourth one raises the level.
        /// </summary>
        private int _shipsCreated;
        /// <summary>
        /// Ships the reflected junk is hit-tested against; a ship is taken out of this list when it
        /// dies.
        /// </summary>
        private List<DropShip> _dropships;
        private Player _player;
        /// <summary>
        /// Each spawner flips its own flag after every spawn, so ships of one type alternate
        /// between the two entry paths in CreateDropShip.
        /// </summary>
        private bool _nextDropShipDirectionRight = true;
        private bool _nextDropShipRocketDirectionRight = true;
        private bool _nextDropShipAlienDirectionRight = true;
        private Stars _stars;
        private Planet _moon;
        private Planet _earth;
        private Planet _sun;
        /// <summary>
        /// Starts as Playing so UpdateMusic leaves the front-screen music alone until Setup
        /// switches it to FadingOut.
        /// </summary>
        private MusicState _frontMusicState = MusicState.Playing;
        /// <summary>
        /// Tick countdowns for the three spawners; Setup seeds them and Update resets each one to
        /// at least 100 after it fires.
        /// </summary>
        private int _ticksTillNextDropShip;
        private int _ticksTillNextRocketDropShip;
        private int _ticksTillNextAlienDropShip;
        private bool _inGame;
        /// <summary>
        /// Set when the Moon dies. It stops junk drops, bat catches, level increases and mouse
        /// tracking.
        /// </summary>
        private bool _isGameOver;
        /// <summary>
        /// Ticks left before the game-over panel is shown; zero means no countdown is running.
        /// </summary>
        private int _gameOverTimeout;
        private Highscores highscoresTable;
        /// <summary>
        /// The tick timer starts here, before any game exists; Update does only music and
        /// help-bubble work until Setup sets _inGame.
        /// </summary>
        public MainPage()
        {
            InitializeComponent();

            LoadHighscores();

            // An empty storyboard works as a timer. Completed fires after about 14 ms and Update
            // restarts it, giving roughly 70 ticks per second.
            this._timer = new Storyboard { Duration = TimeSpan.FromMilliseconds(14) };
            this._timer.Completed += this.Update;
            this._timer.Begin();

            this.GameCanvas.MouseMove += new MouseEventHandler(MainPage_MouseMove);
            this.GameCanvas.MouseEnter += new MouseEventHandler(GameCanvas_MouseEnter);
            this.GameCanvas.MouseLeave += new MouseEventHandler(GameCanvas_MouseLeave);

            // A non-empty "un" application resource becomes the username; otherwise whatever
            // Common.Username already holds decides between that name and "Guest".
            if (Application.Current.Resources.Contains("un") && Application.Current.Resources["un"].ToString().Length > 0)
            {
                Common.Username = Application.Current.Resources["un"].ToString();
            }

            if (Common.Username.Length > 0)
            {
                userLogin.Text = Common.Username;
            }
            else
            {
                userLogin.Text = "Guest";
            }

            // Both music elements share one MediaEnded handler, which replays whichever element
            // sent the event, so both loop.
            ElementGameMusic.Source = new Uri(Common.MusicWebsiteURL + "music/AS10-NapaAftermath-Hollis.mp3", UriKind.Absolute);
            ElementGameMusic.MediaEnded += new RoutedEventHandler(ElementGameMusic_MediaEnded);

            ElementFrontMusic.Source = new Uri(Common.MusicWebsiteURL + "music/D146-DogsOfWar-Marlowe.mp3", UriKind.Absolute);
            ElementFrontMusic.MediaEnded += new RoutedEventHandler(ElementGameMusic_MediaEnded);
            // The front-screen music starts once its media has opened, not at construction.
            ElementFrontMusic.MediaOpened += new RoutedEventHandler(ElementFrontMusic_MediaOpened);

            // The flag is read before it is written, so IsFirstPlay is true only when no FirstPlay
            // value was stored yet.
            Common.IsFirstPlay = StorageHandler.Get(StorageHandler.FirstPlay) == null;
            StorageHandler.Set(StorageHandler.FirstPlay, false);

            // An instance ID is generated once and stored, then read back on this and later runs,
            // so it stays the same across plays.
            if (StorageHandler.Get(StorageHandler.InstanceIDName) == null)
            {
                StorageHandler.Set(StorageHandler.InstanceIDName, Guid.NewGuid().ToString());
            }

            if (StorageHandler.Get(StorageHandler.InstanceIDName) != null)
            {
                Common.InstanceID = StorageHandler.Get(StorageHandler.InstanceIDName).ToString();
            }

            // Captures the volume from the markup before any fade changes it; fade-ins stop at
            // this value and the front music is restored to it.
            _defaultVolume = ElementGameMusic.Volume;

            _inGame = false;

            // Chains the intro logos: Ready fades in and then out, Go is shown and fades in and
            // then out, and only after that does the first help bubble appear.
            FadeReadyIn.Completed += new EventHandler(FadeReadyIn_Completed);
            FadeReadyOut.Completed += new EventHandler(FadeReadyOut_Completed);
            FadeGoIn.Completed += new EventHandler(FadeGoIn_Completed);
            FadeGoOut.Completed += new EventHandler(FadeGoOut_Completed);
        }

        void FadeGoOut_Completed(object sender, EventArgs e)
        {
            LogoGo.Visibility = Visibility.Collapsed;
            ShowFirstHelpBubble();
        }

        void FadeGoIn_Completed(object sender, EventArgs e)
        {
            FadeGoOut.Begin();
        }

        /// <summary>
        /// Go is made visible at opacity 0 so FadeGoIn starts from fully transparent.
        /// </summary>
        void FadeReadyOut_Completed(object sender, EventArgs e)
        {
            LogoReady.Visibility = Visibility.Collapsed;

            LogoGo.Visibility = Visibility.Visible;
            LogoGo.Opacity = 0;

            FadeGoIn.Begin();
        }

        void FadeReadyIn_Completed(object sender, EventArgs e)
        {
            FadeReadyOut.Begin();
        }

        /// <summary>
        /// Which fade UpdateMusic applies to the in-game music; Setup sets FadingIn and the
        /// game-over countdown sets FadingOut.
        /// </summary>
        private MusicState _gameMusicState;
        /// <summary>
        /// Ticks left in the game-music fade-out; the element is stopped when it reaches 0.
        /// </summary>
        private int _fadeoutTimer;
        private int _gameMusicFadeinTimer;
        private int _frontMusicFadeoutTimer;
        /// <summary>
        /// Target volume for fade-ins and the volume the front music is reset to on return to the
        /// front screen.
        /// </summary>
        private double _defaultVolume;
        /// <summary>
        /// Called once per tick; fades are linear at 0.01 volume per tick. For a fade-in from 0
        /// with a default of 0.5, the volume is clamped at 0.5 after 50 ticks, but the state stays
        /// FadingIn until the 100-tick timer runs out. Fade-outs lower the volume by 0.01 each tick
        /// and call Stop when their timer ends: 100 ticks for game music, 50 for front music.
        /// </summary>
        private void UpdateMusic()
        {
            // With music off, fade states and timers are frozen rather than finished, and resume
            // if music is enabled again.
            if (!Common.IsMusicEnabled)
            {
                return;
            }

            if (_gameMusicState == MusicState.FadingOut)
            {
                _fadeoutTimer--;

                if (_fadeoutTimer <= 0)
                {
                    _fadeoutTimer = 0;
                    _gameMusicState = MusicState.Stopped;
                    ElementGameMusic.Stop();
                }
                else
                {
                    ElementGameMusic.Volume -= 0.010;
                }
            }
            else if (_gameMusicState == MusicState.FadingIn)
            {
                _gameMusicFadeinTimer--;

                if (_gameMusicFadeinTimer <= 0)
                {
                    _gameMusicFadeinTimer = 0;
                    _gameMusicState = MusicState.Playing;
                }
                else
                {
                    ElementGameMusic.Volume += 0.010;
                    if (ElementGameMusic.Volume >= _defaultVolume)
                    {
                        ElementGameMusic.Volume = _defaultVolume;
                    }
                }
            }

            if (_frontMusicState == MusicState.FadingOut)
            {
                _frontMusicFadeoutTimer--;

                if (_frontMusicFadeoutTimer <= 0)
                {
                    _frontMusicFadeoutTimer = 0;
                    _frontMusicState = MusicState.Stopped;
                    ElementFrontMusic.Stop();
                }
                else
                {
                    ElementFrontMusic.Volume -= 0.010;
                }
            }
        }

        /// <summary>
        /// Replays the sender rather than a fixed element, which lets ElementFrontMusic share this
        /// handler.
        /// </summary>
        private void ElementGameMusic_MediaEnded(object sender, RoutedEventArgs e)
        {
            Common.PlayMusic((MediaElement)sender);
        }
        private void ElementFrontMusic_MediaOpened(object sender, RoutedEventArgs e)
        {
            Common.PlayMusic(ElementFrontMusic);
        }

        /// <summary>
        /// Leaving the canvas pauses only a live, unfinished game; Update returns early while
        /// Common.IsPaused is set.
        /// </summary>
        private void GameCanvas_MouseLeave(object sender, MouseEventArgs e)
        {
            if (!_isGameOver && _inGame)
            {
                Common.SetPausedState(true);
            }
        }

        private void GameCanvas_MouseEnter(object sender, MouseEventArgs e)
        {
            if (!_isGameOver && _inGame)
            {
                Common.SetPausedState(false);
            }
        }

        /// <summary>
        /// Spare junk keyed by JunkType: shuttle junk 1–33, saucer junk 101–106, rocket junk
        /// 201–205.
        /// </summary>
        private Dictionary<int, List<Junk>> _junkSpares = new Dictionary<int, List<Junk>>();
        /// <summary>
        /// Spare explosions by type; Normal ones come back through exp_RemoveElement, Earth and Sun
        /// ones through visual_RemoveElement.
        /// </summary>
        private Dictionary<ExplosionType, List<Explosion>> _explosionsSpares = new Dictionary<ExplosionType, List<Explosion>>();
        private Dictionary<DropShipType, List<DropShip>> _dropshipSpares = new Dictionary<DropShipType, List<DropShip>>();
        private List<Bonus> _bonusSpares = new List<Bonus>();
        /// <summary>
        /// Resets everything for a new game. The board is cleared and the pools are replaced, so no
        /// visual from an earlier game is reused. The Earth and Sun must exist before any drop ship
        /// spawns, because CreateDropShip places ships at their centres. The game music fades in
        /// over 100 ticks while the front music fades out over 50.
        /// </summary>
        private void Setup()
        {
            Common.LevelNo = 1;
            RecordGamePlay();

            GameBoard.Children.Clear();

            this._junkSpares = new Dictionary<int, List<Junk>>();
            this._explosionsSpares = new Dictionary<ExplosionType, List<Explosion>>();
            this._dropshipSpares = new Dictionary<DropShipType, List<DropShip>>();
            this._bonusSpares = new List<Bonus>();

            this._explosionsSpares.Add(ExplosionType.Normal, new List<Explosion>());
            this._explosionsSpares.Add(ExplosionType.Earth, new List<Explosion>());
            this._explosionsSpares.Add(ExplosionType.Sun, new List<Explosion>());

            this._dropshipSpares.Add(DropShipType.Rocket, new List<DropShip>());
            this._dropshipSpares.Add(DropShipType.Saucer, new List<DropShip>());
            this._dropshipSpares.Add(DropShipType.Shuttle, new List<DropShip>());

            // Creates keys 0–299 so every JunkType CreateJunk can produce (at most 33, 106 or 205)
            // already has a list.
            for (int i = 0; i < 300; i++)
            {
                _junkSpares.Add(i, new List<Junk>());
            }

            this._shipsCreated = 0;

            this._dropships = new List<DropShip>();
            this._player = null;

            this._lastMouse = new Point();
            this._lastMouseTravel = new Point();

            // The first shuttle spawns after 250 ticks (about 3.5 s), the first rocket countdown
            // is 350 and the first saucer comes after 500.
            this._ticksTillNextDropShip = 250;
            this._ticksTillNextRocketDropShip = 350;
            this._ticksTillNextAlienDropShip = 500;

            this._nextDropShipDirectionRight = true;
            this._nextDropShipRocketDirectionRight = true;
            this._nextDropShipAlienDirectionRight = true;

            this._isGameOver = false;
            this._gameOverTimeout = 0;
            _inGame = true;

            CreateStarField();
            CreateEarth();
            CreateSun();
            CreateMoon();
            CreatePlayer();

            ElementGameMusic.Volume = 0.0;
            _gameMusicState = MusicState.FadingIn;
            _gameMusicFadeinTimer = 100;
            Common.PlayMusic(ElementGameMusic);

            _frontMusicFadeoutTimer = 50;
            _frontMusicState = MusicState.FadingOut;

            LogoReady.Visibility = Visibility.Visible;
            LogoReady.Opacity = 0;
            LogoGo.Visibility = Visibility.Collapsed;
            LogoGo.Opacity = 0;
            FadeReadyIn.Begin();
        }

        private void CreateStarField()
        {
            this._stars = new Stars("images/stars");
            // The star field is offset 150 px up and left of the board origin.
            this._stars.x = -150;
            this._stars.y = -150;
            this.GameBoard.Children.Add(this._stars);
        }

        /// <summary>
        /// The Moon is the body the player defends. Its Died event ends the game, and its Value of
        /// 0 means it yields no bonus.
        /// </summary>
        private void CreateMoon()
        {
            this._moon = new Planet("images/Moon");
            this._moon.x = 10;
            this._moon.y = 350;
            this._moon.Defense = 2.0;
            this._moon.Value = 0;
            this._moon.Died += new GameVisualEventHandler(planet_Died);
            this.GameBoard.Children.Add(this._moon);
            this._moon.AddImage("images/Moon_2.png", false);
        }

        /// <summary>
        /// Earth and Sun each carry a Value of 100000, paid out through CreateBonus when they are
        /// destroyed.
        /// </summary>
        private void CreateEarth()
        {
            this._earth = new Planet("images/Earth");
            this._earth.x = 400;
            this._earth.y = 50;
            this._earth.Defense = 0.25;
            this._earth.Value = 100000;
            this._earth.Died += new GameVisualEventHandler(planet_Died);
            this.GameBoard.Children.Add(this._earth);
            this._earth.AddImage("images/Earth_2.png", false);
            this._earth.SetHealthBar(180.0);
        }

        private void CreateSun()
        {
            this._sun = new Planet("images/Sun");
            this._sun.x = 100;
            this._sun.y = 100;
            this._sun.Defense = 0.15;
            this._sun.Value = 100000;
            this._sun.Died += new GameVisualEventHandler(planet_Died);
            this._sun.AutoRotate = -0.025;

            this.GameBoard.Children.Add(this._sun);
            this._sun.AddImage("images/Sun_2.png", false);
            this._sun.SetHealthBar(165.0);
        }

        /// <summary>
        /// For the Sun or Earth, plays a large explosion near the centre, awards the planet's Value
        /// at 2× text scale for 90 ticks, swaps in the wrecked image and hides the health bar; the
        /// Sun also switches to a faster spin in the opposite direction. For the Moon, it removes
        /// the Moon from the board and starts the 100-tick game-over countdown that Update runs.
        /// </summary>
        private void planet_Died(object sender, GameVisualEventArgs e)
        {
            Planet planet = (Planet)sender;

            if (planet == this._sun)
            {
                CreateBigExplosion(planet, planet.x + (planet.Width * 0.5) - 40, planet.y + (planet.Height * 0.5) - 50, 1.2);
                CreateBonus(planet, planet.Value, 2.0, 90);

                this._sun.RemoveImage(0);
                this._sun.AddImage("images/Sun_3.png", true, Visibility.Visible);
                this._sun.HideHealth();
                this._sun.AutoRotate = 0.25;
            }
            else if (planet == this._earth)
            {
                CreateBigExplosion(planet, planet.x + (planet.Width * 0.5) - 40, planet.y + (planet.Height * 0.5) - 50, 1.2);
                CreateBonus(planet, planet.Value, 2.0, 90);

                this._earth.RemoveImage(0);
                this._earth.AddImage("images/Earth_3.png", true, Visibility.Visible);
                this._earth.HideHealth();
            }
            else if (planet == this._moon)
            {
                CreateMoonExplosion(planet, planet.x + (planet.Width * 0.5) - 40, planet.y + (planet.Height * 0.5) - 50, 1.2);
                this.GameBoard.Children.Remove(planet);

                this._isGameOver = true;
                this._gameOverTimeout = 100;
            }
        }

        /// <summary>
        /// Five rows of 8, 10, 13, 14 and 14 explosions spaced 40 px apart, with the rows shifting
        /// left as they go down.
        /// </summary>
        private void CreateMoonExplosion(GameVisual destructable, double x, double y, double scale)
        {
            this.CreateExplosionLine(x - 150, y - 80, scale, 8, 40);
            this.CreateExplosionLine(x - 180, y - 50, scale, 10, 40);
            this.CreateExplosionLine(x - 210, y - 20, scale, 13, 40);
            this.CreateExplosionLine(x - 240, y + 10, scale, 14, 40);
            this.CreateExplosionLine(x - 240, y + 40, scale, 14, 40);
        }

        /// <summary>
        /// Seven rows of 2, 4, 6, 6, 6, 4 and 2 explosions (30 in all) at 30 px spacing. Each row
        /// starts further left the longer it is, so every row is centred on x − 15 and together
        /// they form a diamond; the 6-row, for example, spans x − 90 to x + 60.
        /// </summary>
        private void CreateBigExplosion(GameVisual destructable, double x, double y, double scale)
        {
            this.PlaySound("exp1.mp3");
            this.PlaySound("exp2.mp3");
            this.PlaySound("exp3.mp3");

            this.CreateExplosionLine(x - 30, y - 90, scale, 2, 30);
            this.CreateExplosionLine(x - 60, y - 60, scale, 4, 30);
            this.CreateExplosionLine(x - 90, y - 30, scale, 6, 30);
            this.CreateExplosionLine(x - 90, y - 0, scale, 6, 30);
            this.CreateExplosionLine(x - 90, y + 30, scale, 6, 30);
            this.CreateExplosionLine(x - 60, y + 60, scale, 4, 30);
            this.CreateExplosionLine(x - 30, y + 90, scale, 2, 30);
        }

        /// <summary>
        /// Places count explosions step apart along x. Each gets a vertical jitter of 10–14 px, a
        /// random start delay of 0–14 ticks, and a scale of scale plus a random amount from 0 up to
        /// 1.
        /// </summary>
        private void CreateExplosionLine(double x, double y, double scale, int count, double step)
        {
            for (int i = 0; i < count; i++)
            {
                this.CreateExplosion(x, y + (10 + (Common.Random.Next(5))), Common.Random.Next(15), scale + Common.Random.NextDouble());
                x += step;
            }
        }

        /// <summary>
        /// Takes a Normal explosion from the pool if one exists. Otherwise it creates one,
        /// subscribes it and adds it to the board once. Pooled explosions are already on the board
        /// and already subscribed, so only position, scale and delay are set again.
        /// </summary>
        private Explosion CreateExplosion(double x, double y, int wait, double scale)
        {
            Explosion exp = null;

            if(_explosionsSpares[ExplosionType.Normal].Count > 0)
            {
                exp = _explosionsSpares[ExplosionType.Normal][0];
                exp.Recycle();
                this._explosionsSpares[ExplosionType.Normal].RemoveAt(0);
            }
            else
            {
                exp = new Explosion("images/exp", 16, 2);
                exp.RemoveElement += new GameVisualEventHandler(exp_RemoveElement);
                exp.z = 20;
                this.GameBoard.Children.Add(exp);
            }

            exp.Type = ExplosionType.Normal;
            exp.x = x;
            exp.y = y;
            exp.ScaleTransform.ScaleX = scale;
            exp.ScaleTransform.ScaleY = scale;
            exp.Wait = wait;

            return exp;
        }

        /// <summary>
        /// Returns a finished Normal explosion to its pool, hidden until CreateExplosion reuses it.
        /// </summary>
        private void exp_RemoveElement(object sender, GameVisualEventArgs e)
        {
            Explosion exp = (Explosion)sender;
            exp.Visibility = Visibility.Collapsed;
            this._explosionsSpares[ExplosionType.Normal].Add(exp);
        }

        /// <summary>
        /// Centres the 64 px bat on the pointer and clamps it to x between 0 and width − 64, and y
        /// between height − 350 and height − 32. For example, a pointer at x = 10 gives −22, which
        /// is clamped to 0. Outside a live game the bat is hidden instead.
        /// </summary>
        private void MainPage_MouseMove(object sender, MouseEventArgs e)
        {
            Point pos = e.GetPosition(this);

            if (_inGame && !_isGameOver)
            {
                this._lastMouseTravel = new Point(pos.X - this._lastMouse.X, pos.Y - this._lastMouse.Y);
                this._lastMouse = pos;

                this._player.x = pos.X - 32;
                this._player.y = pos.Y;

                if (this._player.x < 0)
                {
                    this._player.x = 0;
                }

                if (this._player.x > (GameBoard.Width - 64))
                {
                    this._player.x = (GameBoard.Width - 64);
                }

                if (this._player.y > (GameBoard.Height - 32))
                {
                    this._player.y = (GameBoard.Height - 32);
                }

                if (this._player.y < (GameBoard.Height - 350))
                {
                    this._player.y = (GameBoard.Height - 350);
                }
            }
            else if (this._player != null)
            {
                this._player.Visibility = Visibility.Collapsed;
            }
        }

        private void CreatePlayer()
        {
            this._player = new Player("images/Player1", 1);
            this._player.x = 295;
            this._player.y = 400;
            this._player.z = 10;
            this.GameBoard.Children.Add(this._player);
            // The flare is set up on GameBoard after the player has been added to it.
            this._player.SetupFlare(this.GameBoard);
        }

        /// <summary>
        /// Returns a number from 1 to top inclusive, because Random.Next(top) yields 0 to top − 1.
        /// </summary>
        private int GetJunkNo(int top)
        {
            return Common.Random.Next(top) + 1;
        }

        /// <summary>
        /// Drops one piece of junk from a ship unless the ship is within 32 px of either board
        /// edge. The sprite pool is picked by ship type, and the JunkType key records both type and
        /// sprite. Junk is worth its sprite number times 20 points and starts falling straight down
        /// at speed 2.
        /// </summary>
        private void CreateJunk(DropShip parent)
        {
            if (parent.x < 32 || parent.x > GameBoard.Width - (parent.Width + 32))
            {
                return;
            }

            int i = 0;
            Junk j = null;
            bool isnew = false;
            int junkType = 0;

            switch (parent.Type)
            {
                case DropShipType.Saucer:
                    {
                        // Frame counts for the six saucer junk sprites, in sprite-number order.
                        int frames = 1;
                        i = GetJunkNo(6);
                        switch (i)
                        {
                            case 1:
                                frames = 2;
                                break;
                            case 2:
                                frames = 2;
                                break;
                            case 3:
                                frames = 1;
                                break;
                            case 4:
                                frames = 3;
                                break;
                            case 5:
                                frames = 2;
                                break;
                            case 6:
                                frames = 1;
                                break;
                        }

                        junkType = 100 + i;

                        if (_junkSpares[junkType].Count > 0)
                        {
                            j = _junkSpares[junkType][0];
                            _junkSpares[junkType].RemoveAt(0);
                            j.Recycle();
                        }
                        else
                        {
                            j = new Junk("images/JunkB" + i.ToString(), frames);
                            isnew = true;
                        }
                        break;
                    }
                case DropShipType.Rocket:
                    i = GetJunkNo(5);
                    junkType = 200 + i;

                    if (_junkSpares[junkType].Count > 0)
                    {
                        j = _junkSpares[junkType][0];
                        _junkSpares[junkType].RemoveAt(0);
                        j.Recycle();
                    }
                    else
                    {
                        j = new Junk("images/JunkC" + i.ToString(), 4);
                        isnew = true;
                    }
                    break;

                case DropShipType.Shuttle:
                    {
                        // Shuttles unlock one more junk sprite every 16 levels, capped at 10
                        // extra. At level 40, 40 >> 4 = 2, so sprites 1–25 are possible and the
                        // highest is worth 500.
                        int jnk = Common.LevelNo >> 4;
                        if (jnk > 10)
                        {
                            jnk = 10;
                        }

                        i = GetJunkNo(23 + jnk);
                        junkType = i;

                        if (_junkSpares[junkType].Count > 0)
                        {
                            j = _junkSpares[junkType][0];
                            _junkSpares[junkType].RemoveAt(0);
                            j.Recycle();
                        }
                        else
                        {
                            j = new Junk("images/Junk" + i.ToString(), 1);
                            isnew = true;
                        }
                        break;
                    }
            }

            // Index comes from a shared counter; Junk_CanElementMove uses its low two bits to
            // spread ship hit tests across ticks.
            j.Index = Common.NextUnitIndex;
            j.y = parent.y;
            j.x = parent.x + (parent.Width * 0.5);
            j.z = 5;
            j.Value = i * 20;

            j.Direction = new Point(0, 1);
            j.Speed = new Point(2.0, 2.0);
            j.JunkType = junkType;

            // Only new junk is subscribed and added; pooled junk is already a board child with its
            // handlers attached, so subscribing again would run each handler twice.
            if (isnew)
            {
                j.CanElementMove += new GameVisualEventHandler(Junk_CanElementMove);
                j.RemoveElement += new GameVisualEventHandler(visual_RemoveElement);
                this.GameBoard.Children.Add(j);
            }
        }

        /// <summary>
        /// Spawns or reuses a ship of the given type. Speed factor is 1 + 0.02 × level, plus 0.5
        /// for rockets and saucers; drop time is 90 − level with a floor of 10. At level 5, a
        /// shuttle gets speed 1.1, a saucer 1.6, and both get drop time 85. Shuttles and rockets
        /// spawn near Earth's centre and saucers near the Sun's.
        /// </summary>
        private void CreateDropShip(DropShipType type, bool right)
        {
            DropShip w = null;
            double speedMod = (Common.LevelNo * 0.02) + 1.0;
            int dropTime = 90 - Common.LevelNo;
            double shove = 0;
            double startY = 0;
            double targX = 0;
            int entryTime = 100;
            bool isnew = false;

            switch (type)
            {
                case DropShipType.Shuttle:
                    if (this._dropshipSpares[type].Count > 0)
                    {
                        w = this._dropshipSpares[type][0];
                        w.Recycle();
                        w.Visibility = Visibility.Visible;
                        this._dropshipSpares[type].RemoveAt(0);
                    }
                    else
                    {
                        w = new DropShip("images/AlienShip1", 2);
                        isnew = true;
                    }
                    
                    // Random.Next(64) is 0–63, so the offset ranges from −31 to +32 px around the
                    // centre.
                    w.x = (this._earth.x + (this._earth.Width * 0.5)) + (32 - Common.Random.Next(64));
                    w.y = (this._earth.y + (this._earth.Height * 0.5)) + (32 - Common.Random.Next(64));

                    // The entry takes 200 ticks instead of 100 when right is set; for saucers the
                    // condition is reversed.
                    if (right)
                    {
                        entryTime = 200;
                    }
                    break;

                case DropShipType.Rocket:
                    if (this._dropshipSpares[type].Count > 0)
                    {
                        w = this._dropshipSpares[type][0];
                        w.Recycle();
                        w.Visibility = Visibility.Visible;
                        this._dropshipSpares[type].RemoveAt(0);
                    }
                    else
                    {
                        w = new DropShip("images/AlienShip4", 2);
                        isnew = true;
                    }
                    w.x = (this._earth.x + (this._earth.Width * 0.5)) + (32 - Common.Random.Next(64));
                    w.y = (this._earth.y + (this._earth.Height * 0.5)) + (32 - Common.Random.Next(64));
                    shove = 50;
                    speedMod += 0.5;
                    if (right)
                    {
                        entryTime = 200;
                    }
                    break;
                case DropShipType.Saucer:
                    if (this._dropshipSpares[type].Count > 0)
                    {
                        w = this._dropshipSpares[type][0];
                        w.Recycle();
                        w.Visibility = Visibility.Visible;
                        this._dropshipSpares[type].RemoveAt(0);
                    }
                    else
                    {
                        w = new DropShip("images/AlienShip3", 1);
                        isnew = true;
                    }
                    w.x = (this._sun.x + (this._sun.Width * 0.5)) + (16 - Common.Random.Next(32));
                    w.y = (this._sun.y + (this._sun.Height * 0.5)) + (16 - Common.Random.Next(32));
                    shove = 100;
                    speedMod += 0.5;
                    if (!right)
                    {
                        entryTime = 200;
                    }
                    break;
            }

            if (dropTime < 10)
            {
                dropTime = 10;
            }

            // With right set, the entry heads to x = −200 with a mirrored sprite and
            // TargetDirection 1; otherwise it heads to the right edge with TargetDirection −1. The
            // entry height is shove plus 30 or 40, plus a random 0 to level − 1; for example, a
            // level-3 saucer with right unset gets 140–142.
            if (right)
            {
                targX = -200;
                startY = shove + 30 + Common.Random.Next(Common.LevelNo);
                w.TargetZValue = 10;
                w.TargetDirection = 1;
                
                w.ScaleTransform.ScaleX = -0.01;
                w.SetHealthBar(0);
            }
            else
            {
                targX = this.GameBoard.Width - 1;
                startY = shove + 40 + Common.Random.Next(Common.LevelNo);
                w.TargetZValue = 11;
                w.TargetDirection = -1;
                w.ScaleTransform.ScaleX = 0.01;
                w.SetHealthBar(135);
            }

            // Rockets always enter toward y = 0, ignoring the height computed above.
            if (type == DropShipType.Rocket)
            {
                startY = 0;
            }

            w.z = 1;
            // The entry direction is the distance to the entry target divided by entryTime.
            w.Direction = new Point((targX - w.x) / entryTime, (startY - w.y) / entryTime);
            w.TicksTillBegin = entryTime;
            w.Type = type;
            w.DropTime = dropTime;
            w.Speed = new Point(speedMod, speedMod);

            if (isnew)
            {
                w.CanElementMove += new GameVisualEventHandler(DropShip_CanElementMove);
                w.DoDrop += new GameVisualEventHandler(DropShip_DoDrop);
                w.RemoveElement += new GameVisualEventHandler(visual_RemoveElement);
                w.CharacterDied += new GameVisualEventHandler(DropShip_CharacterDied);
                this.GameBoard.Children.Add(w);
            }

            // Both new and pooled ships become live for hit testing.
            _dropships.Add(w);
        }

        /// <summary>
        /// The ship leaves the live list before it is pooled so hit tests stop seeing it.
        /// visual_RemoveElement also counts it toward the next level. The kill adds four explosions
        /// and a 1.5× bonus of the ship's Value shown for 60 ticks.
        /// </summary>
        private void DropShip_CharacterDied(object sender, GameVisualEventArgs e)
        {
            DropShip dr1 = (DropShip)sender;
            this._dropships.Remove(dr1);
            visual_RemoveElement(sender, e);

            this.PlaySound("exp1.mp3");
            this.CreateExplosionLine(dr1.x, dr1.y, 1.1, 4, 30);
            this.CreateBonus(dr1, dr1.Value, 1.5, 60);
        }

        /// <summary>
        /// No junk is dropped once the game is over.
        /// </summary>
        private void DropShip_DoDrop(object sender, GameVisualEventArgs e)
        {
            if (!this._isGameOver)
            {
                CreateJunk((DropShip)sender);
            }
        }

        /// <summary>
        /// Shared end-of-life handler. Each kind of visual is hidden and pushed back into its own
        /// pool, and junk that reached a body also applies its impact.
        /// </summary>
        private void visual_RemoveElement(object sender, GameVisualEventArgs e)
        {
            if (sender is Bonus)
            {
                Bonus removee = (Bonus)sender;
                removee.Visibility = Visibility.Collapsed;
                this._bonusSpares.Add(removee);
                return;
            }

            if (sender is Explosion)
            {
                Explosion removee = (Explosion)sender;
                this._explosionsSpares[removee.Type].Add(removee);
                removee.Visibility = Visibility.Collapsed;
                return;
            }

            if (sender is DropShip)
            {
                DropShip removee = (DropShip)sender;
                removee.Visibility = Visibility.Collapsed;
                this._dropshipSpares[removee.Type].Add(removee);
                this._shipsCreated++;
                // _shipsCreated & 3 is zero on every fourth ship (4, 8, 12, …), so the level rises
                // once per four ships until the game is over.
                if(!this._isGameOver && (this._shipsCreated & 3) == 0)
                {
                    Common.LevelNo++;
                }
                return;
            }

            if (sender is Junk)
            {
                Junk removee = (Junk)sender;
                removee.Visibility = Visibility.Collapsed;
                this._junkSpares[removee.JunkType].Add(removee);
                
                // Junk aimed at the Sun or Moon shows a flame, and junk aimed at Earth shows a
                // spark; junk aimed at an already destroyed Moon shows nothing.
                if (removee.TargetingSun || removee.TargetingEarth || removee.TargetingMoon)
                {
                    if (removee.TargetingMoon && this._moon.IsDead)
                    {
                        return;
                    }

                    Explosion exp;
                    if(removee.TargetingSun || removee.TargetingMoon)
                    {
                        if (this._explosionsSpares[ExplosionType.Sun].Count > 0)
                        {
                            exp = this._explosionsSpares[ExplosionType.Sun][0];
                            exp.Recycle();
                            this._explosionsSpares[ExplosionType.Sun].RemoveAt(0);
                        }
                        else
                        {
                            exp = new Explosion("images/Flame", 6, 5);
                            exp.Type = ExplosionType.Sun;
                            exp.RemoveElement += new GameVisualEventHandler(visual_RemoveElement);
                            this.GameBoard.Children.Add(exp);
                        }
                    }
                    else
                    {
                        if (this._explosionsSpares[ExplosionType.Earth].Count > 0)
                        {
                            exp = this._explosionsSpares[ExplosionType.Earth][0];
                            exp.Recycle();
                            this._explosionsSpares[ExplosionType.Earth].RemoveAt(0);
                        }
                        else
                        {
                            exp = new Explosion("images/Spark", 4, 5);
                            exp.Type = ExplosionType.Earth;
                            exp.RemoveElement += new GameVisualEventHandler(visual_RemoveElement);
                            this.GameBoard.Children.Add(exp);
                        }
                    }

                    // Offsets by half of (size − 16) to centre a 16 px effect on the junk.
                    exp.x = removee.x + ((removee.Width - 16) * 0.5);
                    exp.y = removee.y + ((removee.Height - 16) * 0.5);
                    
                    // Moon hits only take damage and award no points.
                    if (removee.TargetingMoon)
                    {
                        this._moon.Hit(removee.Strength);
                        return;
                    }

                    // Earth and Sun hits score the junk's Value, doubled when that body is already
                    // destroyed; for example, 200-point junk landing on a dead Earth gives 400.
                    int bonus = removee.Value;
                    if (removee.TargetingEarth && this._earth.IsDead)
                    {
                        bonus = bonus * 2;
                    }
                    if (removee.TargetingSun && this._sun.IsDead)
                    {
                        bonus = bonus * 2;
                    }
                    CreateBonus(removee, bonus, 1.0, 40);

                    if (removee.TargetingEarth)
                    {
                        this._earth.Hit(removee.Strength);
                        return;
                    }
                    if (removee.TargetingSun)
                    {
                        this._sun.Hit(removee.Strength);
                    }
                }
            }
        }

        /// <summary>
        /// Reuses a pooled bonus or creates and adds a new one, centres its text on the visual v,
        /// and credits value to the score at once rather than when the text disappears.
        /// </summary>
        private void CreateBonus(GameVisual v, int value, double scale, int ticks)
        {
            Bonus b = null;
            if (this._bonusSpares.Count > 0)
            {
                b = this._bonusSpares[0];
                b.Recycle(value, ticks);
                b.Visibility = Visibility.Visible;
                this._bonusSpares.RemoveAt(0);
            }
            else
            {
                b = new Bonus(value, ticks);
                b.RemoveElement += new GameVisualEventHandler(visual_RemoveElement);
                this.GameBoard.Children.Add(b);
            }
            b.x = v.x + ((v.Width - b.TextWidth) * 0.5);
            b.y = v.y + ((v.Height - b.TextHeight) * 0.5);
            b.ScaleTransform.ScaleX = scale;
            b.ScaleTransform.ScaleY = scale;
            b.z = 30;
            this._player.Score += value;
        }

        /// <summary>
        /// The clip rectangle starts 256 × (1 − HP) px down and is 256 px tall, so within a 256 px
        /// bar the visible height is 256 × HP. With HP 0.75, the top 64 px are clipped and 192 px
        /// show.
        /// </summary>
        private void UpdateDamageBar()
        {
            double val = 256.0 * (1.0 - this._moon.HP);

            Rect r = new Rect(0,
                val,
                12,
                256);

            GarbageClip.SetValue(RectangleGeometry.RectProperty, r);
        }

        /// <summary>
        /// Runs when a piece of junk is about to move. It deletes junk aimed at a dead Moon or junk
        /// past the left or right edge. Junk past the bottom while falling, or past the top while
        /// rising, is marked clipped and stops animating once. For junk still on the board, it
        /// tries a ship hit (if reflected) and then a catch by the bat.
        /// </summary>
        private void Junk_CanElementMove(object sender, GameVisualEventArgs e)
        {
            Junk j = (Junk)sender;

            if (j.TargetingMoon && this._moon.IsDead)
            {
                Common.Debug("1");
                j.Delete();
                return;
            }
            if(j.x < -j.Width)
            {
                Common.Debug("1");
                j.Delete();
                return;
            }
            if (j.x > this.GameBoard.Width)
            {
                Common.Debug("1");
                j.Delete();
                return;
            }

            if (j.Direction.Y > 0 && j.y > this.GameBoard.Height)
            {
                if (j.Status != Status.ClippedOfBottom)
                {
                    j.Status = Status.ClippedOfBottom;
                    j.StopAnimating();
                    return;
                }
            }
            else if (j.Direction.Y < 0 && j.y < -j.Height)
            {
                if (j.Status != Status.ClippedOfTop && j.Status != Status.ClippedOfBottom)
                {
                    j.Status = Status.ClippedOfTop;
                    j.StopAnimating();
                    Common.Debug("Clipped of top");
                    return;
                }
            }
            else if (j.Status != Status.ClippedOfTop && j.Status != Status.ClippedOfBottom)
            {
                // Reflected junk is tested against ships only on ticks where Ticks & 3 matches its
                // Index & 3, so each piece is tested one tick in four and the work is spread
                // across pieces.
                if ((j.Index & 3) == (Common.Ticks & 3) && j.Status == Status.Reflected)
                {
                    this.HitTestJunkAgainstShips(j);
                }

                // A catch needs the pointer to be still or moving up. The junk is set on top of
                // the bat, and its speed changes only if the pointer is moving up.
                if (!this._isGameOver && _lastMouseTravel.Y <= 0 && this._player.HitTest(j))
                {
                    j.y = this._player.y - (j.Height * 1.0);

                    if (_lastMouseTravel.Y < 0)
                    {
                        double x;
                        double y;
                        // On a first catch, speed is the mouse travel with Y made positive. Junk
                        // that was already reflected adds its current speed. Y is capped at 6 and
                        // X is clamped to ±4. Travel (7, −10) on a first catch gives (4, 6);
                        // travel (−1, −2) with speed (2, 2) gives (1, 4).
                        if (j.Status != Status.Reflected)
                        {
                            x = _lastMouseTravel.X;
                            y = _lastMouseTravel.Y;
                            if (y < 0)
                            {
                                y = -y;
                            }
                        }
                        else
                        {
                            x = _lastMouseTravel.X + j.Speed.X;
                            y = _lastMouseTravel.Y + j.Speed.Y;
                            if (_lastMouseTravel.Y < 0)
                            {
                                y = (-_lastMouseTravel.Y) + j.Speed.Y;
                            }
                        }

                        if (y > 6)
                        {
                            y = 6;
                        }

                        if (x > 4)
                        {
                            x = 4;
                        }

                        if (x < -4)
                        {
                            x = -4;
                        }

                        j.Speed = new Point(x, y);
                    }

                    j.Status = Status.Reflected;
                    j.Direction = new Point(1, -1);
                    j.StopAnimating();
                }
            }
        }

        /// <summary>
        /// Scans live ships from the end, skipping dead or still-entering ones. The first hit
        /// deletes the junk, plays an explosion 30 px above it, deals Strength × 15 weapon damage,
        /// awards the junk's Value and stops the scan. The result is true only when a ship was hit.
        /// </summary>
        private bool HitTestJunkAgainstShips(Junk j)
        {
            bool hit = false;
            for (int p = this._dropships.Count - 1; p >= 0; p--)
            {
                if (!this._dropships[p].IsDead && !this._dropships[p].IsEntering && this._dropships[p].HitTest(j))
                {
                    Common.Debug("1: " + j.Index);
                    j.Delete();
                    this.PlaySound("exp2.mp3");
                    this.CreateExplosion(j.x, j.y - 30, 0, 1);
                    this._dropships[p].WeaponHit(j.Strength * 15.0);
                    hit = true;
                    CreateBonus(j, j.Value, 1.0, 40);
                    break;
                }
            }

            return hit;
        }

        /// <summary>
        /// A ship more than 10 px past the edge it is moving toward either finishes its entry, if
        /// still entering, or is deleted. The sign of Direction.X means at most one of the two
        /// checks can pass.
        /// </summary>
        private void DropShip_CanElementMove(object sender, GameVisualEventArgs e)
        {
            DropShip dr = (DropShip)sender;
            if (dr.Direction.X > 0 && dr.x > this.GameBoard.Width + 10)
            {
                if (dr.IsEntering)
                {
                    dr.DoneEntering();
                }
                else
                {
                    dr.Delete();
                }
            }
            if (dr.Direction.X < 0 && dr.x < -(dr.Width + 10))
            {
                if (dr.IsEntering)
                {
                    dr.DoneEntering();
                }
                else
                {
                    dr.Delete();
                }
            }
        }

        /// <summary>
        /// One game tick. The timer is restarted first so ticks keep coming even when the paused
        /// branch returns early; Common.Ticks does not advance while paused. Planet positions and
        /// sizes are published to Common before the visuals update, so every visual sees this
        /// tick's values.
        /// </summary>
        private void Update(object sender, EventArgs e)
        {
            this._timer.Begin();

            this.UpdateMusic();
            UpdateHelpBubble();

            if (this._inGame)
            {
                if (Common.IsPaused)
                {
                    return;
                }

                Common.SunPosition = new Point(_sun.x, _sun.y);
                Common.EarthPosition = new Point(_earth.x, _earth.y);
                Common.MoonPosition = new Point(_moon.x, _moon.y);

                Common.SunSize = new Size(_sun.Width, _sun.Height);
                Common.EarthSize = new Size(_earth.Width, _earth.Height);
                Common.MoonSize = new Size(_moon.Width, _moon.Height);

                // Iterates backwards. Junk added during this pass (through DoDrop) is appended
                // past the current index, so it is not updated until the next tick and the indices
                // still to visit stay valid. Every board child is cast to GameVisual.
                for (int i = this.GameBoard.Children.Count - 1; i >= 0; i--)
                {
                    if (this.GameBoard.Children[i].Visibility == Visibility.Visible)
                    {
                        ((GameVisual)this.GameBoard.Children[i]).Update();
                    }
                }

                // Start shuttles dropping.
                if (this._ticksTillNextDropShip > 0)
                {
                    this._ticksTillNextDropShip--;
                    if (this._ticksTillNextDropShip == 0)
                    {
                        // The shuttle interval is 500 − level with a floor of 100: 350 ticks at
                        // level 150, and 100 from level 400 on.
                        this._ticksTillNextDropShip = 500 - Common.LevelNo;
                        if (this._ticksTillNextDropShip < 100)
                        {
                            this._ticksTillNextDropShip = 100;
                        }
                        this.CreateDropShip(DropShipType.Shuttle, this._nextDropShipDirectionRight);
                        this._nextDropShipDirectionRight = !this._nextDropShipDirectionRight;
                    }
                }

                if (Common.LevelNo >= 0)
                {
                    if (this._ticksTillNextAlienDropShip > 0)
                    {
                        this._ticksTillNextAlienDropShip--;
                        if (this._ticksTillNextAlienDropShip == 0)
                        {
                            // The saucer interval is 400 − level with a floor of 100.
                            this._ticksTillNextAlienDropShip = 400 - Common.LevelNo;
                            if (this._ticksTillNextAlienDropShip < 100)
                            {
                                this._ticksTillNextAlienDropShip = 100;
                            }
                            this.CreateDropShip(DropShipType.Saucer, this._nextDropShipAlienDirectionRight);
                            this._nextDropShipAlienDirectionRight = !this._nextDropShipAlienDirectionRight;
                        }
                    }
                }

                // Rockets spawn only on levels 10, 15, 20 and 25 and above 30; on other levels
                // their countdown is frozen, not reset.
                if ((Common.LevelNo == 10) || (Common.LevelNo == 15) || (Common.LevelNo == 20) || (Common.LevelNo == 25) || Common.LevelNo > 30)
                {
                    if (this._ticksTillNextRocketDropShip > 0)
                    {
                        this._ticksTillNextRocketDropShip--;
                        if (this._ticksTillNextRocketDropShip == 0)
                        {
                            this._ticksTillNextRocketDropShip = 500 - Common.LevelNo;
                            if (this._ticksTillNextRocketDropShip < 100)
                            {
                                this._ticksTillNextRocketDropShip = 100;
                            }
                            this.CreateDropShip(DropShipType.Rocket, this._nextDropShipRocketDirectionRight);
                            this._nextDropShipRocketDirectionRight = !this._nextDropShipRocketDirectionRight;
                        }
                    }
                }

                if (this._stars != null)
                {
                    this._stars.Update();
                }

                this.UpdateDamageBar();

                score.Text = "Score: " + this._player.Score.ToString().PadLeft(8, '0');
                levelNo.Text = "Level: " + Common.LevelNo.ToString().PadLeft(3, '0');

                // When the 100-tick countdown started by the Moon's death ends, the panel shows
                // the level reached, the score is sent for a logged-in user, and the game music
                // fades out over 100 ticks.
                if (this._gameOverTimeout > 0)
                {
                    _gameOverTimeout--;
                    if (this._gameOverTimeout == 0)
                    {
                        gameOver.Visibility = Visibility.Visible;
                        yourWaveNo.Text = "YOU REACHED LEVEL " + Common.LevelNo;

                        if (Common.Username.Length > 0)
                        {
                            SaveHighscore(_player.Score);
                        }

                        _gameMusicState = MusicState.FadingOut;
                        _fadeoutTimer = 100;
                    }
                }
            }

            Common.Ticks++;
        }

        private void moreGames_Click(object sender, RoutedEventArgs e)
        {
            HtmlPage.Window.Navigate(new Uri("http://www.selrilor.net/games.aspx", UriKind.Absolute));
        }

        /// <summary>
        /// Shows the game canvas and starts a fresh game through Setup.
        /// </summary>
        private void startGame_Click(object sender, RoutedEventArgs e)
        {
            this.GameCanvas.Visibility = Visibility.Visible;
            this.GameFront.Visibility = Visibility.Collapsed;
            this.Setup();
        }

        /// <summary>
        /// Closing the popup returns to the front screen the same way as the submit button.
        /// </summary>
        private void FinishPopup_Closed(object sender, Liquid.DialogEventArgs e)
        {
            this.highscoreSubmitButton_Click(sender, null);
        }

        private void helpDialog_Closed(object sender, Liquid.DialogEventArgs e)
        {

        }

        /// <summary>
        /// The score was already sent when the game-over panel appeared. Here a logged-in player
        /// with points sees it in the highscore panel; anyone else gets a popup.
        /// </summary>
        private void gameoverButton_Click(object sender, RoutedEventArgs e)
        {
            if (Common.Username.Length > 0 && this._player.Score > 0)
            {
                this.yourHighScore.Text = this._player.Score.ToString().PadLeft(8, '0');

                this.youHaveAHighScore.Visibility = Visibility.Visible;
                this.gameOver.Visibility = Visibility.Collapsed;
            }
            else
            {
                this.gameOverPopupMessage.Text = "Please login to save your scores, thanks for playing!";
                this.FinishPopup.ShowAsModal();
            }
        }

        /// <summary>
        /// Returns to the front screen. Clearing _inGame stops game updates in Update and makes
        /// MouseMove hide the bat. The front music restarts at the default volume; its fade state
        /// was already left at Stopped, so UpdateMusic no longer changes it.
        /// </summary>
        private void highscoreSubmitButton_Click(object sender, RoutedEventArgs e)
        {
            this.youHaveAHighScore.Visibility = Visibility.Collapsed;
            this.gameOver.Visibility = Visibility.Collapsed;
            this.GameCanvas.Visibility = Visibility.Collapsed;
            this.GameFront.Visibility = Visibility.Visible;
            this.GameFront.Opacity = 0.0;
            this.FadeGameOut.Begin();
            _inGame = false;

            ElementFrontMusic.Volume = _defaultVolume;
            Common.PlayMusic(ElementFrontMusic);
        }

        /// <summary>
        /// Builds a new table control each time and replaces the previous one in the container.
        /// </summary>
        private void DrawHighscoreTable()
        {
            highscoresTable = new Highscores();
            highscoresTable.Build(_highscores);

            this.highscoresTableContainer.Children.Clear();
            this.highscoresTableContainer.Children.Add(highscoresTable);
        }

        /// <summary>
        /// Asks the service for the highscore list; EndGetHighscores parses the reply and draws the
        /// table.
        /// </summary>
        private void LoadHighscores()
        {
            Liquid.Components.Comms comms = new Liquid.Components.Comms(
                new Uri(Common.WebsiteURL + "App_CMS/services/Game.asmx/FetchHighscores"),
                "POST",
                false,
                new KeyValuePair<string, string>("gamePageID", "679"),
                new KeyValuePair<string, string>("level", "-1"));
            comms.ResponseComplete += new Liquid.Components.HttpResponseCompleteEventHandler(EndGetHighscores);
            comms.Execute(null);

        }

        /// <summary>
        /// Sends score, level and a key computed as (score × username length × 5) &gt;&gt; 3 in
        /// unchecked int arithmetic; for example, score 1000 with a 6-letter name gives 30000
        /// &gt;&gt; 3 = 3750. The reply goes through EndGetHighscores, so the table is rebuilt from
        /// it.
        /// </summary>
        private void SaveHighscore(int score)
        {
            int hashKey = (score * (Common.Username.Length * 5)) >> 3;

            if (score > 0 && Common.Username.Length > 0)
            {
                Liquid.Components.Comms comms = new Liquid.Components.Comms(
                    new Uri(Common.WebsiteURL + "App_CMS/services/Game.asmx/RegisterHighscore"),
                    "POST",
                    false,
                    new KeyValuePair<string, string>("username", Common.Username),
                    new KeyValuePair<string, string>("gamePageID", "679"),
                    new KeyValuePair<string, string>("score", score.ToString()),
                    new KeyValuePair<string, string>("key", hashKey.ToString()),
                    new KeyValuePair<string, string>("level", Common.LevelNo.ToString()));
                comms.ResponseComplete += new Liquid.Components.HttpResponseCompleteEventHandler(EndGetHighscores);
                comms.Execute(null);
            }
        }

        /// <summary>
        /// Reports the start of each game with the username and stored instance ID; the reply is
        /// not used.
        /// </summary>
        private void RecordGamePlay()
        {
            Liquid.Components.Comms comms = new Liquid.Components.Comms(
                new Uri(Common.WebsiteURL + "App_CMS/services/Game.asmx/RegisterGamePlay"),
                "POST",
                false,
                new KeyValuePair<string, string>("username", Common.Username),
                new KeyValuePair<string, string>("gamePageID", "679"),
                new KeyValuePair<string, string>("instanceID", Common.InstanceID.ToString()));
            comms.ResponseComplete += new Liquid.Components.HttpResponseCompleteEventHandler(EndRecordGamePlay);
            comms.Execute(null);
        }

        private void EndRecordGamePlay(Liquid.Components.HttpResponseCompleteEventArgs e)
        {

        }

        /// <summary>
        /// Clears the list, then adds one Highscore for each element named s, read from its user,
        /// date, score and level attributes. A missing or malformed attribute makes Parse throw.
        /// </summary>
        private void EndGetHighscores(Liquid.Components.HttpResponseCompleteEventArgs e)
        {
            XmlReader r = XmlReader.Create(new StringReader(e.Response));
            this._highscores.Clear();

            while (r.Read())
            {
                if (r.NodeType == XmlNodeType.Element)
                {
                    if (r.Name == "s")
                    {
                        Highscore h = new Highscore
                        {
                            Username = r.GetAttribute("user"),
                            Date = DateTime.Parse(r.GetAttribute("date")),
                            Score = int.Parse(r.GetAttribute("score")),
                            Level = int.Parse(r.GetAttribute("level"))
                        };
                        this._highscores.Add(h);
                    }
                }
            }
            r.Close();
            this.DrawHighscoreTable();
        }

        /// <summary>
        /// Plays each sound on its own new MediaElement so overlapping effects can play together.
        /// Returns null when the source is null or sound effects are off.
        /// </summary>
        private MediaElement PlaySound(string source)
        {
            if (source == null)
            {
                return null;
            }

            if (Common.IsSfxEnabled)
            {
                MediaElement m = new MediaElement { AutoPlay = true,
                    Source = new Uri("sounds/" + source, UriKind.Relative),
                    Tag = source
                };
                m.MediaEnded += new RoutedEventHandler(sound_MediaEnded);
                this.ElementSounds.Children.Add(m);
                return m;
            }

            return null;
        }

        /// <summary>
        /// Removes the finished sound's element so the container holds only sounds still playing.
        /// </summary>
        private void sound_MediaEnded(object sender, RoutedEventArgs e)
        {
            this.ElementSounds.Children.Remove((MediaElement)sender);
        }

        /// <summary>
        /// Shows the help bubbles once per page lifetime, starting with bubble 0 at opacity 0 so it
        /// fades in.
        /// </summary>
        private void ShowFirstHelpBubble()
        {
            if (this._helpShown)
            {
                return;
            }

            this.helpBubble.Opacity = 0.0;
            this.helpBubble.Visibility = Visibility.Visible;
            this._bubbleIndex = 0;

            this.SetupBubble();
        }

        /// <summary>
        /// A countdown of 1 starts the fade-out on the next tick. Index 20 makes the increment
        /// after the fade land on 21, and SetupBubble's default branch then hides the bubble and
        /// marks help as shown.
        /// </summary>
        private void CloseHelpBubble()
        {
            this._ticksTillBubbleFadeout = 1;
            this._bubbleIndex = 20;
        }

        /// <summary>
        /// Opacity change per tick: +0.05 fading in, −0.05 fading out, 0 while holding.
        /// </summary>
        private double _bubbleFadeDirection;
        private int _bubbleIndex;
        private int _ticksTillBubbleFadeout;
        private bool _helpShown;
        private Storyboard _timer;
        /// <summary>
        /// Configures bubble 0 or 1; the second mirrors the pointer with ScaleX −1 around x = 160.
        /// Any other index ends the help sequence.
        /// </summary>
        private void SetupBubble()
        {
            switch (this._bubbleIndex)
            {
                case 0:
                    this.helpBubbleText.Text = "The Moon is your home.  Defend it from the Aliens and Humans who want to dump their trash on it!";
                    this._bubbleFadeDirection = 0.05;
                    this.helpBubble.Margin = new Thickness(320, 440, 0, 0);
                    this.helpBubbleText.Margin = new Thickness(27, 6, 7, 7);
                    this.leftBubblePointer.RenderTransform = new ScaleTransform();
                    this.helpClose.Margin = new Thickness(304, 4, 0, 0);
                    break;
                case 1:
                    this.helpBubbleText.Text = "Use your bat to deflect the garbage safely away from the Moon.  Earn more points for destroying the circling space craft.";
                    this._bubbleFadeDirection = 0.05;
                    this.helpBubble.Margin = new Thickness(40, 440, 0, 0);
                    this.leftBubblePointer.RenderTransform = new ScaleTransform { ScaleX = -1, CenterX = 160 };
                    this.helpBubbleText.Margin = new Thickness(7, 6, 27, 7);
                    this.helpClose.Margin = new Thickness(283, 4, 0, 0);
                    break;
                default:
                    this.helpBubble.Visibility = Visibility.Collapsed;
                    this._helpShown = true;
                    break;
            }
        }

        /// <summary>
        /// Each bubble fades in over about 20 ticks at 0.05, holds for 360 ticks (about 5 s), then
        /// fades out. On reaching opacity 0 it advances to the next bubble. Until
        /// ShowFirstHelpBubble sets a fade direction, both steps do nothing.
        /// </summary>
        private void UpdateHelpBubble()
        {
            if (this._helpShown)
            {
                return;
            }

            if (this._bubbleFadeDirection != 0)
            {
                this.helpBubble.Opacity += this._bubbleFadeDirection;
                if (this.helpBubble.Opacity <= 0)
                {
                    this.helpBubble.Opacity = 0.0;
                    this._bubbleIndex++;
                    this.SetupBubble();
                }
                else if (this.helpBubble.Opacity >= 1)
                {
                    this.helpBubble.Opacity = 1.0;
                    this._ticksTillBubbleFadeout = 360;
                    this._bubbleFadeDirection = 0;
                }
            }

            if (this._ticksTillBubbleFadeout > 0)
            {
                this._ticksTillBubbleFadeout--;
                if (this._ticksTillBubbleFadeout == 0)
                {
                    this._bubbleFadeDirection = -0.05;
                }
            }
        }

        /// <summary>
        /// Clicking the close mark fades the current bubble out and ends the sequence.
        /// </summary>
        private void helpClose_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            CloseHelpBubble();
        }
    }
}
