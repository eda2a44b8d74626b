/*
 * Shows XAML converters and a fixed DMX level monitor. Two converters turn a bool into visibility
 * or pass values through unchanged. DmxLevelGrid lays out a grid of 16 rows by 32 cells, plus one
 * header row and one label column. Setting Levels calls Update, which compares each byte with the
 * value last painted for that cell and changes the text and bar height only when it differs.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using System;

namespace JalneTec.UsbUtility.Views
{
    public sealed class BoolToVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// Null or any non-bool value collapses the element, just like false.
        /// </summary>
        public object Convert(object? value, Type targetType, object? parameter, string language)
        {
            return (value is bool flag && flag) ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Only Visible maps back to true; Collapsed or a non-Visibility value gives false.
        /// </summary>
        public object ConvertBack(object? value, Type targetType, object? parameter, string language)
        {
            return (value is Visibility v && v == Visibility.Visible);
        }
    }

    public sealed class PassThroughConverter : IValueConverter
    {
        /// <summary>
        /// Returns the bound value unchanged in both directions, so the binding's target type must
        /// already accept it.
        /// </summary>
        public object? Convert(object? value, Type targetType, object? parameter, string language) => value;
        public object? ConvertBack(object? value, Type targetType, object? parameter, string language) => value;
    }

    /// <summary>
    /// Fixed 512-cell DMX monitor. The 16x32 grid is built once; each refresh only
    /// retints the cells whose value actually changed.
    /// </summary>
    public sealed class DmxLevelGrid : Grid
    {
        /// <summary>
        /// The default is null, and the change callback runs Update whenever the property changes.
        /// </summary>
        public static readonly DependencyProperty LevelsProperty =
            DependencyProperty.Register(nameof(Levels), typeof(byte[]), typeof(DmxLevelGrid),
                new PropertyMetadata(null, (d, _) => ((DmxLevelGrid)d).Update()));

        private const int Channels = 512;
        private const int Columns = 32;
        private const double CellWidth = 27;
        private const double CellHeight = 20;

        private readonly TextBlock[] values = new TextBlock[Channels];
        private readonly Rectangle[] bars = new Rectangle[Channels];
        /// <summary>The value currently painted per channel; -1 not yet painted, -2 no data.</summary>
        private readonly int[] shown = new int[Channels];

        public DmxLevelGrid()
        {
            ColumnSpacing = 1;
            RowSpacing = 1;
            // Column 0 is an extra 32-wide gutter for the row labels, so cell columns are numbered
            // from 1.
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });
            for (var c = 0; c < Columns; c++)
            {
                ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(CellWidth) });
            }

            // 512 / 32 gives 16 data rows, placed below the Auto-height header row 0.
            var rows = Channels / Columns;
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (var r = 0; r < rows; r++)
            {
                RowDefinitions.Add(new RowDefinition { Height = new GridLength(CellHeight) });
            }

            for (var c = 0; c < Columns; c++)
            {
                Add(Label($"{c + 1}", HorizontalAlignment.Center), 0, c + 1);
            }

            // Uses the app's theme brush when that key exists and holds a Brush, and otherwise
            // falls back to a fixed colour.
            var bar = Resource("AccentFillColorDefaultBrush")
                ?? new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0, 120, 212));
            var cell = Resource("ControlFillColorSecondaryBrush")
                ?? new SolidColorBrush(Windows.UI.Color.FromArgb(24, 128, 128, 128));

            for (var r = 0; r < rows; r++)
            {
                // Each row label is its first channel number: row r = 2 shows 65.
                Add(Label($"{r * Columns + 1}", HorizontalAlignment.Right), r + 1, 0);

                for (var c = 0; c < Columns; c++)
                {
                    // Channels run row by row: r = 2, c = 5 gives index 69, shown as "Channel 70"
                    // in the tooltip.
                    var index = r * Columns + c;

                    var rect = new Rectangle
                    {
                        Fill = bar,
                        Opacity = 0.45,
                        VerticalAlignment = VerticalAlignment.Bottom,
                        Height = 0,
                    };

                    var value = new TextBlock
                    {
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        FontSize = 11,
                        FontFamily = new FontFamily("Consolas, Menlo, monospace"),
                    };

                    var grid = new Grid { Background = cell, CornerRadius = new CornerRadius(3) };
                    grid.Children.Add(rect);
                    grid.Children.Add(value);
                    ToolTipService.SetToolTip(grid, $"Channel {index + 1}");

                    Add(grid, r + 1, c + 1);

                    values[index] = value;
                    bars[index] = rect;
                    // Starting at -1, which no level or the -2 marker can equal, makes the first
                    // Update paint every cell.
                    shown[index] = -1;
                }
            }

            // With Levels still null, this first pass blanks every cell by setting each one to -2.
            Update();
        }

        public byte[]? Levels
        {
            get => (byte[]?)GetValue(LevelsProperty);
            set => SetValue(LevelsProperty, value);
        }

        private void Update()
        {
            // A null array is treated as empty, so every channel gets the no-data marker.
            var levels = Levels ?? Array.Empty<byte>();

            for (var i = 0; i < Channels; i++)
            {
                // Channels beyond the array's length become -2 and show blank, and bytes past
                // index 511 are ignored.
                var now = i < levels.Length ? levels[i] : -2;
                if (now == shown[i])
                {
                    continue;
                }

                shown[i] = now;

                if (now < 0)
                {
                    values[i].Text = "";
                    bars[i].Height = 0;
                }
                else
                {
                    values[i].Text = now.ToString();
                    // The bar scales to the cell height: 255 fills all 20 units, and 128 gives
                    // about 10.04.
                    bars[i].Height = CellHeight * now / 255.0;
                }
            }
        }

        /// <summary>
        /// Sets the row and column on the element before adding it as a child of this grid.
        /// </summary>
        private void Add(FrameworkElement element, int row, int column)
        {
            SetRow(element, row);
            SetColumn(element, column);
            Children.Add(element);
        }

        private static TextBlock Label(string text, HorizontalAlignment alignment) => new()
        {
            Text = text,
            FontSize = 11,
            Opacity = 0.6,
            HorizontalAlignment = alignment,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0),
        };

        /// <summary>
        /// Returns null when the key is missing or its value is not a Brush, which lets callers
        /// supply a fallback.
        /// </summary>
        private static Brush? Resource(string key)
        {
            return Application.Current.Resources.TryGetValue(key, out var value) ? value as Brush : null;
        }
    }
}
