/*
 * Checks the high-score table against scores held in the shared Game.Store. One test adds scores
 * for page 679 and another page, then reads the table built when a page starts. The other test
 * plays a logged-in game to its end and finds the posted score both in the store and in the
 * rebuilt table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GameServer;
using SpaceAce.Components;
using Xunit;

namespace SpaceAce.Tests
{
    public class HighscoreTests
    {
        private static Color ColorOf(Brush brush) => ((SolidColorBrush)brush).Color;

        [Fact]
        public void FrontPage_BuildsTheTableFromTheServersScores()
        {
            // Scores for page 680 are added too, to show they stay out of page 679's table.
            Game.Store.Add(new Score("679", "Vega", DateTime.Now, 90000001, 7));
            Game.Store.Add(new Score("679", "Rigel", DateTime.Now, 90000003, 12));
            Game.Store.Add(new Score("679", "Vega", DateTime.Now, 90000002, 9));
            Game.Store.Add(new Score("679", "Deneb", DateTime.Now, 1234, 2));
            Game.Store.Add(new Score("680", "Other", DateTime.Now, 99999999, 1));

            var page = Game.Start("Vega");
            var table = (Highscores)page.highscoresTableContainer.Children.Single();

            Assert.Equal(new[] { "Rank", "Name", "Level", "Score" }, Game.Texts(table.Header));
            var cells = table.Items.Children.OfType<TextBlock>().ToList();
            // Rows run by score, highest first, with four cells each: rank, name, level and score.
            Assert.Equal(new[] { "1", "Rigel", "12", "90000003", "2", "Vega", "9", "90000002", "3", "Vega", "7", "90000001" },
                cells.Take(12).Select(c => c.Text));
            // A low score is padded with zeros to eight digits.
            Assert.Contains(cells, c => c.Text == "00001234");
            Assert.DoesNotContain(cells, c => c.Text == "Other");
            // Cell 1 is Rigel's name, drawn in light grey. Cell 5 is Vega's name, drawn in yellow
            // because Vega is the logged-in user.
            Assert.Equal(Color.FromArgb(255, 240, 240, 240), ColorOf(cells[1].Foreground));
            Assert.Equal(Color.FromArgb(255, 255, 255, 0), ColorOf(cells[5].Foreground));
            var borders = table.Items.Children.OfType<Border>().ToList();
            // There is one border per cell, so borders 0, 4 and 8 open rows 0, 1 and 2. Their
            // colours alternate, dark then light then dark.
            Assert.Equal(Color.FromArgb(255, 112, 110, 101), ColorOf(borders[0].Background));
            Assert.Equal(Color.FromArgb(255, 131, 129, 126), ColorOf(borders[4].Background));
            Assert.Equal(Color.FromArgb(255, 112, 110, 101), ColorOf(borders[8].Background));
            // Cell 9 is the level in the third row, so its grid row is 2.
            Assert.Equal(2, Grid.GetRow(cells[9]));

            // Every cell fades in, 12 ms after the one before it.
            Game.Frames(90);
            Assert.All(cells, c => Assert.Equal(1.0, c.Opacity));

            // A rebuild starts the grids afresh.
            table.Build(new List<Highscore>());
            // After a rebuild with no scores, the header keeps its one row and four columns, and
            // the item grid has no rows.
            Assert.Equal((1, 4), (table.Header.RowDefinitions.Count, table.Header.ColumnDefinitions.Count));
            Assert.Empty(table.Items.RowDefinitions);
        }

        [Fact]
        public void GameOver_PostsALoggedInPlayersScoreAndShowsItInTheTable()
        {
            var page = Game.Play("Altair");
            Game.Until(() => page.gameOver.Visibility == Visibility.Visible);
            int score = page.Bat().Score;
            Assert.True(score > 0);
            // The store's table text holds the posted score as user and score attributes.
            Assert.Contains($"user=\"Altair\" date=", Game.Store.Table("679"));
            Assert.Contains($"score=\"{score}\"", Game.Store.Table("679"));

            // One more frame lets the page rebuild the table with the new score.
            Game.Frames(1);
            var table = (Highscores)page.highscoresTableContainer.Children.Single();
            var texts = Game.Texts(table.Items);
            int at = texts.IndexOf("Altair");
            // In each row the score comes two cells after the name, with the level between them.
            Assert.Equal(score.ToString().PadLeft(8, '0'), texts[at + 2]);
        }
    }
}
