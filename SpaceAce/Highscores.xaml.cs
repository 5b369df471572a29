/*
 * Builds an animated high-score table in two grids, Header and Items. Build clears both grids and
 * adds a four-column header. It then adds one 20-pixel row per score with alternating backgrounds,
 * and the row whose name matches Common.Username is drawn in yellow. Each cell is a Border and a
 * TextBlock that start transparent and fade in through their own storyboard, delayed 12 ms more
 * than the previous cell, so the table appears cell by cell. Update forwards to scroller.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Collections.Generic;
using SpaceAce.Components;

namespace SpaceAce
{
    public partial class Highscores : UserControl
    {
        public bool Built { get; set; }
        private List<Storyboard> _storyboards = new List<Storyboard>();


        private Brush       _headerBackground;
        private SolidColorBrush _rowBackground;
        private SolidColorBrush _altRowBackground;
        private SolidColorBrush _headerForeground;
        private SolidColorBrush _rowForeground;
        private SolidColorBrush _selectedForeground;

        /// <summary>
        /// Counts the cells created since the last Build; this counter sets each cell's fade delay.
        /// </summary>
        private int _currentCell;
        
        public Highscores()
        {
            InitializeComponent();

            _headerBackground   = App.Current.Resources["BlackBar"] as Brush;
            _rowBackground      = new SolidColorBrush(Color.FromArgb(255, 112, 110, 101));
            _altRowBackground   = new SolidColorBrush(Color.FromArgb(255, 131, 129, 126));

            _headerForeground   = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));
            _rowForeground      = new SolidColorBrush(Color.FromArgb(255, 240, 240, 240));
            _selectedForeground = new SolidColorBrush(Color.FromArgb(255, 255, 255, 0));
            

            Built = false;
        }

        public void Update()
        {
            scroller.Update();
        }

        /// <summary>
        /// Everything is cleared first so that calling Build again replaces the table instead of
        /// appending a second copy.
        /// </summary>
        public void Build(List<Highscore> scores)
        {
            Header.Children.Clear();
            Items.Children.Clear();
            Header.RowDefinitions.Clear();
            Header.ColumnDefinitions.Clear();
            Items.RowDefinitions.Clear();
            Items.ColumnDefinitions.Clear();
            _storyboards.Clear();
            _currentCell = 0;

            AddHeader();

            // The Items column widths (50, star, star, 80) match the header so the columns line
            // up. No columns are added for an empty list.
            if (scores.Count > 0)
            {
                Items.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(50) });
                Items.ColumnDefinitions.Add(new ColumnDefinition());
                Items.ColumnDefinitions.Add(new ColumnDefinition());
                Items.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(80) });
            }

            for (int i = 0; i < scores.Count; i++)
            {
                // Even indexes use _rowBackground, so rank 1 gets the plain brush and rank 2 gets
                // the alternate one.
                AddRow(i + 1, scores[i], (((i & 1) == 0)?_rowBackground:_altRowBackground));
            }

            Built = true;
        }

        /// <summary>
        /// This adds definitions without clearing them, so calling it outside Build would append
        /// duplicate header columns.
        /// </summary>
        public void AddHeader()
        {
            Header.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(24) });
            Header.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(50) });
            Header.ColumnDefinitions.Add(new ColumnDefinition());
            Header.ColumnDefinitions.Add(new ColumnDefinition());
            Header.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(80) });

            // A bottom border of 1 underlines the header. A left border of 1 on columns 1 to 3
            // draws the vertical separators.
            CreateCell(true, 0, 0, _headerBackground, new Thickness(0, 0, 0, 1), "Rank",  FontWeights.Bold, _headerForeground);
            CreateCell(true, 1, 0, _headerBackground, new Thickness(1, 0, 0, 1), "Name",  FontWeights.Bold, _headerForeground);
            CreateCell(true, 2, 0, _headerBackground, new Thickness(1, 0, 0, 1), "Level", FontWeights.Bold, _headerForeground);
            CreateCell(true, 3, 0, _headerBackground, new Thickness(1, 0, 0, 1), "Score", FontWeights.Bold, _headerForeground);
        }

        public void AddRow(int rank, Highscore score, Brush background)
        {
            SolidColorBrush foreground = _rowForeground;
            
            if (score.Username == SpaceAce.Components.Common.Username)
            {
                foreground = _selectedForeground;
            }

            // The new row's index is Count - 1 once it has been added.
            Items.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(20) });
            CreateCell(false, 0, Items.RowDefinitions.Count - 1, background, new Thickness(0, 0, 0, 0), rank.ToString(),                         FontWeights.Normal, foreground);
            CreateCell(false, 1, Items.RowDefinitions.Count - 1, background, new Thickness(1, 0, 0, 0), score.Username,                           FontWeights.Normal, foreground);
            CreateCell(false, 2, Items.RowDefinitions.Count - 1, background, new Thickness(1, 0, 0, 0), score.Level.ToString(),                 FontWeights.Normal, foreground);
            // Scores are zero-padded to 8 digits, so 1234 shows as 00001234. Longer numbers are
            // left as they are.
            CreateCell(false, 3, Items.RowDefinitions.Count - 1, background, new Thickness(1, 0, 0, 0), score.Score.ToString().PadLeft(8, '0'), FontWeights.Normal, foreground);
        }

        public void CreateCell(bool header, int x, int y, Brush background, Thickness borderThickness, string content, FontWeight weight, Brush foreground)
        {
            Border border = new Border();
            TextBlock text = new TextBlock()
            {
                Text = content,
                TextAlignment = TextAlignment.Left,
                FontFamily = new FontFamily("Arial"),
                FontSize = 14.0,
                FontWeight = weight,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = foreground,
                Opacity = 0.0,
                Margin = new Thickness(4, 0, 4, 0)
            }; 

            // Column 1, the name, is centred; the other columns stay left-aligned.
            if (x == 1) text.TextAlignment = TextAlignment.Center;

            // The border starts invisible and fades only to 0.95, so the background stays slightly
            // translucent.
            border.Opacity = 0.0;
            border.BorderThickness = borderThickness;
            border.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));
            border.Background = background;
            border.HorizontalAlignment = HorizontalAlignment.Stretch;
            border.VerticalAlignment = VerticalAlignment.Stretch;

            Grid.SetColumn(border, x);
            Grid.SetRow(border, y);

            Grid.SetColumn(text, x);
            Grid.SetRow(text, y);

            if (header)
            {
                Header.Children.Add(border);
                Header.Children.Add(text);
            }
            else
            {
                Items.Children.Add(border);
                Items.Children.Add(text);
            }


            // Neither animation sets a Duration, so both use the default.
            DoubleAnimation fadeBackground = new DoubleAnimation() { From = 0, To = 0.95 };
            Storyboard.SetTarget(fadeBackground, border);
            Storyboard.SetTargetProperty(fadeBackground, new PropertyPath("(UIElement.Opacity)"));

            DoubleAnimation fadeText = new DoubleAnimation() { From = 0, To = 1.0 };
            Storyboard.SetTarget(fadeText, text);
            Storyboard.SetTargetProperty(fadeText, new PropertyPath("(UIElement.Opacity)"));

            Storyboard fade = new Storyboard();
            fade.Children.Add(fadeBackground);
            fade.Children.Add(fadeText);
            // The four header cells start at 0, 12, 24 and 36 ms. The first cell of rank n has
            // index 4n, so rank 3 begins at 144 ms.
            fade.BeginTime = new TimeSpan(0, 0, 0, 0, _currentCell * 12); 

            // The storyboards stay referenced in _storyboards until the next Build clears the
            // list.
            _storyboards.Add(fade);
            fade.Begin();

            _currentCell++;
        }
    }
}
