// Stand-in for the Silverlight runtime: brushes, transforms, geometry and bitmaps, kept as values
// and never drawn.
using System.Collections.ObjectModel;
using System.IO;

namespace System.Windows.Media
{
    /// <summary>
    /// Only three states exist here. Silverlight's MediaElementState also has Opening, Buffering,
    /// Paused and others, so the numbers after Closed differ.
    /// </summary>
    public enum MediaElementState { Closed, Playing, Stopped }
    public enum Stretch { None, Fill, Uniform, UniformToFill }

    public struct Color
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }
        public static Color FromArgb(byte a, byte r, byte g, byte b) => new Color { A = a, R = r, G = g, B = b };
    }

    public class Brush : DependencyObject { }

    public class SolidColorBrush : Brush
    {
        public SolidColorBrush() { }
        public SolidColorBrush(Color color) { this.Color = color; }
        public Color Color { get; set; }
    }

    public class FontFamily
    {
        public FontFamily(string familyName) { this.Source = familyName; }
        public string Source { get; }
    }

    public class Transform : DependencyObject { }

    public class TranslateTransform : Transform
    {
        public double X { get; set; }
        public double Y { get; set; }
    }

    public class ScaleTransform : Transform
    {
        public double ScaleX { get; set; } = 1.0;
        public double ScaleY { get; set; } = 1.0;
        public double CenterX { get; set; }
        public double CenterY { get; set; }
    }

    public class RotateTransform : Transform
    {
        public double Angle { get; set; }
    }

    public class TransformCollection : Collection<Transform> { }

    public class TransformGroup : Transform
    {
        public TransformCollection Children { get; } = new TransformCollection();
    }

    public class Geometry : DependencyObject { }

    public class RectangleGeometry : Geometry
    {
        public static readonly DependencyProperty RectProperty = new DependencyProperty(new Rect());
        public Rect Rect { get => (Rect)this.GetValue(RectProperty); set => this.SetValue(RectProperty, value); }
    }

    public class CacheMode : DependencyObject { }
    public class BitmapCache : CacheMode { }
    public class ImageSource : DependencyObject { }
}

namespace System.Windows.Media.Imaging
{
    /// <summary>Reads the pixel size from the PNG or JPEG header of the file that the relative Uri
    /// names in the game's output folder; a missing file leaves the size 0.</summary>
    public class BitmapImage : ImageSource
    {
        public BitmapImage(Uri uriSource)
        {
            this.UriSource = uriSource;
            string folder = Path.GetDirectoryName((Application.Current?.GetType() ?? typeof(BitmapImage)).Assembly.Location);
            string file = Path.Combine(folder, uriSource.OriginalString);
            if (!File.Exists(file)) return;
            byte[] b = File.ReadAllBytes(file);
            if (b.Length > 24 && b[0] == 0x89 && b[1] == (byte)'P')
            {
                this.PixelWidth = (b[16] << 24) | (b[17] << 16) | (b[18] << 8) | b[19];
                this.PixelHeight = (b[20] << 24) | (b[21] << 16) | (b[22] << 8) | b[23];
                return;
            }
            // JPEG: walk the marker segments to the first start-of-frame.
            for (int i = 2; i + 9 < b.Length && b[i] == 0xFF; i += 2 + ((b[i + 2] << 8) | b[i + 3]))
            {
                if (b[i + 1] >= 0xC0 && b[i + 1] <= 0xC2)
                {
                    this.PixelHeight = (b[i + 5] << 8) | b[i + 6];
                    this.PixelWidth = (b[i + 7] << 8) | b[i + 8];
                    return;
                }
            }
        }

        public Uri UriSource { get; }
        /// <summary>
        /// The size is known as soon as the constructor returns. Silverlight's BitmapImage reports
        /// 0 until the image has opened.
        /// </summary>
        public int PixelWidth { get; }
        public int PixelHeight { get; }
    }
}

namespace System.Windows.Media.Media3D
{
    /// <summary>A 4x4 matrix in the row-vector layout, translation in OffsetX/Y/Z.</summary>
    public struct Matrix3D
    {
        public double M11 { get; set; }
        public double M12 { get; set; }
        public double M13 { get; set; }
        public double M14 { get; set; }
        public double M21 { get; set; }
        public double M22 { get; set; }
        public double M23 { get; set; }
        public double M24 { get; set; }
        public double M31 { get; set; }
        public double M32 { get; set; }
        public double M33 { get; set; }
        public double M34 { get; set; }
        public double OffsetX { get; set; }
        public double OffsetY { get; set; }
        public double OffsetZ { get; set; }
        public double M44 { get; set; }
    }
}
