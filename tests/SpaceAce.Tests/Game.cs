using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using SpaceAce.Components;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SpaceAce.Tests
{
    /// <summary>Starts SpaceAce.App on the Silverlight stand-in, as the plug-in does.</summary>
    internal static class Game
    {
        public static readonly Uri Xap = new Uri("http://localhost:" + 5199 + "/ClientBin/SpaceAce.xap");

        static Game()
        {
            // Common reads the site from the host once, so the first start sets it for the run.
            Plugin.Start(new App(), Xap, new Dictionary<string, string>());
        }

        /// <summary>A new plug-in instance with init params such as "un", the game's statics as a
        /// fresh page load has them, and Common.Random seeded.</summary>
        public static MainPage Start(string user = null, int seed = 1)
        {
            Common.Username = string.Empty;
            Common.SetPausedState(false);
            Common.Random = new Random(seed);
            var initParams = new Dictionary<string, string>();
            if (user != null) initParams.Add("un", user);
            var app = new App();
            Plugin.Start(app, Xap, initParams);
            return (MainPage)app.RootVisual;
        }

        public static void Frames(int count) => Plugin.RunFrames(count);

        public static T Named<T>(this MainPage page, string name) => (T)page.FindName(name);
    }
}
