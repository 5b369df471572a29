// Stand-in for the Silverlight runtime: builds a page's embedded XAML onto its component by
// reflection, with just the conversions the game's XAML files use.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Xml.Linq;

namespace System.Windows
{
    internal sealed class XamlLoader
    {
        private const string Presentation = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
        private static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";

        private readonly object _root;
        private readonly Assembly _assembly;
        private readonly Dictionary<string, object> _names = new Dictionary<string, object>();
        private readonly List<Timeline> _timelines = new List<Timeline>();

        private XamlLoader(object root)
        {
            this._root = root;
            this._assembly = root.GetType().Assembly;
        }

        /// <summary>resourceLocator is "/Assembly;component/Page.xaml".</summary>
        public static void Load(object component, Uri resourceLocator)
        {
            string locator = resourceLocator.OriginalString.TrimStart('/');
            int split = locator.IndexOf(";component/", StringComparison.Ordinal);
            var assembly = Assembly.Load(locator.Substring(0, split));
            string resource = locator.Substring(split + ";component/".Length);
            using Stream stream = assembly.GetManifestResourceStream(resource)
                ?? throw new IOException("XAML resource not found: " + resourceLocator);

            var loader = new XamlLoader(component);
            loader.Fill(component, XDocument.Load(stream).Root);
            foreach (var timeline in loader._timelines.Where(t => t.TargetName != null))
            {
                timeline.Target = (DependencyObject)loader._names[timeline.TargetName];
            }
            if (component is FrameworkElement page) page.NameScope = loader._names;
        }

        private object Create(XElement element)
        {
            object created = Activator.CreateInstance(this.ResolveType(element.Name));
            this.Fill(created, element);
            return created;
        }

