/*
 * An enemy ship that first grows into view while entering, then travels in a set direction and
 * raises DoDrop at a fixed interval. Update drives both phases: while entering it scales the
 * sprite toward full size, and after DoneEntering it counts down the drop timer. On every tick it
 * also positions the optional health bar and eases it toward HP. SetHealthBar must be called for a
 * bar to exist, and DoneEntering makes it visible.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SpaceAce.Components
{

    public enum DropShipType {
        Shuttle,
        Saucer,
        Rocket
    }

    public class DropShip : Character  {
        /// <summary>
        /// Ticks left until the next DoDrop; reloaded from DropTime after each drop.
        /// </summary>
        int _lastDrop;
        public int DropTime { get; set; }
        public DropShipType Type { get; set; }
        public double TargetDirection { get; set; }
        public int TargetZValue { get; set; }
        public int TicksTillBegin { get; set; }
        double _targetHP = 1.0;
        bool _isEntering = true;
        private HealthBar _health;
        /// <summary>
        /// Horizontal offset of the health bar from the ship's x, set by SetHealthBar.
        /// </summary>
        double _healthBarOffset;
        public bool IsEntering
        {
            get { return _isEntering; }
        }

        public event GameVisualEventHandler DoDrop;

        /// <summary>
        /// Sets the same defaults that Recycle restores, so new and pooled ships start alike in the
        /// entering phase.
        /// </summary>
        public DropShip(string image, int count) :
            base(image, count, 4)
        {
            DropTime = 50;
            _lastDrop = DropTime;
            LoopState = SpaceAce.Components.LoopState.Loop;
            Value = 10000;
            _isEntering = true;
            TargetDirection = 1.0;
            TicksTillBegin = 100;
            TargetZValue = 10;
        }

        /// <summary>
        /// Creates the bar only on the first call, so a recycled ship reuses it; each call resets
        /// it to full and keeps it hidden until DoneEntering.
        /// </summary>
        public void SetHealthBar(double xPos) {
            _healthBarOffset = xPos;
            if (_health == null) {
                _health = new HealthBar();
                this.Children.Add(_health);
                _health.SetBarBrush(Application.Current.Resources["EnergyBarRed"] as Brush);
                _health.SetSize(new Size(32, 6));
            }
            _health.Value = 1.0;
            _health.Visibility = Visibility.Collapsed;
        }

        public override void Recycle() {
            base.Recycle();
            this.PlayState = PlayState.Forward;
            DropTime = 50;
            _lastDrop = DropTime;
            LoopState = SpaceAce.Components.LoopState.Loop;
            Value = 10000;
            _isEntering = true;
            TargetDirection = 1.0;
            TicksTillBegin = 100;
            TargetZValue = 10;
        }

        /// <summary>
        /// Empty override, so no cache work runs for drop ships.
        /// </summary>
        protected override void SetCache() {
        }

        public override void Update() {
            base.Update();
            if (_isEntering == false) {
                // With DropTime 50, DoDrop fires once every 50 updates; a DropTime of 0 or less
                // makes it fire on every update.
                if (_lastDrop > 0)
                    _lastDrop--;
                if (_lastDrop <= 0) {
                    if (DoDrop != null) {
                        DoDrop.Invoke(this, null);
                    }
                    _lastDrop = DropTime;
                }

            }
            else {
                // Grows the scale magnitude by TicksTillBegin*0.00001 per update (0.001 at the
                // default 100), clamped at 1; the sign of ScaleX keeps the facing, and ScaleY
                // takes the magnitude so the sprite is never flipped vertically.
                if (ScaleTransform.ScaleX < 0) {
                    ScaleTransform.ScaleX -= TicksTillBegin*0.00001;
                    if (ScaleTransform.ScaleX < -1) {
                        ScaleTransform.ScaleX = -1;
                    }
                    ScaleTransform.ScaleY = -ScaleTransform.ScaleX;
                }
                else {
                    ScaleTransform.ScaleX += TicksTillBegin * 0.00001;
                    if (ScaleTransform.ScaleX > 1) {
                        ScaleTransform.ScaleX = 1;
                    }
                    ScaleTransform.ScaleY = ScaleTransform.ScaleX;
                }
            }

            // UpdateHealth needs the bar, so it runs only after SetHealthBar.
            if (_health != null) {
                UpdateHealth();

                Canvas.SetLeft(_health, x + _healthBarOffset);
                Canvas.SetTop(_health, y);
                _health.Update();
            }
        }

        /// <summary>
        /// Ends the entering phase. Rockets head diagonally at speed 4,4, while other types move
        /// horizontally; all snap to full size facing their travel direction.
        /// </summary>
        public void DoneEntering() {
            _isEntering = false;
            if (Type == DropShipType.Rocket) {
                Direction = new Point(TargetDirection, 0.5);
                Speed = new Point(4, 4);
                if (TargetDirection < 0) {
                    Rotation = 30;
                }
                else {
                    Rotation = 30;
                }
            }
            else {
                Direction = new Point(TargetDirection, 0);
            }
            if (Direction.X < 0) {
                ScaleTransform.ScaleX = -1;
            }
            else {
                ScaleTransform.ScaleX = +1;
            }
            ScaleTransform.ScaleY = 1.0;

            if (_health != null) {
                _health.Visibility = Visibility.Visible;
            }

            // Moves the ship to its target layer once it is in play.
            z = TargetZValue;
        }

        /// <summary>
        /// Moves the shown value toward HP by at most 0.05 per call; from 1.0 toward HP 0.6 it
        /// steps 0.95, 0.90 and so on, then clamps to 0.6 after eight calls. Requires the bar to
        /// exist.
        /// </summary>
        public void UpdateHealth()
        {
            if (HP < _health.Value) {
                _health.Value -= 0.05;
                if (HP > _health.Value) {
                    _health.Value = HP;
                }
            }
            else if (HP > _health.Value) {
                _health.Value += 0.05;
                if (HP < _health.Value) {
                    _health.Value = HP;
                }
            }
        }

        /// <summary>
        /// Returns true if any corner of either rectangle lies inside the other, with left and top
        /// edges inclusive and right and bottom edges exclusive.
        /// </summary>
        public override bool HitTest(GameVisual element) {
            Rect r1 = new Rect(x, y, Width, Height);
            // The other element's box is shifted 5 up and left and made 5 taller before testing.
            Rect r2 = new Rect(element.x-5, element.y-5, element.Width, element.Height+5);

            if (r2.Left >= r1.Left && r2.Left < r1.Right
                && r2.Top >= r1.Top && r2.Top < r1.Bottom)
                return true;
            if (r2.Right >= r1.Left && r2.Right < r1.Right
                && r2.Top >= r1.Top && r2.Top < r1.Bottom)
                return true;
            if (r2.Left >= r1.Left && r2.Left < r1.Right
                && r2.Bottom >= r1.Top && r2.Bottom < r1.Bottom)
                return true;
            if (r2.Right >= r1.Left && r2.Right < r1.Right
                && r2.Bottom >= r1.Top && r2.Bottom < r1.Bottom)
                return true;

            if (r1.Left >= r2.Left && r1.Left < r2.Right
                && r1.Top >= r2.Top && r1.Top < r2.Bottom)
                return true;
            if (r1.Right >= r2.Left && r1.Right < r2.Right
                && r1.Top >= r2.Top && r1.Top < r2.Bottom)
                return true;
            if (r1.Left >= r2.Left && r1.Left < r2.Right
                && r1.Bottom >= r2.Top && r1.Bottom < r2.Bottom)
                return true;
            if (r1.Right >= r2.Left && r1.Right < r2.Right
                && r1.Bottom >= r2.Top && r1.Bottom < r2.Bottom)
                return true;

            return false;
        }

    }
}
