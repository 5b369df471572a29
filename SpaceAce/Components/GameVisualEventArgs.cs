/*
 * Event data for a game visual: a Cancel flag that starts false, a Direction, and a NewPosition
 * that is either the origin or the given target.
 */
using System;
using System.Windows;

namespace SpaceAce.Components
{
    public class GameVisualEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
        public Point Direction { get; set; }
        public Point NewPosition { get; set; }

        public GameVisualEventArgs()
        {
            Cancel = false;
            NewPosition = new Point();
        }

        public GameVisualEventArgs(Point target)
            : this()
        {
            NewPosition = target;
        }
    }
}
