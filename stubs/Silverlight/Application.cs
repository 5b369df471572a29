// Stand-in for the Silverlight runtime: the application object, its host, the dispatcher, the
// page's browser bridge and isolated storage.
using System.Collections.Generic;
using System.Windows.Interop;
using System.Windows.Threading;

namespace System.Windows
{
    public delegate void StartupEventHandler(object sender, StartupEventArgs e);

    public class StartupEventArgs : EventArgs
    {
        internal StartupEventArgs(IDictionary<string, string> initParams) { this.InitParams = initParams; }
        public IDictionary<string, string> InitParams { get; }
    }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public ApplicationUnhandledExceptionEventArgs(Exception ex, bool handled)
        {
            this.ExceptionObject = ex;
            this.Handled = handled;
        }
        public Exception ExceptionObject { get; set; }
        public bool Handled { get; set; }
    }

    public class Application
    {
        public Application()
        {
            Current = this;
        }

        public static Application Current { get; private set; }
        public SilverlightHost Host { get; } = new SilverlightHost();
        public ResourceDictionary Resources { get; set; } = new ResourceDictionary();
        public UIElement RootVisual { get; set; }

        public event StartupEventHandler Startup;
        public event EventHandler Exit;
        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        /// <summary>Builds the XAML embedded in the assembly that the Uri names onto the component.</summary>
        public static void LoadComponent(object component, Uri resourceLocator) => XamlLoader.Load(component, resourceLocator);

        internal void OnStartup(StartupEventArgs e) => this.Startup?.Invoke(this, e);
        internal void OnUnhandledException(ApplicationUnhandledExceptionEventArgs e) => this.UnhandledException?.Invoke(this, e);
    }

    public class Deployment
    {
        public static Deployment Current { get; } = new Deployment();
        public Dispatcher Dispatcher { get; } = new Dispatcher();
    }
}

namespace System.Windows.Threading
{
    /// <summary>Queues work that the plug-in runs at the start of the next frame.</summary>
    public class Dispatcher
    {
        internal readonly Queue<Action> Work = new Queue<Action>();
        public void BeginInvoke(Action a) => this.Work.Enqueue(a);
    }
}

namespace System.Windows.Interop
{
    public class Settings
    {
        public int MaxFrameRate { get; set; } = 60;
    }

    public class SilverlightHost
    {
        public Settings Settings { get; } = new Settings();
        /// <summary>The address of the .xap the page loaded; set by <see cref="Plugin.Start"/>.</summary>
        public Uri Source { get; internal set; }
    }
}

namespace System.Windows.Browser
{
    /// <summary>The page's part: each call writes one line to standard error.</summary>
    public class HtmlWindow
    {
        public void Navigate(Uri navigateToUri) => Console.Error.WriteLine("navigate " + navigateToUri);

        public object Eval(string code)
        {
            Console.Error.WriteLine("eval " + code);
            return null;
        }
    }

    public static class HtmlPage
    {
        public static HtmlWindow Window { get; } = new HtmlWindow();
    }
}

namespace System.IO.IsolatedStorage
{
    /// <summary>A dictionary that lasts for the run.</summary>
    public sealed class IsolatedStorageSettings : Dictionary<string, object>
    {
        public static IsolatedStorageSettings ApplicationSettings { get; } = new IsolatedStorageSettings();
        public bool Contains(string key) => this.ContainsKey(key);
    }
}
