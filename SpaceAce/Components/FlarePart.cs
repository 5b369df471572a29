/*
 * One trailing image of a flare. It eases toward each new target over its own delay, so parts with
 * larger delays lag further behind and are drawn fainter.
 */
using System.Windows.Controls;
using System.Windows.Media;

namespace SpaceAce.Components {
    public class FlarePart {
        public Image Visual;

        TranslateTransform _translate;
        double _targetX;
        double _targetY;
        double _baseDelay;

        public FlarePart(Image visual, int delay) {
            Visual = visual;
            _baseDelay = delay;
            // Opacity falls linearly with delay: 0 gives 0.75, 20 gives 0.375, and 40 gives 0.
            Visual.Opacity = ( 40 - delay) * 0.025 * 0.75;

            _translate = new TranslateTransform();
            Visual.RenderTransform = _translate;
            Visual.CacheMode = new BitmapCache();
        }

        /// <summary>
        /// Places the part immediately without easing.
        /// </summary>
        public void initPosition(double iX, double iY) {
            _targetX = iX;
            _targetY = iY;
            _translate.X = iX;
            _translate.Y = iY;
        }

        double _delay;
        double _offsetX;
        double _offsetY;
        /// <summary>
        /// Covers the distance in delay/8 updates: with delay 16 and a change of 40, the offset is
        /// 20 per update for two updates.
        /// </summary>
        public void MoveTo(double newX, double newY) {
            _targetX = newX;
            _targetY = newY;
            _delay = _baseDelay;

            double changeX = newX - _translate.X;
            double changeY = newY - _translate.Y;
            if (_delay > 0) {
                _offsetX = changeX / _delay;
                _offsetY = changeY / _delay;
            }
            else {
                _offsetX = 0;
                _offsetY = 0;
            }
            _offsetX *= 8;
            _offsetY *= 8;
        }

        public void Update() {
            if (_delay > 0) {
                _delay -= 8;
                _translate.X += _offsetX;
                _translate.Y += _offsetY;

                // Snaps to the exact target so accumulated steps leave no drift.
                if (_delay <= 0) {
                    _translate.X = _targetX;
                    _translate.Y = _targetY;
                }
            }
            else {
                _translate.X = _targetX;
                _translate.Y = _targetY;
            }
        }
    }
}
