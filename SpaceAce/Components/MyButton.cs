/*
 * Button kept out of tab navigation that ignores Space while it has focus, so pressing Space does
 * not activate it; every other key gets the normal Button handling.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SpaceAce.Components
{
    public class MyButton : Button
    {
        public MyButton()
        {
            IsTabStop = false;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            UIElement element = FocusManager.GetFocusedElement() as UIElement;
            if (element == this)
            {
                if (e.Key == Key.Space)
                {
                    // Marking the event handled and skipping base stops Button's own Space
                    // handling.
                    e.Handled = true;
                }
                else
                {
                    base.OnKeyDown(e);
                }
            }
            else
            {
                base.OnKeyDown(e);
            }
        }
    }
}
