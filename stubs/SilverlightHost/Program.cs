// The start of SpaceAce: a stand-in for the Silverlight plug-in and its web page. It creates
// SpaceAce.App with the .xap address and init params, raises Startup, then runs typed commands;
// frames run only when told.
//   dotnet run --project stubs/SilverlightHost -- [--xap URL] [un=NAME[,key=value...]]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace SilverlightHost
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var xap = new Uri("http://localhost:5080/ClientBin/SpaceAce.xap");
            var initParams = new Dictionary<string, string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--xap") xap = new Uri(args[++i]);
                else foreach (var pair in args[i].Split(',').Select(p => p.Split('=', 2)).Where(p => p.Length == 2))
                    initParams[pair[0]] = pair[1];
            }

            Plugin.Start(new SpaceAce.App(), xap, initParams);
            Console.WriteLine("commands: frames N, mouse X Y, leave, enter, click NAME, press NAME, show [NAME], quit");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                switch (words[0])
                {
                    case "quit":
                        return;
                    // Game time moves only by whole frames of this command, unlike the Silverlight
                    // plug-in, which runs frames on its own clock; queued dispatcher work and
                    // ended storyboards wait here until the next frames command.
                    case "frames" when words.Length == 2:
                        Plugin.RunFrames(int.Parse(words[1], CultureInfo.InvariantCulture));
                        break;
                    case "mouse" when words.Length == 3:
                        Plugin.MouseMove(new Point(double.Parse(words[1], CultureInfo.InvariantCulture),
                            double.Parse(words[2], CultureInfo.InvariantCulture)));
                        break;
                    case "leave":
                        Plugin.MouseLeave();
                        break;
                    case "enter":
                        Plugin.MouseEnter();
                        break;
                    case "click" when words.Length == 2:
                        if (!Plugin.Click(words[1])) Console.WriteLine("no visible button " + words[1]);
                        break;
                    case "press" when words.Length == 2:
                        if (!Plugin.Press(words[1])) Console.WriteLine("no visible element " + words[1]);
                        break;
                    case "show":
                        Show(words.Length > 1 ? words[1] : null);
                        break;
                    default:
                        Console.WriteLine("unknown command: " + line);
                        break;
                }
            }
        }

        /// <summary>Prints the visible tree, or the visible subtree of the named element; frame
        /// images of sprites are left out.</summary>
        private static void Show(string name)
        {
            var tree = Plugin.VisibleTree();
            int start = name == null ? 0 : tree.FindIndex(v => (v.Element as FrameworkElement)?.Name == name);
            if (start < 0)
            {
                Console.WriteLine("no visible element " + name);
                return;
            }
            int top = tree[start].Depth;
            for (int i = start; i < tree.Count && (i == start || tree[i].Depth > top); i++)
            {
                if (tree[i].Element is Image) continue;
                Console.WriteLine(new string(' ', 2 * (tree[i].Depth - top)) + Describe(tree[i].Element));
            }
        }

        private static string Describe(UIElement element)
        {
            var text = new StringBuilder(element.GetType().Name);
            var fe = element as FrameworkElement;
            if (!string.IsNullOrEmpty(fe?.Name)) text.Append(" #").Append(fe.Name);
            string content = (element as TextBlock)?.Text ?? (element as ContentControl)?.Content as string;
            if (!string.IsNullOrEmpty(content)) text.Append(" \"").Append(content).Append('"');
            double x = Canvas.GetLeft(element) + (fe?.Margin.Left ?? 0), y = Canvas.GetTop(element) + (fe?.Margin.Top ?? 0);
            var translate = element.RenderTransform as TranslateTransform
                ?? (element.RenderTransform as TransformGroup)?.Children.OfType<TranslateTransform>().FirstOrDefault();
            if (translate != null)
            {
                x += translate.X;
                y += translate.Y;
            }
            if (x != 0 || y != 0) text.Append(FormattableString.Invariant($" at {x:0.#},{y:0.#}"));
            if (fe != null && !double.IsNaN(fe.Width)) text.Append(FormattableString.Invariant($" {fe.Width:0.#}x{fe.Height:0.#}"));
            if (element.Opacity != 1) text.Append(FormattableString.Invariant($" opacity {element.Opacity:0.##}"));
            return text.ToString();
        }
    }
}
