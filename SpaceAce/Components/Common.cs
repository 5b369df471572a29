/*
 * Process-wide static state shared by the game, with geometry helpers. It holds the level number,
 * random generator, pause flag, sun, earth and moon placement, sound switches and a tick counter.
 * The static constructor builds WebsiteURL from the host's source URI, and MusicWebsiteURL chooses
 * its value starting from that. MeasureLine, CalculateAngle and the distance and direction helpers
 * are pure functions of their arguments.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using SpaceAce;

namespace SpaceAce.Components
{
    public static class Common
    {
        public const bool IsRelease = false;

        public static int LevelNo  { get; set; }
        public static string WebsiteURL { get; set; }        

        public static Random Random { get; set; }
        
        public static int TicksToNextPost { get; set; }

        public static string Username { get; set; }
        public static string InstanceID { get; set; }

        public static Point SunPosition { get; set; }
        public static Size SunSize { get; set; }
        public static Point EarthPosition { get; set; }
        public static Size EarthSize { get; set; }
        public static Point MoonPosition { get; set; }
        public static Size MoonSize { get; set; }

        private static bool _isPaused;
        public static bool IsPaused
        {
            get
            {
                return _isPaused;
            }
        }

        /// <summary>
        /// WebsiteURL is returned as is when it contains "localhost" (case-insensitive). Otherwise
        /// a non-empty "mip" application resource is used, and failing that a fixed fallback
        /// address.
        /// </summary>
        public static string MusicWebsiteURL
        {
            get
            {
                if (WebsiteURL.ToLower().Contains("localhost")) return WebsiteURL;

                if (App.Current.Resources.Contains("mip") && App.Current.Resources["mip"].ToString().Length > 0)
                {
                    return App.Current.Resources["mip"].ToString(); 
                }

                return "http://www.games.example/";
            }
        }

        public static bool IsFirstPlay { get; set; }

        public static bool IsSfxEnabled { get; set; }
        public static bool IsMusicEnabled { get; set; }
        
        public static int Ticks { get; set; }
    
        private static int _nextUnitID = 0;
        /// <summary>
        /// Each read returns the current value and then increments it, so successive reads give 0,
        /// 1, 2 and so on.
        /// </summary>
        public static int NextUnitIndex 
        { 
            get 
            {
                return _nextUnitID++;
            } 
        }
 
        static Common()
        {
            // The seed is only the millisecond part of the clock, so there are just 1000 possible
            // seeds.
            Random = new Random(DateTime.Now.Millisecond);

            TicksToNextPost = 5;

            Username = string.Empty;
            InstanceID = string.Empty;

            IsSfxEnabled = true;
            IsMusicEnabled = true;
            
            SunPosition = new Point();
            SunSize = new Size();
            EarthPosition = new Point();
            EarthSize = new Size();
            MoonPosition = new Point();
            MoonSize = new Size();

            IsFirstPlay = false;

            // The segments before the first "clientbin" segment (case-insensitive) are joined back
            // with '/'. For segments scheme, empty, host, app, ClientBin, file, this gives
            // scheme//host/app/. If no such segment exists, the whole URI is kept.
            var parts = App.Current.Host.Source.AbsoluteUri.Split('/');
            var path = string.Empty;

            foreach (var part in parts)
            {
                if (part.ToLower() == "clientbin")
                {
                    break;
                }

                path += part + "/";
            }

            // Trimming and re-appending guarantees exactly one trailing slash.
            WebsiteURL = path.TrimEnd('/') + "/";
        }

        /// <summary>
        /// When music is enabled, the track restarts from position zero. Otherwise it is stopped.
        /// </summary>
        public static void PlayMusic(MediaElement music)
        {
            if (IsMusicEnabled)
            {
                music.Position = new TimeSpan(0);
                music.Play();
            }
            else
            {
                StopMusic(music);
            }
        }

        public static void StopMusic(MediaElement music)
        {
            music.Stop();
        }

        public static void SetPausedState(bool state)
        {
            _isPaused = state;
        }

        public static void Post()
        {
            TicksToNextPost = 0;
        }

        public static void Debug(object o)
        {
        }

        /// <summary>
        /// Estimates distance by counting diagonal steps at 1.4 and straight steps at 1, after
        /// truncating the differences to int. For example, (0,0) to (3,5) gives 3*1.4 + 2 = 6.2,
        /// while the exact value is about 5.83.
        /// </summary>
        public static double MeasureLine(Point a, Point b)
        {
            double length = 0.0;

            int xDiff = (int)(a.X - b.X);
            int yDiff = (int)(a.Y - b.Y);

            if (xDiff < 0) xDiff = -xDiff;
            if (yDiff < 0) yDiff = -yDiff;

            if (xDiff < yDiff)
            {
                length = (xDiff * 1.4) + (yDiff - xDiff);
            }
            else if (yDiff < xDiff)
            {
                length = (yDiff * 1.4) + (xDiff - yDiff);
            }
            else
            {
                length = xDiff * 1.4;
            }

            return length;
        }

        /// <summary>
        /// Wraps only once, so results land in [0,360) only for inputs in [-360,720). For example,
        /// -30 gives 330 and 370 gives 10.
        /// </summary>
        public static double NormalizeAngle(double angle)
        {   
            double val = angle;

            if (val < 0.0)
            {
                val = 360.0 + val;
            }
            else if (val >= 360.0)
            {
                val -= 360.0;
            }

            return val;
        }

        /// <summary>
        /// Zero differences are replaced by a tiny value so the division never divides by zero. In
        /// radians, atan(dy/dx) + π/2 gives 0 for a target straight up (dy negative), π/2 for one
        /// to the right and π for one below. Adding π when dx is negative covers the left half, so
        /// the angle grows clockwise from up.
        /// </summary>
        public static double CalculateAngle(Point p1, Point p2)
        {
            double[] f = new double[2];
            double a = 0.0;


            f[0] = p2.Y - p1.Y;
            f[1] = p2.X - p1.X;


            if (f[0] == 0.0) f[0] = 0.00000001;
            if (f[1] == 0.0) f[1] = 0.00000001;
            
            a = Math.Atan(f[0] / f[1]) + (Math.PI / 2);

            if (f[1] < 0.0) a += Math.PI;

            return MatrixUtility.RadToDeg(a);
        }

        /// <summary>
        /// Returns the unit vector from p1 towards p2. Equal points give 0/0, so both components
        /// are NaN.
        /// </summary>
        public static Point GetDirectionBetweenPoints(Point p1, Point p2)
        {
            double a = p2.X - p1.X;
            double b = p2.Y - p1.Y;
            double magnitude = Math.Sqrt(Math.Pow(a, 2.0) + Math.Pow(b, 2.0));

            return new Point(a / magnitude, b / magnitude);
        }

        public static double GetDistanceBetweenPoints(Point p1, Point p2)
        {
            return Math.Sqrt(Math.Pow(p2.X - p1.X, 2.0) + Math.Pow(p2.Y - p1.Y, 2.0));
        }

        public static double GetDistanceBetweenPoints(double x1, double y1, double x2, double y2)
        {
            return Math.Sqrt(Math.Pow(x2 - x1, 2.0) + Math.Pow(y2 - y1, 2.0));
        }
    }
}
