/*
 * Defines the player's ship: an animated character with a score, two trails of flare sprites and a
 * padded rectangle collision check. SetupFlare builds both trails and adds their visuals to the
 * ship. After that, Update advances the base animation and every flare part each frame, and
 * PositionUpdated moves the parts to follow the ship. Update reads both lists without a null
 * check, so SetupFlare has to run before the first Update.
 */
namespace SpaceAce.Components
{
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using System.Windows.Media.Imaging;
    using Liquid;

    public class Player : Character
    {
        /// <summary>
        /// Flare1 and Flare2 are walked together by the same index, so Flare2 must hold at least as
        /// many parts as Flare1.
        /// </summary>
        private List<FlarePart> Flare1;
        private List<FlarePart> Flare2;

        public int Score { get; set; }
        public Player(string image, int count) : base(image, count, 4)
        {
            // Looping makes the ship's frame animation repeat instead of stopping after the last
            // frame.
            LoopState = LoopState.Loop;
            Score = 0; 
        }

        public void SetupFlare(Canvas host)
        {
            int i;
            int y_offset = 10, x_offset = 18;

            Flare1 = new List<FlarePart>();
            Flare2 = new List<FlarePart>();

            // Each trail gets 20 parts, and part i is given i * 2, so the values run 0, 2, … 38.
            for (i = 0; i < 20; i++)
            {
                System.Windows.Controls.Image flareImage = new System.Windows.Controls.Image
                {
                    Source = new BitmapImage(new Uri("images/flare.png", UriKind.Relative)),
                    Stretch = Stretch.None
                };

                FlarePart flare = new FlarePart(flareImage, i * 2 );
                flare.initPosition(x + x_offset, y + y_offset);
                Flare1.Add(flare);
                // Inserting at index 0 puts each flare behind everything added before it, so the
                // trail draws under the ship.
                Children.Insert(0, flare.Visual);
            }

            for (i = 0; i < 20; i++)
            {
                System.Windows.Controls.Image flareImage = new System.Windows.Controls.Image
                {
                    Source = new BitmapImage(new Uri("images/flare.png", UriKind.Relative)),
                    Stretch = Stretch.None
                };

                FlarePart flare = new FlarePart(flareImage, i * 2);
                flare.initPosition(x + x_offset, y + y_offset);
                Flare2.Add(flare);
                Children.Insert(0, flare.Visual);
            }
        }

        public override void Update()
        {
            base.Update();

            for (int i = 0; i < Flare1.Count; i++)
            {
                Flare1[i].Update();
                Flare2[i].Update();
            }
        }

        public override bool HitTest(GameVisual element)
        {
            // simplified collision detection

            double w = Height * 0.5;
            // The player box is shifted left by half its Height, not its Width.
            Rect r1 = new Rect(x - w, y, Width, Height);
            // The element box starts 5 up and left but grows by 5, so only its left and top edges
            // are padded: an element at (100,50) sized 10x10 spans 95–110 by 45–60.
            Rect r2 = new Rect(element.x - 5, element.y - 5, element.Width + 5, element.Height + 5);

            // are any corners of r2 inside r1

            if ((r2.Left >= r1.Left && r2.Left < r1.Right && r2.Top >= r1.Top && r2.Top < r1.Bottom) ||
                (r2.Right >= r1.Left && r2.Right < r1.Right && r2.Top >= r1.Top && r2.Top < r1.Bottom) ||
                (r2.Left >= r1.Left && r2.Left < r1.Right && r2.Bottom >= r1.Top && r2.Bottom < r1.Bottom) ||
                (r2.Right >= r1.Left && r2.Right < r1.Right && r2.Bottom >= r1.Top && r2.Bottom < r1.Bottom))
                return true;

            // are any corners of r1 inside r2

            if ((r1.Left >= r2.Left && r1.Left < r2.Right && r1.Top >= r2.Top && r1.Top < r2.Bottom) ||
                (r1.Right >= r2.Left && r1.Right < r2.Right && r1.Top >= r2.Top && r1.Top < r2.Bottom) ||
                (r1.Left >= r2.Left && r1.Left < r2.Right && r1.Bottom >= r2.Top && r1.Bottom < r2.Bottom) ||
                (r1.Right >= r2.Left && r1.Right < r2.Right && r1.Bottom >= r2.Top && r1.Bottom < r2.Bottom))
                return true;

            return false;
        }

        public override void PositionUpdated()
        {
            // Flare1 is null until SetupFlare has run, so position changes before then move only
            // the ship.
            if (Flare1 != null)
            {
                int i;
                double x_offset = 8;
                double y_offset = 18;

                for (i = 0; i < Flare1.Count; i++)
                {
                    // Each part sits 0.6 lower than the one before, so 20 parts span 11.4 units.
                    // The second trail is 59 to the right. The first call replaces the offsets
                    // used in SetupFlare.
                    Flare1[i].MoveTo(x + x_offset, y + y_offset + i * 0.6);
                    Flare2[i].MoveTo(x + x_offset + 59, y + y_offset + i * 0.6);
                }
            }
        }

    }

}
