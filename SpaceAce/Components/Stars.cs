/*
 * A .jpg background that turns 0.0025 per Update after the base update. Its SetCache override does
 * nothing.
 */
using System.Windows;
using System.Windows.Controls;

namespace SpaceAce.Components
{
    public class Stars : GameVisual
    {
        public Stars(string image) : base(image, ".jpg", 1, 1) { }

        protected override void SetCache() { }

        public override void Update()
        {
            base.Update();

            Rotation += 0.0025;
        }
    }
}
