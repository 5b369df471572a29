/*
 * Drives whole games through the Game helper: each test starts a new plug-in instance, moves the
 * mouse or clicks through Plugin, advances frames, and then checks the board's children, Common's
 * statics and the server's GameStore. Frame counts such as the first ship arriving on frame 249
 * are taken with the default seed 1 that Game.Play gives Common.Random. Private helpers force one
 * outcome within a bounded number of frames: they put the bat under falling junk, mark ships dead
 * so nothing blocks the junk, and collect the texts of visible bonuses. Calls to the page's script
 * bridge are read through Game.PageCalls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using SpaceAce.Components;
using Xunit;

namespace SpaceAce.Tests
{
    public class GameTests
    {
        [Fact]
        public void StartGame_BuildsTheBoardCountsInAndRecordsThePlay()
        {
            // The store is shared by every test in the run, so the test takes the count first and
            // checks only the difference.
            int plays = Game.Store.Plays.Count;
            // The user reaches the app as the init param "un".
            var page = Game.Play("Sirius");

            Assert.Equal(Visibility.Collapsed, page.GameFront.Visibility);
            Assert.Single(page.On<Stars>());
            Assert.Equal(3, page.On<Planet>().Count());
            // The planet at x 400 is found by its x through Game.Planet, and it is 176 by 176.
            Assert.Equal(new Size(176, 176), new Size(page.Planet(400).Width, page.Planet(400).Height));
            // The bat starts at (295, 400), which is inside the bounds checked in the next test.
            Assert.Equal(new Point(295, 400), new Point(page.Bat().x, page.Bat().y));
            var play = Game.Store.Plays.Last();
            Assert.Equal(plays + 1, Game.Store.Plays.Count);
            // The play is stored with the user from the init param, page id "679" and the
            // process-wide Common.InstanceID.
            Assert.Equal(("Sirius", "679", Common.InstanceID), (play.User, play.PageId, play.InstanceId));
            Assert.Equal(MediaElementState.Playing, page.ElementGameMusic.CurrentState);

            Assert.Equal(Visibility.Visible, page.LogoReady.Visibility);
            // The Go logo must appear within 70 frames, and Ready must already be hidden by then.
            Game.Until(() => page.LogoGo.Visibility == Visibility.Visible, 70);
            Assert.Equal(Visibility.Collapsed, page.LogoReady.Visibility);
            Assert.Equal(Visibility.Collapsed, page.helpBubble.Visibility);
            // The first help bubble follows within a further 70 frames, and by then Go has gone.
            Game.Until(() => page.helpBubble.Visibility == Visibility.Visible, 70);
            Assert.Equal(Visibility.Collapsed, page.LogoGo.Visibility);
            Assert.StartsWith("The Moon is your home.", page.helpBubbleText.Text);
        }

        [Fact]
        public void Bat_FollowsTheMouseInsideItsBoundsAndLeavingPauses()
        {
            var page = Game.Play();
            var bat = page.Bat();

            Plugin.MouseMove(new Point(100, 300));
            // The bat's x is the mouse x minus 32 (100 gives 68), and its y follows the mouse
            // unchanged.
            Assert.Equal(new Point(68, 300), new Point(bat.x, bat.y));
            Plugin.MouseMove(new Point(-50, 1000));
            // The move is clamped: x cannot go below 0, and y cannot go above 448.
            Assert.Equal(new Point(0, 448), new Point(bat.x, bat.y));
            Plugin.MouseMove(new Point(1000, 0));
            // The other two bounds: x stops at 576, and y stops at 130.
            Assert.Equal(new Point(576, 130), new Point(bat.x, bat.y));

            Plugin.MouseLeave();
            int ticks = Common.Ticks;
            Game.Frames(10);
            // While the mouse is outside the game, Common.Ticks does not advance, so the game is
            // paused.
            Assert.Equal(ticks, Common.Ticks);
            Plugin.MouseEnter();
            Game.Frames(10);
            // After the mouse comes back, each frame adds one tick.
            Assert.Equal(ticks + 10, Common.Ticks);
        }

        [Fact]
        public void Ships_ComeOnScheduleEnterCrossDropJunkAndRaiseTheLevel()
        {
            var page = Game.Play();
            // Mouse (0, 130) puts the bat at x 0, because 0 minus 32 is clamped, and at y 130.
            Plugin.MouseMove(new Point(0, 130));
            Game.Frames(248);
            Assert.Empty(page.On<DropShip>());
            // After 248 frames there is no ship; the 249th frame brings the first ship, which is a
            // shuttle still entering.
            Game.Frames(1);
            var shuttle = page.On<DropShip>().Single();
            Assert.Equal(DropShipType.Shuttle, shuttle.Type);
            Assert.True(shuttle.IsEntering);

            Game.Until(() => !shuttle.IsEntering);
            // Once the shuttle has entered, it heads right.
            Assert.Equal(1.0, shuttle.Direction.X);
            Game.Until(() => page.On<Junk>().Any());
            // By the time the first junk shows, the newest ship is a saucer.
            Assert.Equal(DropShipType.Saucer, page.On<DropShip>().Last().Type);

            var gone = new HashSet<DropShip>();
            int count = 0;
            Game.Until(() =>
            {
                // HashSet.Add returns false for a ship already seen, so each ship's handlers are
                // attached only once.
                foreach (var ship in page.On<DropShip>().Where(gone.Add))
                {
                    ship.RemoveElement += (s, e) => count++;
                    ship.CharacterDied += (s, e) => count++;
                }
                // Every removal or death event counts. The level must stay 1 until four events
                // have happened, and it must be 2 on the check that sees the fourth.
                Assert.Equal(count < 4 ? 1 : 2, Common.LevelNo);
                return count == 4;
            });
            // The level text pads the number to three digits.
            Assert.Equal("Level: 002", page.levelNo.Text);
        }

        /// <summary>Puts the bat under the junk and moves it up, so the junk is knocked back.</summary>
        private static void Deflect(Junk junk, double x, double y)
        {
            // Setting x and y moves the junk itself, not only where it is drawn.
            junk.x = x;
            junk.y = y;
            // Mouse x + 32 gives bat x = x. The second move goes 10 px up, which is the upward
            // motion that knocks the junk back.
            Plugin.MouseMove(new Point(x + 32, y + 15));
            Plugin.MouseMove(new Point(x + 32, y + 5));
        }

        private static Junk FallingJunk(MainPage page)
        {
            // Only visible junk in Normal status with y above 0 counts as falling.
            Func<Junk, bool> falling = j => j.Visibility == Visibility.Visible && j.Status == Status.Normal && j.y > 0;
            Game.Until(() => page.On<Junk>().Any(falling));
            return page.On<Junk>().First(falling);
        }

        /// <summary>Ships that are dead are not hit, so the junk's way up stays free.</summary>
        private static bool NoShipInTheWay(MainPage page, Func<bool> condition)
        {
            // This runs on every check inside Game.Until, so ships that enter later are also
            // marked dead before the condition is read.
            foreach (var ship in page.On<DropShip>()) ship.IsDead = true;
            return condition();
        }

        private static IEnumerable<string> Bonuses(MainPage page) =>
            page.On<Bonus>().Where(b => b.Visibility == Visibility.Visible).SelectMany(b => Game.Texts(b));

        [Fact]
        public void DeflectedJunk_DestroysAShip()
        {
            var page = Game.Play();
            // A crossing ship has finished entering and has x between 0 and 450.
            Func<DropShip> crossing = () => page.On<DropShip>().FirstOrDefault(d => !d.IsEntering && d.x > 0 && d.x < 450);
            Game.Until(() => crossing() != null);
            var ship = crossing();
            var junk = FallingJunk(page);
            // The ship's HP is lowered so that the deflected junk is expected to kill it within
            // the 30 frames waited.
            ship.HP = 0.2;
            int score = page.Bat().Score;

            // The junk is put 20 px right of the ship, at y 130, the highest the bat can go.
            Deflect(junk, ship.x + 20, 130);
            Game.Until(() => ship.IsDead, 30);

            Assert.Equal(Status.Reflected, junk.Status);
            Assert.Equal(Visibility.Collapsed, ship.Visibility);
            Assert.Equal(Visibility.Collapsed, junk.Visibility);
            Assert.Contains(page.On<Explosion>(), e => e.Visibility == Visibility.Visible);
            Assert.Contains("10000 PTS", Bonuses(page));
            Assert.Contains(junk.Value + " PTS", Bonuses(page));
            // The score rises by the junk's own value plus the 10000 ship bonus.
            Assert.Equal(score + junk.Value + 10000, page.Bat().Score);
        }

        [Fact]
        public void DeflectedJunk_FallsOnTheSunOrTheEarth()
        {
            var page = Game.Play();
            var sun = page.Planet(100);
            var earth = page.Planet(400);

            var junk = FallingJunk(page);
            // Deflecting at x 100 sends the junk up on the left. Junk that clips off the top at x
            // 334 or less targets the Sun (see RulesTests).
            Deflect(junk, 100, 300);
            Game.Until(() => NoShipInTheWay(page, () => junk.Status == Status.ClippedOfTop), 100);
            // One more frame lets the junk's Update choose its target after it has clipped off the
            // top.
            Game.Frames(1);
            Assert.True(junk.TargetingSun);
            int score = page.Bat().Score;
            Game.Until(() => junk.Visibility == Visibility.Collapsed, 200);
            // Hitting the Sun adds the junk's value once.
            Assert.Equal(score + junk.Value, page.Bat().Score);
            Game.Frames(10);
            Assert.True(sun.HP < 1.0);

            // A hit of 4.0 kills the Earth outright. This brings the 100000 bonus and switches its
            // image to Earth_3.png.
            earth.Hit(4.0);
            Assert.True(earth.IsDead);
            Assert.Contains("100000 PTS", Bonuses(page));
            Assert.EndsWith("Earth_3.png", ((System.Windows.Media.Imaging.BitmapImage)((System.Windows.Controls.Image)
                ((System.Windows.Controls.Canvas)earth.Children[0]).Children[0]).Source).UriSource.OriginalString);

            junk = FallingJunk(page);
            // At x 500 the junk clips off past x 335, so it targets the Earth.
            Deflect(junk, 500, 300);
            Game.Until(() => NoShipInTheWay(page, () => junk.TargetingEarth), 100);
            score = page.Bat().Score;
            Game.Until(() => junk.Visibility == Visibility.Collapsed, 200);
            // Hitting the Earth, even a dead one, pays twice the junk's value.
            Assert.Equal(score + 2 * junk.Value, page.Bat().Score);
        }

        [Fact]
        public void MissedJunk_DamagesTheMoonUntilTheGameEnds_AndAGuestGetsTheLoginPopup()
        {
            var page = Game.Play();
            var moon = page.Planet(10);
            // With the bat parked in the corner, junk falls through to the Moon.
            Plugin.MouseMove(new Point(0, 130));

            Game.Until(() => moon.HP < 1.0);
            Game.Frames(1);
            // The garbage clip's top is 256 × (1 − HP). For example, an HP of 0.9 puts it at 25.6.
            Assert.Equal(256.0 * (1.0 - moon.HP), page.GarbageClip.Rect.Y, 6);
            Assert.True(page.GarbageClip.Rect.Y > 0);

            Game.Until(() => page.gameOver.Visibility == Visibility.Visible);
            Assert.True(moon.IsDead);
            Assert.Equal("YOU REACHED LEVEL " + Common.LevelNo, page.yourWaveNo.Text);
            // A guest's score is not posted, so the store's table for page 679 has no entry with
            // an empty user.
            Assert.DoesNotContain("user=\"\"", Game.Store.Table("679"));

            // Plugin.Click returns true only when it found the named button.
            Assert.True(Plugin.Click("gameoverButton"));
            Assert.Equal(Visibility.Visible, page.FinishPopup.Visibility);
            Assert.Equal("Please login to save your scores, thanks for playing!", page.gameOverPopupMessage.Text);
            Assert.True(Plugin.Click("OK"));
            Assert.Equal(Visibility.Collapsed, page.FinishPopup.Visibility);
            Assert.Equal(Visibility.Visible, page.GameFront.Visibility);
            Assert.Equal(Visibility.Collapsed, page.GameCanvas.Visibility);
        }

        [Fact]
        public void GameOverButton_ShowsALoggedInPlayersScoreAndSubmitReturnsToTheFront()
        {
            var page = Game.Play("Procyon");
            Game.Until(() => page.gameOver.Visibility == Visibility.Visible);

            Assert.True(Plugin.Click("gameoverButton"));
            Assert.Equal(Visibility.Visible, page.youHaveAHighScore.Visibility);
            Assert.Equal(Visibility.Collapsed, page.gameOver.Visibility);
            // The score is shown padded with zeros to eight digits.
            Assert.Equal(page.Bat().Score.ToString().PadLeft(8, '0'), page.yourHighScore.Text);

            Assert.True(Plugin.Click("highscoreSubmitButton"));
            Assert.Equal(Visibility.Visible, page.GameFront.Visibility);
            // The front page starts fully transparent and reaches opacity 1 within 31 frames.
            Assert.Equal(0.0, page.GameFront.Opacity);
            Game.Frames(31);
            Assert.Equal(1.0, page.GameFront.Opacity);
            Assert.Equal(MediaElementState.Playing, page.ElementFrontMusic.CurrentState);
        }

        [Fact]
        public void HelpBubbles_FollowEachOtherAndTheCloseButtonEndsThem()
        {
            var page = Game.Play();
            // The bat's help bubble follows the earlier bubbles within 700 frames.
            Game.Until(() => page.helpBubbleText.Text.StartsWith("Use your bat"), 700);
            Assert.Equal(new Thickness(40, 440, 0, 0), page.helpBubble.Margin);
            // A ScaleX of -1 mirrors the left pointer for this bubble.
            Assert.Equal(-1, ((ScaleTransform)page.leftBubblePointer.RenderTransform).ScaleX);

            Assert.True(Plugin.Press("helpClose"));
            // The bubble hides 22 frames after the close button is pressed.
            Game.Frames(22);
            Assert.Equal(Visibility.Collapsed, page.helpBubble.Visibility);
        }

        [Fact]
        public void MoreGames_NavigatesThePage()
        {
            Game.Start();
            // The button sends a single navigate call to the page; Trim removes the trailing line
            // break.
            Assert.Equal("navigate http://www.selrilor.net/games.aspx",
                Game.PageCalls(() => Plugin.Click("moreGames")).Trim());
        }

        [Fact]
        public void UnhandledException_IsHandledAndReportedWithQuotesAndLineBreaksEscaped()
        {
            Game.Start();
            string calls = Game.PageCalls(() =>
            {
                // Plugin.Raise throws inside the app, so the app's unhandled-exception path runs
                // on the next frame.
                Plugin.Raise(() => throw new InvalidOperationException("a \"bad\"\r\nday"));
                Game.Frames(1);
            });
            // Double quotes in the message become single quotes, and the CR LF becomes the two
            // characters \n. This keeps the text valid inside the eval'd JavaScript string.
            Assert.StartsWith("eval throw new Error(\"Unhandled Error in Silverlight Application a 'bad'\\nday", calls);
            Assert.DoesNotContain("\r", calls);
        }
    }
}
