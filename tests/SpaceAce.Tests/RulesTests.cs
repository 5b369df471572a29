/*
 * Checks Common's geometry helpers, Point3 and MatrixUtility directly, then drives the sprite
 * classes by calling Update or UpdateFrame by hand and counting their events. Each expected number
 * follows from a known count of calls, not from the frame loop. The math tests call Game.Ready so
 * the host is set up before Common is used. The sprite tests start a page so that images and App
 * resources are available.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using SpaceAce.Components;
using Xunit;

namespace SpaceAce.Tests
{
    public class MathRulesTests
    {
        public MathRulesTests()
        {
            // Ready's body is empty, but calling it runs Game's static constructor. That
            // constructor starts the first app before Common is used.
            Game.Ready();
        }

        [Fact]
        public void Common_MeasuresLinesAndWrapsAngles()
        {
            // The results are not Euclidean lengths: (3,4) gives 5.2, not 5, and two offsets of
            // 0.9 give 0.
            Assert.Equal(5.2, Common.MeasureLine(new Point(0, 0), new Point(3, 4)), 9);
            Assert.Equal(5.8, Common.MeasureLine(new Point(5, 0), new Point(0, 2)), 9);
            Assert.Equal(2.8, Common.MeasureLine(new Point(2, 2), new Point(0, 0)), 9);
            Assert.Equal(0.0, Common.MeasureLine(new Point(0.9, 0), new Point(0, 0.9)));

            Assert.Equal(330.0, Common.NormalizeAngle(-30));
            // Only one full turn is removed: 800 becomes 440, and 360 becomes 0.
            Assert.Equal(440.0, Common.NormalizeAngle(800));
            Assert.Equal(0.0, Common.NormalizeAngle(360));
            Assert.Equal(359.0, Common.NormalizeAngle(359));
        }

        [Fact]
        public void Common_AnglesDirectionsAndDistances()
        {
            var o = new Point(0, 0);
            // Angles are measured clockwise from up (negative y): right is 90, down is 180 and
            // left is 270.
            Assert.Equal(90.0, Common.CalculateAngle(o, new Point(10, 0)), 4);
            Assert.Equal(180.0, Common.CalculateAngle(o, new Point(0, 10)), 4);
            Assert.Equal(270.0, Common.CalculateAngle(o, new Point(-10, 0)), 4);
            Assert.Equal(0.0, Common.CalculateAngle(o, new Point(0, -10)), 4);

            var d = Common.GetDirectionBetweenPoints(o, new Point(3, 4));
            // For example, (3,4) has length 5, so its direction is (0.6, 0.8). Two equal points
            // give NaN.
            Assert.Equal(new Point(0.6, 0.8), d);
            Assert.True(double.IsNaN(Common.GetDirectionBetweenPoints(o, o).X));
            Assert.Equal(5.0, Common.GetDistanceBetweenPoints(new Point(1, 1), new Point(4, 5)));
            Assert.Equal(5.0, Common.GetDistanceBetweenPoints(1, 1, 4, 5));
        }

        [Fact]
        public void Point3_OperatorsLeaveOperandsAndGiveCrossAndDot()
        {
            var a = new Point3(1, 2, 3);
            var b = new Point3(4, 5, 6);
            var sum = a + b;
            var diff = a - b;
            Assert.Equal((5.0, 7.0, 9.0), (sum.X, sum.Y, sum.Z));
            Assert.Equal((-3.0, -3.0, -3.0), (diff.X, diff.Y, diff.Z));
            var cross = Point3.CrossProduct(new Point3(1, 0, 0), new Point3(0, 1, 0));
            Assert.Equal((0.0, 0.0, 1.0), (cross.X, cross.Y, cross.Z));
            // 1·4 + 2·5 + 3·6 = 32.
            Assert.Equal(32.0, Point3.DotProduct(a, b));
            Assert.Equal(0.0, Point3.DotProduct(new Point3(1, 0, 0), new Point3(0, 0, 5)));
        }

        private static (double, double, double) Apply(Point3 v, Matrix3D m)
        {
            var r = MatrixUtility.ApplyMatrixToVector(v, m);
            // Rounding to six places absorbs the small error from sine and cosine, so exact tuple
            // equality can hold.
            return (Math.Round(r.X, 6), Math.Round(r.Y, 6), Math.Round(r.Z, 6));
        }

        [Fact]
        public void MatrixUtility_RotatesScalesComposesAndProjects()
        {
            double quarter = Math.PI / 2;
            Assert.Equal((0.0, 0.0, 1.0), Apply(new Point3(0, 1, 0), MatrixUtility.CreateRotationX(quarter)));
            Assert.Equal((0.0, 0.0, -1.0), Apply(new Point3(1, 0, 0), MatrixUtility.CreateRotationY(quarter)));
            Assert.Equal((0.0, 1.0, 0.0), Apply(new Point3(1, 0, 0), MatrixUtility.CreateRotationZ(quarter)));
            Assert.Equal((2.0, 3.0, 4.0), Apply(new Point3(1, 1, 1), MatrixUtility.CreateScale(2, 3, 4)));

            var move = MatrixUtility.CreateIdentity();
            move.OffsetX = 10;
            var scale = MatrixUtility.CreateScale(2, 2, 2);
            // The first matrix acts first. With (scale, move), 1 is scaled to 2 and then moved to
            // 12. With (move, scale), 1 is moved to 11 and then scaled to 22.
            Assert.Equal((12.0, 0.0, 0.0), Apply(new Point3(1, 0, 0), MatrixUtility.ApplyMatrixToMatrix(scale, move)));
            Assert.Equal((22.0, 0.0, 0.0), Apply(new Point3(1, 0, 0), MatrixUtility.ApplyMatrixToMatrix(move, scale)));

            var projection = MatrixUtility.CreateProjection(quarter, 1, 1, 11);
            // With these arguments, depth 1 maps to 0 and depth 11 maps to 1. Depth 2 maps to
            // 0.55, and x and y of 1 become 0.5.
            Assert.Equal((0.5, 0.5, 0.55), Apply(new Point3(1, 1, 2), projection));
            Assert.Equal(0.0, Apply(new Point3(0, 0, 1), projection).Item3);
            Assert.Equal(1.0, Apply(new Point3(0, 0, 11), projection).Item3);
            var screen = MatrixUtility.TransformTo2D(new Point3(1, 1, 2), projection, new Size(200, 100));
            // On a 200 by 100 screen, x 0.5 lands at 150 and y 0.5 lands at 25. Z keeps the
            // original depth of 2.
            Assert.Equal((150.0, 25.0, 2.0), (Math.Round(screen.X, 6), Math.Round(screen.Y, 6), screen.Z));
            var centre = MatrixUtility.TransformTo2D(new Point3(5, 5, 0), projection, new Size(200, 100));
            // The point (5, 5, 0) lands at the centre of the screen, (100, 50).
            Assert.Equal((100.0, 50.0), (centre.X, centre.Y));

            Assert.Equal(Math.PI, MatrixUtility.DegToRad(180), 6);
            Assert.Equal(180.0, MatrixUtility.RadToDeg(Math.PI), 9);
        }
    }

    public class SpriteRulesTests
    {
        public SpriteRulesTests()
        {
            // Sprites read their images from the game's folder and brushes from SpaceAce.App.
            Game.Start();
        }

        /// <summary>
        /// The visual's first child canvas holds one element per frame, and exactly one of them is
        /// visible.
        /// </summary>
        private static UIElement Shown(GameVisual v) =>
            ((Canvas)v.Children[0]).Children.Single(c => c.Visibility == Visibility.Visible);

        [Fact]
        public void GameVisual_FrameListRepeatsEachFrameForItsDelay()
        {
            var v = new GameVisual(string.Empty, 0, 1);
            v.Add1TimeAnimation(3, 2);
            // Three frames with a delay of 2 each give the list 0,0,1,1,2,2. A delay of 0 gives an
            // empty list, and UpdateFrame must still run on that empty list without throwing.
            Assert.Equal(new[] { 0, 0, 1, 1, 2, 2 }, v.Frames);
            var none = new GameVisual(string.Empty, 0, 1);
            none.Add1TimeAnimation(3, 0);
            Assert.Empty(none.Frames);
            none.UpdateFrame();
        }

        [Fact]
        public void GameVisual_UpdateFramePlaysOnceLoopsRunsBackwardAndWaits()
        {
            var v = new GameVisual("images/Spark", 4, 1);
            var frames = ((Canvas)v.Children[0]).Children;
            // With four frames, three updates reach the last frame, 3. The fourth update stops the
            // visual and leaves it on frame 3.
            for (int i = 0; i < 3; i++) v.UpdateFrame();
            Assert.Equal(3, v.CurrentFrame);
            Assert.Same(frames[3], Shown(v));
            v.UpdateFrame();
            Assert.Equal(PlayState.Stopped, v.PlayState);
            Assert.Equal(3, v.CurrentFrame);

            v.PlayState = PlayState.Forward;
            v.LoopState = LoopState.Loop;
            // In Loop mode, moving forward from frame 3 wraps to frame 0.
            v.UpdateFrame();
            Assert.Equal(0, v.CurrentFrame);
            Assert.Same(frames[0], Shown(v));

            v.PlayState = PlayState.Backward;
            // Moving backward from frame 0 wraps to frame 3 while looping. In PlayOnce mode it
            // stops instead.
            v.UpdateFrame();
            Assert.Equal(3, v.CurrentFrame);
            v.LoopState = LoopState.PlayOnce;
            v.CurrentFrame = 0;
            v.UpdateFrame();
            Assert.Equal(PlayState.Stopped, v.PlayState);

            v.PlayState = PlayState.Forward;
            v.Wait = 2;
            // A Wait of 2 holds frame 0 through two updates, and the third update advances to
            // frame 1.
            v.UpdateFrame();
            v.UpdateFrame();
            Assert.Equal(0, v.CurrentFrame);
            v.UpdateFrame();
            Assert.Equal(1, v.CurrentFrame);
        }

        private static GameVisual Box(double x, double y, double w, double h)
        {
            var v = new GameVisual(string.Empty, 0, 1) { Width = w, Height = h };
            v.x = x;
            v.y = y;
            return v;
        }

        [Fact]
        public void GameVisual_HitTestsBoxesPointsAndCollisionPoints()
        {
            var a = Box(0, 0, 10, 10);
            // A box at (8,8) overlaps a box at (0,0) when both are 10 wide, and so does a box
            // wholly inside the other, whichever box does the test.
            Assert.True(a.HitTest(Box(8, 8, 10, 10)));
            Assert.False(a.HitTest(Box(20, 20, 10, 10)));
            Assert.True(Box(0, 0, 100, 100).HitTest(Box(40, 40, 5, 5)));
            Assert.True(Box(40, 40, 5, 5).HitTest(Box(0, 0, 100, 100)));
            // Two crossing bars with no corner inside the other do not hit.
            Assert.False(Box(0, 40, 100, 10).HitTest(Box(40, 0, 10, 100)));

            Assert.True(a.HitTest(new Point(0, 0)));
            // The right edge, x 10, is outside a box that is 10 wide, but the origin is inside.
            Assert.False(a.HitTest(new Point(10, 5)));
            // A box whose corner touches at (10,10) counts as a rough hit, a box 20 px away does
            // not, and null gives false.
            Assert.True(Box(10, 10, 8, 8).RoughHitTest(a));
            Assert.False(Box(30, 0, 10, 10).RoughHitTest(a));
            Assert.False(a.RoughHitTest(null));

            var s = Box(0, 0, 40, 20);
            s.CollisionPoints = new[] { new Point(0, 0), new Point(10, 10), new Point(30, 10) };
            s.UpdateTransformedPoints();
            // A 10 by 10 rect at (5,5) covers only the point (10,10) and gives 1. Widening it to
            // 30 also covers (30,10) and gives 999. A rect covering no point gives -1.
            Assert.Equal(1, s.HitTest(new Point(5, 5), new Size(10, 10), 0, 3));
            Assert.Equal(999, s.HitTest(new Point(5, 5), new Size(30, 10), 0, 3));
            Assert.Equal(-1, s.HitTest(new Point(50, 50), new Size(10, 10), 0, 3));
            Assert.Equal(1, s.HitTest(new Point(25, 5), new Size(10, 10), 1, 2));
            // Another visual is tested where its transform puts it.
            Assert.Equal(1, s.HitTest((UIElement)Box(5, 5, 10, 10), 0, 3));

            s.Rotation = 90;
            var turned = s.GetTransformedCollisionPoints(2, 1).Single();
            // For example, around the centre (20,10), the point (30,10) lies 10 to the right and
            // turns to 10 below, at (20,20).
            Assert.Equal((20.0, 20.0), (Math.Round(turned.X, 4), Math.Round(turned.Y, 4)));
            var ahead = s.GetDirection(new Point(0, -1));
            // Up, (0,-1), turned by 90 gives (1,0).
            Assert.Equal((1.0, 0.0), (Math.Round(ahead.X, 4), Math.Round(ahead.Y, 4)));
        }

        [Fact]
        public void Planet_HitUsesDefenseDrainsHealthAndDiesOnce()
        {
            var planet = new Planet("images/Moon") { Defense = 0.5 };
            planet.AddImage("images/Moon_2.png", false);
            int died = 0;
            planet.Died += (s, e) => died++;
            // Child 1 of the canvas is the Moon_2 image just added.
            var overlay = ((Canvas)planet.Children[0]).Children[1];

            planet.Hit(0.2);
            planet.Update();
            Assert.Equal(Visibility.Visible, overlay.Visibility);
            for (int i = 0; i < 24; i++) planet.Update();
            // A defence of 0.5 halves the hit, so 0.2 costs 0.1 and HP ends at 0.9. The overlay
            // shown by the hit is hidden again after 25 updates.
            Assert.Equal(0.9, planet.HP, 9);
            Assert.Equal(Visibility.Collapsed, overlay.Visibility);
            Assert.False(planet.IsDead);

            planet.Hit(1.8);
            // 1.8 × 0.5 = 0.9 takes the remaining HP to zero, and a further hit does not raise
            // Died again.
            Assert.True(planet.IsDead);
            planet.Hit(1.0);
            Assert.Equal(1, died);
        }

        private sealed class Walker : Character
        {
            public Walker() : base(string.Empty, 0, 1) { }
            /// <summary>
            /// This exposes the protected GetNextPosition so the test can call it.
            /// </summary>
            public Point Next(Point dir) => this.GetNextPosition(dir, 0);
        }

        [Fact]
        public void Character_MovesInCheckedStepsAndDiesAtZeroUnlessTheDeathIsCancelled()
        {
            var w = new Walker();
            w.x = 10;
            Assert.Equal(new Point(14, 0), w.Next(new Point(4, 0)));
            w.CanCharacterMove += (s, e) => e.Cancel = e.NewPosition.X > 12;
            // The handler cancels any position past 12, and the move stops at 12 rather than 10,
            // so the move is checked in steps.
            Assert.Equal(new Point(12, 0), w.Next(new Point(4, 0)));

            var c = new Character(string.Empty, 0, 1);
            c.WeaponHit(0.5);
            Assert.False(c.IsDead);
            c.WeaponHit(0.5);
            Assert.True(c.IsDead);
            // Two hits of 0.5 bring HP to exactly 0, and the character dies.
            Assert.Equal(0.0, c.HP);

            var spared = new Character(string.Empty, 0, 1);
            spared.CharacterDied += (s, e) => e.Cancel = true;
            spared.WeaponHit(2.0);
            // Cancelling CharacterDied keeps the character alive even after a hit of 2.0.
            Assert.False(spared.IsDead);
        }

        private static Rect ClipOf(HealthBar bar) => ((RectangleGeometry)bar.Children[0].Clip).Rect;

        [Fact]
        public void HealthBar_ClampsAtZeroAndClipsAcrossOrFromTheTop()
        {
            var bar = new HealthBar();
            bar.Value = -1;
            // A negative value is clamped to 0, but a value above 1 is kept.
            Assert.Equal(0.0, bar.Value);
            bar.Value = 1.5;
            Assert.Equal(1.5, bar.Value);

            bar.SetSize(new Size(24, 6));
            bar.Value = 0.75;
            // A wide bar clips across. At 24 by 6, a value of 0.75 gives width 18 (0.75 × 24) and
            // height 4.
            Assert.Equal(new Rect(0, 0, 18, 4), ClipOf(bar));
            bar.SetSize(new Size(8, 40));
            bar.Value = 0.25;
            // A tall bar clips from the top. At 8 by 40, a value of 0.25 leaves the clip starting
            // at y 30, which is 40 × (1 − 0.25). With MaxValue 100, a value of 50 starts it at 20.
            Assert.Equal(new Rect(0, 30, 6, 40), ClipOf(bar));
            bar.MaxValue = 100;
            bar.Value = 50;
            Assert.Equal(new Rect(0, 20, 6, 40), ClipOf(bar));
        }

        [Fact]
        public void FlarePart_StepsTowardItsTargetOrJumps()
        {
            var image = new Image();
            var part = new FlarePart(image, 24);
            var at = (TranslateTransform)image.RenderTransform;
            // A new part starts at opacity 0.3.
            Assert.Equal(0.3, image.Opacity, 9);
            part.initPosition(0, 0);
            part.MoveTo(30, 0);
            part.Update();
            // Moving from 0 toward 30 takes steps of 10 per update, reaching the target exactly on
            // the third update.
            Assert.Equal(10.0, at.X, 9);
            part.Update();
            Assert.Equal(20.0, at.X, 9);
            part.Update();
            Assert.Equal(30.0, at.X);

            // With 0 as the second argument, a single update jumps straight to the target.
            var quick = new FlarePart(new Image(), 0);
            quick.MoveTo(5, 7);
            quick.Update();
            Assert.Equal((5.0, 7.0), (((TranslateTransform)quick.Visual.RenderTransform).X,
                ((TranslateTransform)quick.Visual.RenderTransform).Y));
        }

        [Fact]
        public void Bonus_SwapsColourFadesRisesAndRemovesItself()
        {
            var blue = ((SolidColorBrush)App.Current.Resources["BonusTextBlue"]).Color;
            var purple = ((SolidColorBrush)App.Current.Resources["BonusTextPurple"]).Color;
            var bonus = new Bonus(100, 12);
            var main = (Canvas)bonus.Children[0];
            var text = (TextBlock)main.Children[0];
            int removed = 0;
            bonus.RemoveElement += (s, e) => removed++;
            Assert.Equal("100 PTS", text.Text);

            // On the first update the text turns blue, and after six updates it is purple.
            bonus.Update();
            Assert.Equal(blue, ((SolidColorBrush)text.Foreground).Color);
            Assert.Equal(1.0, main.Opacity);
            for (int i = 0; i < 5; i++) bonus.Update();
            Assert.Equal(purple, ((SolidColorBrush)text.Foreground).Color);
            // After six updates the opacity is 0.7 and the bonus has risen to y -6.
            Assert.Equal(0.7, main.Opacity, 9);
            Assert.Equal(-6.0, bonus.y);
            for (int i = 0; i < 10; i++) bonus.Update();
            // After sixteen updates it has removed itself exactly once and sits at y -12.
            Assert.Equal(1, removed);
            Assert.Equal(-12.0, bonus.y);

            // Recycle gives a new value and puts the opacity back to 1.
            bonus.Recycle(50, 3);
            Assert.Equal("50 PTS", text.Text);
            Assert.Equal(1.0, main.Opacity);
        }

        [Fact]
        public void DropShip_GrowsWhileEnteringThenCrossesDropsAndEasesItsHealthBar()
        {
            var ship = new DropShip("images/AlienShip4", 2) { Type = DropShipType.Rocket, TargetDirection = -1, TargetZValue = 11 };
            ship.SetHealthBar(135);
            ship.ScaleTransform.ScaleX = -0.01;
            for (int i = 0; i < 10; i++) ship.Update();
            // While entering, the scale grows by 0.001 per update; ScaleY is positive while ScaleX
            // keeps the negative sign of a ship facing left.
            Assert.Equal(-0.02, ship.ScaleTransform.ScaleX, 9);
            Assert.Equal(0.02, ship.ScaleTransform.ScaleY, 9);
            ship.ScaleTransform.ScaleX = -0.9995;
            ship.Update();
            // A scale within one step of 1 snaps to exactly -1.
            Assert.Equal(-1.0, ship.ScaleTransform.ScaleX);
            var bar = ship.Children.OfType<HealthBar>().Single();
            // The health bar stays hidden while the ship is entering.
            Assert.Equal(Visibility.Collapsed, bar.Visibility);

            int drops = 0;
            ship.DoDrop += (s, e) => drops++;
            ship.DropTime = 3;
            ship.DoneEntering();
            Assert.False(ship.IsEntering);
            // With TargetDirection -1, the ship heads left and down at (-1, 0.5), with speed 4 on
            // both axes. It is turned 30 degrees and moved to its target z, 11.
            Assert.Equal(new Point(-1, 0.5), ship.Direction);
            Assert.Equal(new Point(4, 4), ship.Speed);
            Assert.Equal(30.0, ship.Rotation);
            Assert.Equal((-1.0, 1.0), (ship.ScaleTransform.ScaleX, ship.ScaleTransform.ScaleY));
            Assert.Equal(11, ship.z);
            Assert.Equal(Visibility.Visible, bar.Visibility);

            // The first drop waits the default 50 ticks; later ones come every DropTime.
            for (int i = 0; i < 49; i++) ship.Update();
            Assert.Equal(0, drops);
            ship.Update();
            Assert.Equal(1, drops);
            for (int i = 0; i < 3; i++) ship.Update();
            Assert.Equal(2, drops);

            // Each UpdateHealth moves the bar 0.05 toward HP, whichever way HP moved: 1.0 to 0.95
            // to 0.9, then back to 0.95.
            ship.HP = 0.9;
            ship.UpdateHealth();
            Assert.Equal(0.95, bar.Value, 9);
            ship.UpdateHealth();
            Assert.Equal(0.9, bar.Value);
            ship.HP = 1.0;
            ship.UpdateHealth();
            Assert.Equal(0.95, bar.Value, 9);

            // A pool recycles it through the base class, and it enters again.
            ((GameVisual)ship).Recycle();
            // After the recycle, the ship is entering again.
            Assert.True(ship.IsEntering);
        }

        [Fact]
        public void Junk_ShrinksTowardItsTargetAndTimesOutOnce()
        {
            // The Moon's position and size are set here, because Junk reads them from Common.
            Common.MoonPosition = new Point(10, 350);
            Common.MoonSize = new Size(620, 130);
            var junk = new Junk("images/Junk1", 1);
            int removed = 0;
            junk.RemoveElement += (s, e) => removed++;
            junk.Status = Status.ClippedOfBottom;
            junk.Update();
            Assert.True(junk.TargetingMoon);
            // Junk clipped at the bottom targets the Moon. It gets 149 frames to live, a scale of
            // 0.747 and a rotation of 5.
            Assert.Equal(149, junk.FrameTimeout);
            Assert.Equal(0.747, junk.ScaleTransform.ScaleX, 9);
            Assert.Equal(5.0, junk.Rotation);
            for (int i = 0; i < 148; i++) junk.Update();
            Assert.Equal(0, removed);
            junk.Update();
            junk.Update();
            // No removal happens in the first 149 updates. By the 151st, RemoveElement has fired
            // exactly once.
            Assert.Equal(1, removed);

            var high = new Junk("images/Junk1", 1) { Status = Status.ClippedOfTop };
            high.x = 334;
            high.Update();
            // Junk clipped at the top chooses by x: 334 targets the Sun, and 335 targets the
            // Earth.
            Assert.True(high.TargetingSun);
            var east = new Junk("images/Junk1", 1) { Status = Status.ClippedOfTop };
            east.x = 335;
            east.Update();
            Assert.True(east.TargetingEarth);
        }

        [Fact]
        public void Explosion_RemovesItselfWhenItsFramesEnd()
        {
            var explosion = new Explosion("images/Spark", 4, 5);
            int removed = 0, finished = 0;
            explosion.RemoveElement += (s, e) => removed++;
            explosion.Finished += (s, e) => finished++;
            for (int i = 0; i < 19; i++) explosion.Update();
            Assert.Equal(0, removed);
            explosion.Update();
            // Four frames with a delay of 5 last 20 updates. The twentieth update raises
            // RemoveElement and Finished once each.
            Assert.Equal((1, 1), (removed, finished));

            explosion.Recycle();
            // Recycle plays the explosion forward again from frame 0.
            Assert.Equal(PlayState.Forward, explosion.PlayState);
            Assert.Equal(0, explosion.CurrentFrame);
        }
    }
}
