/*
 * A floating "N PTS" label that drifts up one unit per Update, switches between two brushes every
 * 8 ticks and fades out over its last 10 ticks. It deletes itself when its tick count reaches
 * zero. Recycle resets the text, lifetime and opacity so an existing instance can be reused.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SpaceAce.Components
{
    public class Bonus : GameVisual
    {
        private TextBlock _scoreText = new TextBlock();
        private int       _ticksTillGone;

        public double TextWidth { get { return _scoreText.ActualWidth; } }
        public double TextHeight { get { return _scoreText.ActualHeight; } }

        public Bonus(int score, int ticks) : base(string.Empty, 0, 1)
        {
            _scoreText.FontFamily = new FontFamily("Arial");
            _scoreText.FontSize = 10.0;
            _scoreText.Foreground = App.Current.Resources["BonusTextPurple"] as SolidColorBrush;
            _scoreText.Text = score.ToString() + " PTS";

            _ticksTillGone = ticks;

            _main.Children.Add(_scoreText);

            _main.Opacity = 1.0;
        }

        public void Recycle(int score, int ticks)
        {
            base.Recycle();

            _scoreText.Text = score.ToString() + " PTS";
            _ticksTillGone = ticks;
            _main.Opacity = 1.0;
        }

#pragma warning disable 0108
        protected override void SetCache() { }
#pragma warning restore 0108

        public override void Update()
        {
            if (_ticksTillGone > 0)
            {
                // The masked value is only ever 0 or 8, so this picks purple while bit 3 of the
                // count is clear and blue while it is set. For example, counts 15 to 8 are blue
                // and counts 7 to 1 are purple.
                if ((_ticksTillGone & 0x08) <= 3)
                {
                    _scoreText.Foreground = App.Current.Resources["BonusTextPurple"] as SolidColorBrush;
                }
                else
                {
                    _scoreText.Foreground = App.Current.Resources["BonusTextBlue"] as SolidColorBrush;
                }

                // This is a linear fade: 10 ticks left gives opacity 1.0 and 5 ticks left gives
                // 0.5.
                if (_ticksTillGone <= 10) _main.Opacity = _ticksTillGone * (1.0 / 10.0);

                y--;

                _ticksTillGone--;
                // Because the count is only decremented while positive, Delete runs once per
                // lifetime, on the tick that reaches zero.
                if (_ticksTillGone == 0) Delete();
            }
        }
    }
}
