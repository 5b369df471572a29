// Replacement for the Liquid control library's Scroller and Dialog, written from the game's
// calls: they hold their content; nothing scrolls or is drawn.
using System;
using System.Windows;
using System.Windows.Controls;

namespace Liquid
{
    public class Scroller : ContentControl
    {
        /// <summary>Nothing is laid out, so there is nothing to measure again.</summary>
        public void Update() { }
    }

    public class DialogEventArgs : EventArgs { }

    public delegate void DialogEventHandler(object sender, DialogEventArgs e);

    /// <summary>A modal dialog: hidden until ShowAsModal; its own OK button hides it and raises
    /// Closed.</summary>
    public class Dialog : Grid
    {
        public Dialog()
        {
            this.Visibility = Visibility.Collapsed;
            var ok = new Button { Name = "OK", Content = "OK" };
            ok.Click += (sender, e) =>
            {
                this.Visibility = Visibility.Collapsed;
                this.Closed?.Invoke(this, new DialogEventArgs());
            };
            this.Children.Add(ok);
        }

        public event DialogEventHandler Closed;

        public void ShowAsModal() => this.Visibility = Visibility.Visible;
    }
}
