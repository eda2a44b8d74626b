using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace JalneTec.UsbUtility.Views
{
    public sealed partial class MainPage : Page
    {
        /// <summary>
        /// Item template of the health list; each item is a <see cref="JalneTec.UsbUtility.ViewModels.HealthRow"/>.
        /// </summary>
        private static DataTemplate CreateHealthRowTemplate()
        {
            // The owner and the builder's arguments are ignored. Every call builds a fresh,
            // independent row for one item.
            return Uno.UI.Helpers.MarkupHelper.CreateDataTemplate(null!, (_, _) =>
            {
                var row = new Grid
                {
                    ColumnSpacing = 8D,
                };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1D, GridUnitType.Auto) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1D, GridUnitType.Star) });

                var badge = new Grid
                {
                    Width = 16D,
                    Height = 16D,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0.0, 1.0, 0.0, 0.0),
                };
                // All five children share the badge's single cell, and later children draw on top,
                // so the glyphs sit over the dots. Which ones show is decided only by the row's
                // Is* flags.
                badge.Children.Add(CreateSeverityDot("AccentFillColorDefaultBrush", "IsInfo"));
                badge.Children.Add(CreateSeverityDot("SystemFillColorCautionBrush", "IsWarning"));
                badge.Children.Add(CreateSeverityDot("SystemFillColorCriticalBrush", "IsError"));
                badge.Children.Add(CreateSeverityGlyph("i", "IsInfo"));
                // One "!" glyph serves both warning and error, through the single IsAlert flag.
                badge.Children.Add(CreateSeverityGlyph("!", "IsAlert"));
                row.Children.Add(badge);

                var text = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    IsTextSelectionEnabled = true,
                };
                Grid.SetColumn(text, 1);
                text.SetBinding(TextBlock.TextProperty, CreateRowBinding("Text"));
                row.Children.Add(text);

                var toolTip = new ToolTip();
                toolTip.SetBinding(ContentControl.ContentProperty, CreateRowBinding("SeverityText"));
                ToolTipService.SetToolTip(row, toolTip);

                return row;
            });
        }

        private static Ellipse CreateSeverityDot(string fillResourceKey, string visibilityPath)
        {
            var dot = new Ellipse
            {
                Fill = LookupBrush(fillResourceKey),
            };
            dot.SetBinding(UIElement.VisibilityProperty, CreateRowBinding(visibilityPath));
            return dot;
        }

        private static TextBlock CreateSeverityGlyph(string glyph, string visibilityPath)
        {
            var text = new TextBlock
            {
                Text = glyph,
                Foreground = new SolidColorBrush(Colors.White),
                FontSize = 11D,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            text.SetBinding(UIElement.VisibilityProperty, CreateRowBinding(visibilityPath));
            return text;
        }

        /// <summary>
        /// OneTime means each value is read once, when the item is materialized. Later changes to a
        /// HealthRow's properties do not reach the row.
        /// </summary>
        private static Binding CreateRowBinding(string path)
        {
            return new Binding
            {
                Path = new PropertyPath(path),
                Mode = BindingMode.OneTime,
            };
        }

        /// <summary>
        /// A missing key, or a resource that is not a Brush, yields null. The dot then draws no
        /// fill instead of throwing.
        /// </summary>
        private static Brush? LookupBrush(string resourceKey)
        {
            return Application.Current.Resources.TryGetValue(resourceKey, out var value)
                ? value as Brush
                : null;
        }
    }
}
