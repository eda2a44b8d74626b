/*
 * Builds two code-defined data templates for the pane's item lists: a three-column row that shows
 * a sensor's description, value and range, and a wrapping, selectable text block for plain items.
 * Every binding is OneTime, so each element shows what its item holds when bound and does not
 * track later property changes.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;

namespace JalneTec.UsbUtility.Views
{
    public sealed partial class RdmPane : global::Microsoft.UI.Xaml.Controls.UserControl
    {
        /// <summary>
        /// Each generated row is a fresh Grid whose children take their text from the row's data
        /// context, which must expose Description, ValueText and RangeText.
        /// </summary>
        private static DataTemplate CreateSensorItemTemplate()
        {
            return Uno.UI.Helpers.MarkupHelper.CreateDataTemplate(null!, (_, _) =>
            {
                // Fixed widths of 180 and 110 pixels keep description and value columns aligned
                // across rows; the range column takes whatever width remains.
                var grid = new Grid { ColumnSpacing = 12 };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180, GridUnitType.Pixel) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110, GridUnitType.Pixel) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });

                // The description sits in the fixed 180-pixel column, so longer text is cut with
                // an ellipsis rather than pushing the other columns.
                var description = new TextBlock
                {
                    Opacity = 0.75,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                description.SetBinding(TextBlock.TextProperty, new Binding
                {
                    Path = new PropertyPath(nameof(global::JalneTec.UsbUtility.Device.Rdm.RdmSensor.Description)),
                    Mode = BindingMode.OneTime
                });
                grid.Children.Add(description);

                var value = new TextBlock
                {
                    FontWeight = FontWeights.SemiBold
                };
                Grid.SetColumn(value, 1);
                value.SetBinding(TextBlock.TextProperty, new Binding
                {
                    Path = new PropertyPath(nameof(global::JalneTec.UsbUtility.Device.Rdm.RdmSensor.ValueText)),
                    Mode = BindingMode.OneTime
                });
                grid.Children.Add(value);

                var range = new TextBlock
                {
                    Opacity = 0.55,
                    FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // The range text uses a smaller font than the value, so centring it vertically
                // keeps it level with the row.
                Grid.SetColumn(range, 2);
                range.SetBinding(TextBlock.TextProperty, new Binding
                {
                    Path = new PropertyPath(nameof(global::JalneTec.UsbUtility.Device.Rdm.RdmSensor.RangeText)),
                    Mode = BindingMode.OneTime
                });
                grid.Children.Add(range);

                return grid;
            });
        }

        private static DataTemplate CreateTextItemTemplate()
        {
            return Uno.UI.Helpers.MarkupHelper.CreateDataTemplate(null!, (_, _) =>
            {
                var text = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    IsTextSelectionEnabled = true
                };
                // With no Path, the binding uses the whole item as its source, so each list entry
                // is shown directly as text.
                text.SetBinding(TextBlock.TextProperty, new Binding
                {
                    Mode = BindingMode.OneTime
                });
                return text;
            });
        }
    }
}
