using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using GameServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SpaceAce.Components;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SpaceAce.Tests
{
    /// <summary>Starts SpaceAce.App on the Silverlight stand-in, as the plug-in does, against the
    /// game server stand-in on a loopback port picked here.</summary>
    internal static class Game
    {
        public static readonly GameStore Store;
        private static readonly Uri Xap;

        static Game()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var server = Program.Create(new[] { "--urls", "http://localhost:" + port, "--Logging:LogLevel:Default=Warning" });
            server.Start();
            Store = server.Services.GetRequiredService<GameStore>();
            Xap = new Uri("http://localhost:" + port + "/ClientBin/SpaceAce.xap");
            // Common reads the site from the host once, so the first start sets it for the run.
            Plugin.Start(new App(), Xap, new Dictionary<string, string>());
        }

        /// <summary>Common reads the host when first used, so the first start must come before.</summary>
        public static void Ready() { }

        /// <summary>A new plug-in instance with the init param "un" when a user is given, the
        /// game's statics as a fresh page load has them, and Common.Random seeded.</summary>
        public static MainPage Start(string user = null, int seed = 1)
        {
            Common.Username = string.Empty;
            Common.SetPausedState(false);
            Common.Random = new Random(seed);
            var initParams = new Dictionary<string, string>();
            if (user != null) initParams.Add("un", user);
            var app = new App();
            Plugin.Start(app, Xap, initParams);
            Plugin.RunFrames(1);
            return (MainPage)app.RootVisual;
        }

        /// <summary>Starts a game and lets its images open.</summary>
        public static MainPage Play(string user = null, int seed = 1)
        {
            var page = Start(user, seed);
            Assert.True(Plugin.Click("startGame"));
            Plugin.RunFrames(1);
            return page;
        }

        public static void Frames(int count) => Plugin.RunFrames(count);

        /// <summary>Runs frames until the condition holds; fails after max frames.</summary>
        public static void Until(Func<bool> condition, int max = 20000)
        {
            for (int f = 0; !condition(); f++)
            {
                Assert.True(f < max, "condition not reached in " + max + " frames");
                Plugin.RunFrames(1);
            }
        }

        public static IEnumerable<T> On<T>(this MainPage page) => page.GameBoard.Children.OfType<T>();

        public static Player Bat(this MainPage page) => page.On<Player>().Single();

        public static Planet Planet(this MainPage page, double x) => page.On<Planet>().Single(p => p.x == x);

        /// <summary>The texts below an element, depth first.</summary>
        public static List<string> Texts(UIElement element)
        {
            var texts = new List<string>();
            if (element is TextBlock text) texts.Add(text.Text);
            foreach (var child in Plugin.ChildrenOf(element)) texts.AddRange(Texts(child));
            return texts;
        }

        /// <summary>What the page's script bridge is sent while the action runs.</summary>
        public static string PageCalls(Action action)
        {
            var error = Console.Error;
            var written = new StringWriter();
            Console.SetError(written);
            try { action(); }
            finally { Console.SetError(error); }
            return written.ToString();
        }
    }
}
