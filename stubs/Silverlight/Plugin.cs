// Stand-in for the Silverlight runtime: the plug-in's part. It starts the application, runs
// frames on a clock at Settings.MaxFrameRate, pumps the dispatcher, ends storyboards and delivers
// mouse and button input. The start (stubs/SilverlightHost) and the tests drive it.
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace System.Windows.Interop
{
    public static class Plugin
    {
        internal static readonly List<Storyboard> Running = new List<Storyboard>();

        /// <summary>Game time since Start.</summary>
        public static TimeSpan Now { get; private set; }

        /// <summary>The last mouse position over the plug-in.</summary>
        public static Point Mouse { get; private set; }

        /// <summary>A new plug-in instance: the clock, storyboards and queued work start empty, the
        /// host gets the .xap address and Startup is raised with the init params.</summary>
        public static void Start(Application app, Uri source, IDictionary<string, string> initParams)
        {
            Running.Clear();
            Deployment.Current.Dispatcher.Work.Clear();
            Now = TimeSpan.Zero;
            app.Host.Source = source;
            Raise(() => app.OnStartup(new StartupEventArgs(initParams)));
        }

        /// <summary>Runs frames of 1/MaxFrameRate of game time: queued work first, then every
        /// storyboard whose time has passed.</summary>
        public static void RunFrames(int count)
        {
            for (int f = 0; f < count; f++)
            {
                Now += TimeSpan.FromTicks(TimeSpan.TicksPerSecond / Application.Current.Host.Settings.MaxFrameRate);
                var work = Deployment.Current.Dispatcher.Work;
                for (int n = work.Count; n > 0; n--)
                {
                    Raise(work.Dequeue());
                }
                foreach (var storyboard in Running.Where(s => s.EndTime <= Now).ToList())
                {
                    Running.Remove(storyboard);
                    Raise(storyboard.Complete);
                }
            }
        }

        /// <summary>Runs host-raised work; an exception goes to Application.UnhandledException and
        /// is rethrown if no handler marks it handled.</summary>
        public static void Raise(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                var args = new ApplicationUnhandledExceptionEventArgs(ex, false);
                Application.Current?.OnUnhandledException(args);
                if (!args.Handled) throw;
            }
        }

        /// <summary>The visible elements from the root visual down, with their depth.</summary>
        public static List<(UIElement Element, int Depth)> VisibleTree()
        {
            var found = new List<(UIElement, int)>();
            Walk(Application.Current?.RootVisual, 0, found);
            return found;
        }

        private static void Walk(UIElement element, int depth, List<(UIElement, int)> found)
        {
            if (element == null || element.Visibility != Visibility.Visible) return;
            found.Add((element, depth));
            foreach (var child in element.VisualChildren.ToList())
            {
                Walk(child, depth + 1, found);
            }
        }

        /// <summary>Children of an element as the tree walk sees them.</summary>
        public static IEnumerable<UIElement> ChildrenOf(UIElement element) => element.VisualChildren;

        /// <summary>There is no hit testing: the mouse is over every visible element.</summary>
        public static void MouseMove(Point position)
        {
            Mouse = position;
            ForEachVisible(e => e.RaiseMouseMove(position));
        }

        public static void MouseEnter() => ForEachVisible(e => e.RaiseMouseEnter(Mouse));
        public static void MouseLeave() => ForEachVisible(e => e.RaiseMouseLeave(Mouse));

        /// <summary>Clicks the visible button of that name; false when there is none.</summary>
        public static bool Click(string name)
        {
            var button = VisibleTree().Select(v => v.Element).OfType<Button>().FirstOrDefault(b => b.Name == name);
            if (button == null) return false;
            Raise(button.OnClick);
            return true;
        }

        /// <summary>Presses the left mouse button on the visible element of that name.</summary>
        public static bool Press(string name)
        {
            var element = VisibleTree().Select(v => v.Element).OfType<FrameworkElement>().FirstOrDefault(e => e.Name == name);
            if (element == null) return false;
            Raise(() => element.RaiseMouseLeftButtonDown(Mouse));
            return true;
        }

        private static void ForEachVisible(Action<UIElement> raise)
        {
            foreach (var (element, _) in VisibleTree().Where(v => v.Element.HasMouseHandlers))
            {
                Raise(() => raise(element));
            }
        }
    }
}
