/*
 * A small progress bar built as a grid holding a clipped canvas with a filled rectangle, plus a
 * translucent grey border on top. Setting Value or resizing re-runs Update, which clips the fill
 * to the fraction Value/MaxValue. The fill grows rightward when the bar is wider than tall and
 * upward when it is taller.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace SpaceAce.Components
{
    public class HealthBar : Grid
    {
        private Canvas _health;
        private Border _overlay;
        private Rectangle _fill;
        double _value;

        public double Value
        {
            get
            {
                return _value;
            }
            set
            {
                // Only negatives are clamped to zero; a value above MaxValue is kept and widens
                // the clip past the bar.
                _value = value;
                if (_value < 0)
                {
                    _value = 0;
                }
                Update();
            }
        }

        public double MaxValue { get; set; }

        Rect _rect = new Rect();

        public HealthBar()
        {
            _health = new Canvas() { HorizontalAlignment = HorizontalAlignment.Left,  Width = 22, Height = 4, Margin = new Thickness(1) };
            _fill = new Rectangle() { HorizontalAlignment = HorizontalAlignment.Left, Width = 22, Height = 4 };
            _health.Children.Add(_fill);
            _overlay = new Border()
            {
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(Color.FromArgb(128, 192, 192, 192))
            };
            Children.Add(_health);
            Children.Add(_overlay);
            Width = 24;
            Height = 6;
            Value = 0;
            MaxValue = 1;
        }

        public void SetSize(Size size)
        {
            Width = size.Width;
            Height = size.Height;
            // Inner parts are 2 smaller than the outer size, leaving room for the canvas's 1-pixel
            // margin inside the border.
            _fill.Width = Width - 2;
            _fill.Height = Height - 2;
            _health.Width = Width - 2;
            _health.Height = Height - 2;
            Update();
        }

        public void SetBarBrush(Brush brush)
        {
            _fill.Fill = brush;
        }

        public void Update()
        {
            if (Height > Width)
            {
                // The top offset is Height*(1-value/MaxValue); the strip width is fixed at 6.
                _rect = new Rect(0, Height * (1 - _value / MaxValue), 6, Height);
            }
            else
            {
                // In the horizontal case the clip width is the outer Width times the fraction,
                // e.g. Width 24, Value 0.5 and MaxValue 1 give 12.
                _rect = new Rect(0, 0, Width * _value / MaxValue, 4);
            }

            _health.Clip = new RectangleGeometry() { Rect = _rect };
        }
    }
}
