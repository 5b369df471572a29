using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Browser;

namespace SpaceAce
{
    public partial class App : Application
    {
        public App()
        {
            this.Startup += this.Application_Startup;
            this.Exit += this.Application_Exit;
            this.UnhandledException += this.Application_UnhandledException;
            Application.Current.Host.Settings.MaxFrameRate = 60;
            this.InitializeComponent();
        }
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Init params from the host page become string application resources, and a duplicate
            // key would throw.
            foreach (var param in e.InitParams)
            {
                this.Resources.Add(param.Key, param.Value);
            }

            this.RootVisual = new MainPage();
        }
        private void Application_Exit(object sender, EventArgs e)
        {

        }
        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            if (!Debugger.IsAttached)
            {
                // NOTE: This will allow the application to continue running after an exception has been thrown
                // but not handled. 
                // For production applications this error handling should be replaced with something that will 
                // report the error to the website and stop the application.
                e.Handled = true;
                // Reporting is deferred to the dispatcher so the exception handler returns first.
                // The error is only marked handled, so the app keeps running.
                Deployment.Current.Dispatcher.BeginInvoke(delegate { ReportErrorToDOM(e); });
            }
        }
        private void ReportErrorToDOM(ApplicationUnhandledExceptionEventArgs e)
        {
            try
            {
                string errorMsg = e.ExceptionObject.Message + e.ExceptionObject.StackTrace;
                // Double quotes and CRLF are escaped because the message is embedded in a
                // JavaScript string literal passed to Eval. Backslashes and lone newlines are not
                // escaped.
                errorMsg = errorMsg.Replace('"', '\'').Replace("\r\n", @"\n");

                System.Windows.Browser.HtmlPage.Window.Eval("throw new Error(\"Unhandled Error in Silverlight Application " + errorMsg + "\");");
            }
            catch (Exception)
            {
            }
        }
    }
}
