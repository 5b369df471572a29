/*
 * Declares the game visual event delegate and the shared enums for facing, animation playback,
 * looping and music fading.
 */
namespace SpaceAce.Components
{
    public delegate void GameVisualEventHandler(object sender, GameVisualEventArgs e);

    public enum DirectionFacing {
        Left = 0,
        Right = 1
    }

    public enum PlayState
    {
        Stopped,
        Forward,
        Backward
    }

    public enum LoopState {
        PlayOnce,
        Loop
    }

    public enum MusicState
    {
        Stopped,
        FadingIn,
        Playing,
        FadingOut
    }
}
