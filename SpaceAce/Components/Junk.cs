/*
 * Animated debris that fades in over its first ten updates. Once its Status says it has left the
 * play area, it is sent on a timed drift toward the moon, sun or earth while it spins and shrinks,
 * then deletes itself. Each Targeting flag is set once, so the drift target is picked only on the
 * first qualifying update. Reset and Recycle return an instance to its starting state for reuse.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace SpaceAce.Components
{
    public class Junk : GameVisual
    {
        public int FrameTimeout { get; set; }
        public Status Status { get; set; }
        public bool StuckToPlayer { get; set; }
        public bool TargetingEarth { get; set; }
        public bool TargetingSun { get; set; }
        public bool TargetingMoon { get; set; }
        public double Strength { get; set; }
        public int Value { get; set; }
        public int JunkType { get; set; }

        private int _ticksAlive;

        public Junk(string image, int count) : base(image, count, 5)
        {
            LoopState = LoopState.Loop;
            Status = Status.Normal;
            StuckToPlayer = false;
            TargetingEarth = false;
            TargetingSun = false;
            TargetingMoon = false;
            FrameTimeout = 0;
            Strength = 0.02;
            // Fade-in counter, counted down by Update over ten calls.
            _ticksAlive = 10;
        }

        public override void Reset()
        {
            base.Reset();
            LoopState = LoopState.Loop;
            PlayState = PlayState.Forward;
            Status = Status.Normal;
            StuckToPlayer = false;
            TargetingEarth = false;
            TargetingSun = false;
            TargetingMoon = false;
            FrameTimeout = 0;
            Strength = 0.02;
            _ticksAlive = 10;
        }

        public void Recycle(string image, int count)
        {
            // 5 is the same third base argument the constructor passes.
            Recycle(image, count, 5);
            PlayState = PlayState.Forward;
        }

        public void StopAnimating()
        {
            PlayState = PlayState.Stopped;
            // Caches the now-static visual as a bitmap, since its frames no longer change.
            _main.CacheMode = new BitmapCache();
        }

        public override void Update()
        {
            Point destination;
            if (Status == Status.ClippedOfBottom)
            {
                if (!TargetingMoon)
                {
                    TargetingMoon = true;
                    Point moon = Common.MoonPosition;
                    double mx = moon.X + Common.MoonSize.Width * 0.5;
                    double my = moon.Y + Common.MoonSize.Height * 0.5;
                    // The target is the moon's centre less half this piece's size, jittered
                    // horizontally by 128 minus Random.Next(258), which gives -129..128, and
                    // vertically by -31..32.
                    destination = new Point(mx - Width * 0.5 + (128 - Common.Random.Next(258)), my - Height * 0.5 + (32 - Common.Random.Next(64)));
                    // Direction is the full displacement divided by 150, the same count as
                    // FrameTimeout, after which the piece is deleted.
                    Direction = new Point((destination.X - x) / 150, (destination.Y - y) / 150);
                    FrameTimeout = 150;
                    Speed = new Point(1, 1);
                }
            }
            else if (Status == Status.ClippedOfTop && !TargetingSun && !TargetingEarth)
            {
                // Pieces leaving the top left of x 335 head for the sun with jitter of -7..8; the
                // rest head for the earth with jitter of -31..32.
                if (x < 335)
                {
                    TargetingSun = true;
                    Point sun = Common.SunPosition;
                    double sx = sun.X + Common.SunSize.Width * 0.5;
                    double sy = sun.Y + Common.SunSize.Height * 0.5;
                    destination = new Point(sx - Width * 0.5 + (8 - Common.Random.Next(16)), sy - Height * 0.5 + (8 - Common.Random.Next(16)));
                    Direction = new Point((destination.X - x) / 150, (destination.Y - y) / 150);
                    FrameTimeout = 150;
                    Speed = new Point(1, 1);
                }
                else
                {
                    TargetingEarth = true;
                    Point earth = Common.EarthPosition;
                    double ex = earth.X + Common.EarthSize.Width * 0.5;
                    double ey = Common.EarthPosition.Y + Common.EarthSize.Height * 0.5;
                    destination = new Point(ex - Width * 0.5 + (32 - Common.Random.Next(64)), ey - Height * 0.5 + (32 - Common.Random.Next(64)));
                    Direction = new Point((destination.X - x) / 150, (destination.Y - y) / 150);
                    FrameTimeout = 150;
                    Speed = new Point(1, 1);
                }
            }

            if (TargetingSun || TargetingEarth || TargetingMoon)
            {
                if (ScaleTransform.ScaleX >= 1)
                {
                    // On the first targeting frame a full scale snaps down to 0.75. It then loses
                    // 0.003 per update, so after 150 updates it is about 0.30, and 0.1 is a floor.
                    ScaleTransform.ScaleX = 0.75;
                }
                ScaleTransform.ScaleX -= 0.003;
                if (ScaleTransform.ScaleX < 0.1)
                {
                    ScaleTransform.ScaleX = 0.1;
                }
                ScaleTransform.ScaleY = ScaleTransform.ScaleX;
            }

            if (Status == Status.Reflected || Status == Status.ClippedOfBottom || Status == Status.ClippedOfTop)
            {
                Rotation += 5.00;
            }

            if (FrameTimeout > 0)
            {
                FrameTimeout--;
                // Zero means no timeout is running; the piece is deleted on the update where the
                // count reaches zero.
                if (FrameTimeout == 0)
                {
                    Delete();
                }
            }

            base.Update();

            if (_ticksAlive > 0)
            {
                _ticksAlive--;
                // Opacity climbs 0.1 per update, from 0.1 on the first to 1.0 on the tenth, after
                // which it is left alone.
                _main.Opacity = (10 - _ticksAlive) * 0.1;
            }
        }
    }
}
