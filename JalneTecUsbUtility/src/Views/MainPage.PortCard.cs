/*
 * Builds, in code, the card that shows one port's status and counters, wrapping a two-column
 * label/value grid and a selection outline in a tappable root grid. CreatePortCard adds each row
 * through AddField, which places a label and a one-way bound value and returns both so the caller
 * can add tooltips or visibility bindings. Bind sets bindings with no source, so they resolve
 * against the card's data context. FindResource supplies styles and brushes, and
 * BoolToVisibilityConverter turns the view model's flags into visibility.
 */
using System;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;

namespace JalneTec.UsbUtility.Views;

public sealed partial class MainPage : Page
{
    /// <summary>
    /// One shared converter instance serves every binding on every card, which works because the
    /// converter holds no state.
    /// </summary>
    private static readonly IValueConverter VisibleWhenTrue = new BoolToVisibilityConverter();

    // Card shown for each port; the data context is a PortViewModel.
    private FrameworkElement CreatePortCard()
    {
        var details = new Grid { RowSpacing = 1 };
        details.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        details.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Row 0 holds the header and rows 1 to 9 hold the fields, so adding a field past row 9
        // needs more rows here.
        for (int row = 0; row < 10; row++)
            details.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 0, 0, 3)
        };
        Grid.SetColumnSpan(header, 2);
        var name = new TextBlock { FontWeight = FontWeights.SemiBold };
        // OneTime reads the name once when the data context arrives, while the activity text below
        // stays one-way and keeps updating.
        Bind(name, TextBlock.TextProperty, "Name", BindingMode.OneTime);
        var activity = new TextBlock { Opacity = 0.75 };
        Bind(activity, TextBlock.TextProperty, "ActivityText");
        header.Children.Add(name);
        header.Children.Add(activity);
        details.Children.Add(header);

        AddField(details, 1, "Mode", "ModeText");
        AddField(details, 2, "Frames sent", "SentText");

        var fromComputer = AddField(details, 3, "From computer", "FromComputerText");
        var fromComputerTip = new ToolTip();
        Bind(fromComputerTip, ContentControl.ContentProperty, "FromComputerHint");
        ToolTipService.SetToolTip(fromComputer.Label, fromComputerTip);

        AddField(details, 4, "Frames received", "ReceivedText");

        var other = AddField(details, 5, "Other packets", "OtherText");
        // Label and value are collapsed together, so the auto-height row shrinks to nothing when
        // HasOther is false.
        Bind(other.Label, UIElement.VisibilityProperty, "HasOther", converter: VisibleWhenTrue);
        ToolTipService.SetToolTip(other.Label, "Packets with other start codes than DMX levels, such as RDM or text");
        Bind(other.Value, UIElement.VisibilityProperty, "HasOther", converter: VisibleWhenTrue);

        AddField(details, 6, "Overruns", "OverrunsText");
        AddField(details, 7, "Last received", "LastReceivedText");

        var serialPort = AddField(details, 8, "Serial port", "SerialPortName");
        // Selectable so the port name can be copied.
        serialPort.Value.IsTextSelectionEnabled = true;
        Bind(serialPort.Label, UIElement.VisibilityProperty, "HasOwnSerialPort", converter: VisibleWhenTrue);
        Bind(serialPort.Value, UIElement.VisibilityProperty, "HasOwnSerialPort", converter: VisibleWhenTrue);

        var program = AddField(details, 9, "Program", "ProgramText");
        // Replaces the ellipsis trimming set by AddField, so long program text wraps onto more
        // lines instead of being cut.
        program.Value.TextTrimming = TextTrimming.None;
        program.Value.TextWrapping = TextWrapping.Wrap;
        Bind(program.Label, UIElement.VisibilityProperty, "HasOwnSerialPort", converter: VisibleWhenTrue);
        Bind(program.Value, UIElement.VisibilityProperty, "HasOwnSerialPort", converter: VisibleWhenTrue);

        var card = new Border
        {
            Child = details,
            Style = FindResource("CardStyle") as Style
        };

        // The outline shares the root cell with the card and is added after it, so it is drawn on
        // top.
        var selection = new Border
        {
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(4),
            IsHitTestVisible = false,
            BorderBrush = FindResource("AccentFillColorDefaultBrush") as Brush
        };
        Bind(selection, UIElement.VisibilityProperty, "IsSelected", converter: VisibleWhenTrue);

        var root = new Grid();
        root.Children.Add(card);
        root.Children.Add(selection);
        root.Tapped += OnPortTapped;
        return root;
    }

    /// <summary>
    /// Both blocks are returned so callers can attach tooltips, visibility bindings or text
    /// settings to one row.
    /// </summary>
    private (TextBlock Label, TextBlock Value) AddField(Grid grid, int row, string label, string valuePath)
    {
        var labelBlock = new TextBlock
        {
            Text = label,
            Style = FindResource("FieldLabel") as Style
        };
        Grid.SetRow(labelBlock, row);

        var valueBlock = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        Grid.SetRow(valueBlock, row);
        Grid.SetColumn(valueBlock, 1);
        Bind(valueBlock, TextBlock.TextProperty, valuePath);

        grid.Children.Add(labelBlock);
        grid.Children.Add(valueBlock);
        return (labelBlock, valueBlock);
    }

    /// <summary>
    /// No Source is set, so the binding uses the target's inherited data context.
    /// </summary>
    private static void Bind(FrameworkElement target, DependencyProperty property, string path,
        BindingMode mode = BindingMode.OneWay, IValueConverter converter = null)
    {
        target.SetBinding(property, new Binding
        {
            Path = new PropertyPath(path),
            Mode = mode,
            Converter = converter
        });
    }

    /// <summary>
    /// Page resources are checked first, then application resources. A missing key gives null, so
    /// the callers' `as` casts leave the default style or brush in place.
    /// </summary>
    private object FindResource(string key)
    {
        if (Resources.TryGetValue(key, out var value))
            return value;

        if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out value))
            return value;

        return null;
    }

    private sealed class BoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, string language)
            => value is true ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Only Visible maps back to true; any other value, including a non-Visibility object,
        /// gives false.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, string language)
            => value is Visibility visibility && visibility == Visibility.Visible;
    }
}
