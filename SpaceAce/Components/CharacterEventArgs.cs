/*
 * Event data with a Cancel flag that starts false, which a handler can set to veto the reported
 * action.
 */
using System;

namespace SpaceAce.Components
{
    public class CharacterEventArgs : EventArgs
    {
        public bool Cancel { get; set; }

        public CharacterEventArgs()
        {
            Cancel = false;
        }
    }
}
