// Stand-in for the Silverlight runtime: elements keep their properties and children; nothing is
// laid out or drawn.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace System.Windows
{
    public class UIElement : DependencyObject
    {
        public Visibility Visibility { get; set; }
        public double Opacity { get; set; } = 1.0;
        public Transform RenderTransform { get; set; }
        public Point RenderTransformOrigin { get; set; }
        public CacheMode CacheMode { get; set; }
        public Geometry Clip { get; set; }
        public bool IsHitTestVisible { get; set; } = true;

        public event MouseEventHandler MouseMove;
        public event MouseEventHandler MouseEnter;
        public event MouseEventHandler MouseLeave;
        public event MouseButtonEventHandler MouseLeftButtonDown;

        internal virtual IEnumerable<UIElement> VisualChildren => Array.Empty<UIElement>();

        internal bool HasMouseHandlers => this.MouseMove != null || this.MouseEnter != null || this.MouseLeave != null;
        internal void RaiseMouseMove(Point p) => this.MouseMove?.Invoke(this, new MouseEventArgs(p));
        internal void RaiseMouseEnter(Point p) => this.MouseEnter?.Invoke(this, new MouseEventArgs(p));
        internal void RaiseMouseLeave(Point p) => this.MouseLeave?.Invoke(this, new MouseEventArgs(p));
        internal void RaiseMouseLeftButtonDown(Point p) =>
            this.MouseLeftButtonDown?.Invoke(this, new MouseButtonEventArgs(p));
    }

    public class FrameworkElement : UIElement
    {
        public static readonly DependencyProperty WidthProperty = new DependencyProperty(double.NaN);
        public static readonly DependencyProperty HeightProperty = new DependencyProperty(double.NaN);
        /// <summary>Without layout the actual size is the set size, or 0.</summary>
        public static readonly DependencyProperty ActualWidthProperty = new DependencyProperty(0.0,
            o => double.IsNaN(((FrameworkElement)o).Width) ? 0.0 : ((FrameworkElement)o).Width);
        public static readonly DependencyProperty ActualHeightProperty = new DependencyProperty(0.0,
            o => double.IsNaN(((FrameworkElement)o).Height) ? 0.0 : ((FrameworkElement)o).Height);

        private ResourceDictionary _resources;

        public double Width { get => (double)this.GetValue(WidthProperty); set => this.SetValue(WidthProperty, value); }
        public double Height { get => (double)this.GetValue(HeightProperty); set => this.SetValue(HeightProperty, value); }
        public double ActualWidth => (double)this.GetValue(ActualWidthProperty);
        public double ActualHeight => (double)this.GetValue(ActualHeightProperty);
        public Thickness Margin { get; set; }
        public HorizontalAlignment HorizontalAlignment { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }
        public string Name { get; set; } = string.Empty;
        public object Tag { get; set; }
        public ResourceDictionary Resources
        {
            get => this._resources ??= new ResourceDictionary();
            set => this._resources = value;
        }

        /// <summary>The names of the XAML page this element is the root of.</summary>
        internal Dictionary<string, object> NameScope { get; set; }

        public object FindName(string name) =>
            this.NameScope != null && this.NameScope.TryGetValue(name, out object found) ? found : null;
    }
}

namespace System.Windows.Controls
{
    public class UIElementCollection : Collection<UIElement> { }
    public class RowDefinitionCollection : Collection<RowDefinition> { }
    public class ColumnDefinitionCollection : Collection<ColumnDefinition> { }

    public class Panel : FrameworkElement
    {
        /// <summary>
        /// An element that already has a parent can be added again here. Silverlight throws
        /// InvalidOperationException when a child already belongs to another element.
        /// </summary>
        public UIElementCollection Children { get; } = new UIElementCollection();
        public Brush Background { get; set; }
        internal override IEnumerable<UIElement> VisualChildren => this.Children;
    }

    public class Canvas : Panel
    {
        public static readonly DependencyProperty LeftProperty = new DependencyProperty(0.0);
        public static readonly DependencyProperty TopProperty = new DependencyProperty(0.0);
        public static readonly DependencyProperty ZIndexProperty = new DependencyProperty(0);

        public static double GetLeft(UIElement element) => (double)element.GetValue(LeftProperty);
        public static void SetLeft(UIElement element, double value) => element.SetValue(LeftProperty, value);
        public static double GetTop(UIElement element) => (double)element.GetValue(TopProperty);
        public static void SetTop(UIElement element, double value) => element.SetValue(TopProperty, value);
        public static int GetZIndex(UIElement element) => (int)element.GetValue(ZIndexProperty);
        public static void SetZIndex(UIElement element, int value) => element.SetValue(ZIndexProperty, value);
    }

    public class RowDefinition
    {
        public GridLength Height { get; set; } = new GridLength(1, GridUnitType.Star);
    }

