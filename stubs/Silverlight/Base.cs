// Stand-in for the Silverlight runtime: value types, dependency properties and event arguments.
using System.Collections.Generic;

namespace System.Windows
{
    public struct Point
    {
        public Point(double x, double y) { this.X = x; this.Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
    }

    /// <summary>
    /// The constructor accepts a negative width or height here, but Silverlight's Size throws
    /// ArgumentException for one.
    /// </summary>
    public struct Size
    {
        public Size(double width, double height) { this.Width = width; this.Height = height; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    public struct Rect
    {
        /// <summary>
        /// A negative width or height is kept as given here, but Silverlight's Rect throws
        /// ArgumentException for one.
        /// </summary>
        public Rect(double x, double y, double width, double height)
        {
            this.X = x; this.Y = y; this.Width = width; this.Height = height;
        }
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public double Left => this.X;
        public double Top => this.Y;
        public double Right => this.X + this.Width;
        public double Bottom => this.Y + this.Height;
    }

    public struct Thickness
    {
        public Thickness(double uniform) : this(uniform, uniform, uniform, uniform) { }
        public Thickness(double left, double top, double right, double bottom)
        {
            this.Left = left; this.Top = top; this.Right = right; this.Bottom = bottom;
        }
        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }
    }

    public enum GridUnitType { Auto, Pixel, Star }

    public struct GridLength
    {
        public GridLength(double pixels) : this(pixels, GridUnitType.Pixel) { }
        /// <summary>
        /// Any value is accepted here, negative and NaN included, but Silverlight's GridLength
        /// throws ArgumentException for such values.
        /// </summary>
        public GridLength(double value, GridUnitType type) { this.Value = value; this.GridUnitType = type; }
        public static GridLength Auto => new GridLength(1, GridUnitType.Auto);
        public double Value { get; }
        public GridUnitType GridUnitType { get; }
    }

    public enum Visibility { Visible, Collapsed }
    public enum HorizontalAlignment { Left, Center, Right, Stretch }
    public enum VerticalAlignment { Top, Center, Bottom, Stretch }
    public enum TextAlignment { Center, Left, Right }

    public struct FontWeight
    {
        internal FontWeight(int weight) { this.Weight = weight; }
        internal int Weight { get; }
    }

    public static class FontWeights
    {
        public static FontWeight Normal => new FontWeight(400);
        public static FontWeight Bold => new FontWeight(700);
    }

    public sealed class PropertyPath
    {
        public PropertyPath(string path) { this.Path = path; }
        public string Path { get; }
    }

    /// <summary>A property whose value a <see cref="DependencyObject"/> keeps; Read computes
    /// read-only values such as ActualWidth.</summary>
    public sealed class DependencyProperty
    {
        internal DependencyProperty(object defaultValue, Func<DependencyObject, object> read = null)
        {
            this.DefaultValue = defaultValue;
            this.Read = read;
        }
        internal object DefaultValue { get; }
        internal Func<DependencyObject, object> Read { get; }
    }

    public class DependencyObject
    {
        private readonly Dictionary<DependencyProperty, object> _values = new Dictionary<DependencyProperty, object>();

        public object GetValue(DependencyProperty dp)
        {
            if (dp.Read != null) return dp.Read(this);
            return this._values.TryGetValue(dp, out object value) ? value : dp.DefaultValue;
        }

        public void SetValue(DependencyProperty dp, object value)
        {
            this._values[dp] = value;
        }
    }

    /// <summary>Keyed resources; a missing key reads as null.</summary>
    public class ResourceDictionary : Dictionary<object, object>
    {
        public bool Contains(object key) => this.ContainsKey(key);
        public new object this[object key]
        {
            get => this.TryGetValue(key, out object value) ? value : null;
            set => base[key] = value;
        }
    }

    public class RoutedEventArgs : EventArgs { }
    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class ExceptionRoutedEventArgs : RoutedEventArgs
    {
        internal ExceptionRoutedEventArgs(Exception error) { this.ErrorException = error; }
        public Exception ErrorException { get; }
    }
}

namespace System.Windows.Input
{
    public class MouseEventArgs : RoutedEventArgs
    {
        private readonly Point _position;
        internal MouseEventArgs(Point position) { this._position = position; }
        /// <summary>There is no layout, so the position is the same for every element.</summary>
        public Point GetPosition(UIElement relativeTo) => this._position;
    }

    public class MouseButtonEventArgs : MouseEventArgs
    {
        internal MouseButtonEventArgs(Point position) : base(position) { }
        public bool Handled { get; set; }
    }

    public delegate void MouseEventHandler(object sender, MouseEventArgs e);
    public delegate void MouseButtonEventHandler(object sender, MouseButtonEventArgs e);

    /// <summary>
    /// Only None and Space exist here. Silverlight's Key lists many more keys, and its Space has a
    /// different number, so casts to or from int do not match.
    /// </summary>
    public enum Key { None, Space }

    public class KeyEventArgs : RoutedEventArgs
    {
        public Key Key { get; set; }
        public bool Handled { get; set; }
    }

    public static class FocusManager
    {
        /// <summary>Nothing takes the keyboard focus here.</summary>
        public static object GetFocusedElement() => null;
    }
}