        private void Fill(object target, XElement element)
        {
            if (target is Timeline timeline) this._timelines.Add(timeline);
            foreach (var attribute in element.Attributes().Where(a => !a.IsNamespaceDeclaration))
            {
                string name = attribute.Name.LocalName;
                if (attribute.Name.Namespace == X)
                {
                    if (name == "Name")
                    {
                        this._names[attribute.Value] = target;
                        if (target is FrameworkElement fe) fe.Name = attribute.Value;
                    }
                    continue;
                }
                int dot = name.IndexOf('.');
                if (dot > 0)
                {
                    // Attached property, e.g. Canvas.Left or Storyboard.TargetName.
                    var owner = this.ResolveType(XName.Get(name.Substring(0, dot), Presentation));
                    var setter = owner.GetMethod("Set" + name.Substring(dot + 1), BindingFlags.Public | BindingFlags.Static);
                    setter.Invoke(null, new[] { target, Convert(attribute.Value, setter.GetParameters()[1].ParameterType) });
                    continue;
                }
                var ev = target.GetType().GetEvent(name);
                if (ev != null)
                {
                    var handler = this._root.GetType().GetMethod(attribute.Value,
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    ev.AddEventHandler(target, Delegate.CreateDelegate(ev.EventHandlerType, this._root, handler));
                    continue;
                }
                var property = Property(target, name);
                // Attribute text goes to Convert as it stands, so a value in braces such as
                // {StaticResource Key} is not read as a markup extension in this stub, whereas
                // Silverlight resolves it.
                property.SetValue(target, Convert(attribute.Value, property.PropertyType));
            }

            // Only child elements are visited, so inner text such as <TextBlock>Hi</TextBlock> is
            // dropped here, while Silverlight uses it as the content.
            foreach (var child in element.Elements())
            {
                string name = child.Name.LocalName;
                int dot = name.IndexOf('.');
                if (dot > 0)
                {
                    // Property element, e.g. UserControl.Resources or Grid.RowDefinitions.
                    var property = Property(target, name.Substring(dot + 1));
                    object current = property.GetValue(target);
                    if (current is IList || current is IDictionary)
                    {
                        foreach (var item in child.Elements()) this.AddContent(current, item);
                    }
                    else
                    {
                        property.SetValue(target, this.Create(child.Elements().Single()));
                    }
                }
                else
                {
                    this.AddContent(target, child);
                }
            }
        }

        /// <summary>Adds a child to a dictionary (by x:Key, else x:Name), to Children, or sets
        /// Content or Child.</summary>
        private void AddContent(object target, XElement element)
        {
            object child = this.Create(element);
            if (target is IDictionary dictionary)
            {
                dictionary.Add((string)element.Attribute(X + "Key") ?? (string)element.Attribute(X + "Name"), child);
            }
            else if (target is IList list)
            {
                list.Add(child);
            }
            else if (Property(target, "Children")?.GetValue(target) is IList children)
            {
                children.Add(child);
            }
            else
            {
                var content = Property(target, "Content") ?? Property(target, "Child");
                content.SetValue(target, child);
            }
        }

        private static PropertyInfo Property(object target, string name) =>
            target.GetType().GetProperties().FirstOrDefault(p => p.Name == name);

        private Type ResolveType(XName name)
        {
            string ns = name.NamespaceName;
            if (ns == Presentation)
            {
                return typeof(UIElement).Assembly.GetTypes().Single(t => t.IsPublic && t.Name == name.LocalName
                    && t.Namespace.StartsWith("System.Windows", StringComparison.Ordinal));
            }
            // clr-namespace:N;assembly=A, the assembly defaulting to the page's own.
            var parts = ns.Substring("clr-namespace:".Length).Split(';');
            var assembly = parts.Length > 1 ? Assembly.Load(parts[1].Substring("assembly=".Length)) : this._assembly;
            return assembly.GetType(parts[0] + "." + name.LocalName, true);
        }

        private static double[] Numbers(string value) =>
            value.Split(',', ' ').Where(s => s.Length > 0).Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();

        private static object Convert(string value, Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(string) || type == typeof(object)) return value;
            if (type == typeof(double)) return value == "Auto" ? double.NaN : double.Parse(value, CultureInfo.InvariantCulture);
            if (type == typeof(int)) return int.Parse(value, CultureInfo.InvariantCulture);
            if (type == typeof(bool)) return bool.Parse(value);
            if (type.IsEnum) return Enum.Parse(type, value);
            if (type == typeof(TimeSpan)) return TimeSpan.Parse(value, CultureInfo.InvariantCulture);
            if (type == typeof(PropertyPath)) return new PropertyPath(value);
            if (type == typeof(FontFamily)) return new FontFamily(value);
            if (type == typeof(FontWeight)) return typeof(FontWeights).GetProperty(value).GetValue(null);
            if (type == typeof(Brush) || type == typeof(SolidColorBrush)) return new SolidColorBrush(ParseColor(value));
            if (type == typeof(Color)) return ParseColor(value);
            if (type == typeof(GridLength))
            {
                if (value == "Auto") return GridLength.Auto;
                if (value.EndsWith("*", StringComparison.Ordinal))
                    return new GridLength(value == "*" ? 1 : Numbers(value.TrimEnd('*'))[0], GridUnitType.Star);
                return new GridLength(Numbers(value)[0]);
            }
            var n = Numbers(value);
            // Two numbers, which Silverlight reads as left and right, then top and bottom, make
            // this stub fail on n[2].
            if (type == typeof(Thickness)) return n.Length == 1 ? new Thickness(n[0]) : new Thickness(n[0], n[1], n[2], n[3]);
            if (type == typeof(Rect)) return new Rect(n[0], n[1], n[2], n[3]);
            if (type == typeof(Point)) return new Point(n[0], n[1]);
            throw new NotSupportedException("No XAML conversion to " + type);
        }

        /// <summary>#AARRGGBB or #RRGGBB.</summary>
        private static Color ParseColor(string value)
        {
            // Only hex forms parse: a known color name such as Red gives a FormatException here,
            // while Silverlight XAML accepts it.
            uint argb = uint.Parse(value.TrimStart('#'), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            if (value.Length == 7) argb |= 0xFF000000;
            return Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
        }
    }
}