    public class ColumnDefinition
    {
        public GridLength Width { get; set; } = new GridLength(1, GridUnitType.Star);
    }

    public class Grid : Panel
    {
        public static readonly DependencyProperty RowProperty = new DependencyProperty(0);
        public static readonly DependencyProperty ColumnProperty = new DependencyProperty(0);

        public RowDefinitionCollection RowDefinitions { get; } = new RowDefinitionCollection();
        public ColumnDefinitionCollection ColumnDefinitions { get; } = new ColumnDefinitionCollection();

        public static int GetRow(FrameworkElement element) => (int)element.GetValue(RowProperty);
        public static void SetRow(FrameworkElement element, int value) => element.SetValue(RowProperty, value);
        public static int GetColumn(FrameworkElement element) => (int)element.GetValue(ColumnProperty);
        public static void SetColumn(FrameworkElement element, int value) => element.SetValue(ColumnProperty, value);
    }

    public class Control : FrameworkElement
    {
        public bool IsTabStop { get; set; } = true;
        protected virtual void OnKeyDown(KeyEventArgs e) { }
    }

    public class ContentControl : Control
    {
        public object Content { get; set; }
        internal override IEnumerable<UIElement> VisualChildren =>
            this.Content is UIElement child ? new[] { child } : Array.Empty<UIElement>();
    }

    public class Button : ContentControl
    {
        public event RoutedEventHandler Click;
        /// <summary>
        /// Click is raised only when this method is called. Nothing here turns a mouse press into a
        /// click, as Silverlight's Button does.
        /// </summary>
        internal void OnClick() => this.Click?.Invoke(this, new RoutedEventArgs());
    }

    public class UserControl : Control
    {
        public UIElement Content { get; set; }
        internal override IEnumerable<UIElement> VisualChildren =>
            this.Content != null ? new[] { this.Content } : Array.Empty<UIElement>();
    }

    public class Border : FrameworkElement
    {
        public UIElement Child { get; set; }
        public Brush Background { get; set; }
        public Brush BorderBrush { get; set; }
        public Thickness BorderThickness { get; set; }
        internal override IEnumerable<UIElement> VisualChildren =>
            this.Child != null ? new[] { this.Child } : Array.Empty<UIElement>();
    }

    public class TextBlock : FrameworkElement
    {
        public string Text { get; set; } = string.Empty;
        public TextAlignment TextAlignment { get; set; }
        public FontFamily FontFamily { get; set; }
        public double FontSize { get; set; } = 11.0;
        public FontWeight FontWeight { get; set; } = FontWeights.Normal;
        public Brush Foreground { get; set; }
    }

    /// <summary>Setting Source raises ImageOpened (or ImageFailed for a missing file) on the next
    /// frame, through the dispatcher.</summary>
    public class Image : FrameworkElement
    {
        private ImageSource _source;

        public Stretch Stretch { get; set; }
        public event EventHandler<RoutedEventArgs> ImageOpened;
        public event EventHandler<ExceptionRoutedEventArgs> ImageFailed;

        public ImageSource Source
        {
            get => this._source;
            set
            {
                this._source = value;
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    // Any source that is not a BitmapImage with a known width raises ImageFailed
                    // here, and that includes null. Silverlight raises neither event when Source
                    // is cleared to null.
                    if (value is BitmapImage bitmap && bitmap.PixelWidth > 0)
                    {
                        this.ImageOpened?.Invoke(this, new RoutedEventArgs());
                    }
                    else
                    {
                        this.ImageFailed?.Invoke(this, new ExceptionRoutedEventArgs(
                            new FileNotFoundException("Image not found.", (value as BitmapImage)?.UriSource?.OriginalString)));
                    }
                });
            }
        }
    }

    /// <summary>Plays nothing: keeps the source, volume, position and play state.</summary>
    public class MediaElement : FrameworkElement
    {
        public Uri Source { get; set; }
        public double Volume { get; set; } = 0.5;
        public TimeSpan Position { get; set; }
        public bool AutoPlay { get; set; } = true;
        public MediaElementState CurrentState { get; private set; } = MediaElementState.Closed;
        /// <summary>
        /// This class declares MediaEnded and MediaOpened but never raises them. Silverlight raises
        /// them when the media opens and when playback reaches the end.
        /// </summary>
        public event RoutedEventHandler MediaEnded;
        public event RoutedEventHandler MediaOpened;

        /// <summary>
        /// Play switches straight to Playing, even with no Source. Silverlight first opens and
        /// buffers the media and only then reports Playing.
        /// </summary>
        public void Play() => this.CurrentState = MediaElementState.Playing;

        public void Stop()
        {
            this.CurrentState = MediaElementState.Stopped;
            this.Position = TimeSpan.Zero;
        }
    }
}

namespace System.Windows.Shapes
{
    public class Shape : FrameworkElement
    {
        public Brush Fill { get; set; }
    }

    public class Rectangle : Shape { }
}
