/*
 * Builds, in code, the item template for a choice setting: a two-column grid with a styled label
 * on the left and a radio button group on the right. Every binding names a ChoiceSetting property
 * through nameof, so each row reads its values from its data item.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using JalneTec.UsbUtility.ViewModels;

namespace JalneTec.UsbUtility.Views;

/// <summary>Modal dialog that hosts settings.</summary>
public sealed partial class SettingsDialog : ContentDialog
{
    // One row per choice setting: a label and a set of radio buttons,
    // hidden while the setting is not available.
    private DataTemplate CreateChoiceSettingTemplate() =>
        Uno.UI.Helpers.MarkupHelper.CreateDataTemplate(this, (_, _) =>
        {
            var grid = new Grid { ColumnSpacing = 8 };
            // The label column is a fixed 80 pixels wide, and the radio buttons take all the
            // remaining width.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80, GridUnitType.Pixel) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.SetBinding(UIElement.VisibilityProperty, new Binding
            {
                Path = new PropertyPath(nameof(ChoiceSetting.IsAvailable)),
                Mode = BindingMode.OneWay,
                Converter = new VisibleWhenTrueConverter(),
            });

            var label = new TextBlock();
            // The dialog's own resources are checked first, then the application's. If neither
            // holds a "Label" entry, the text block keeps its default style.
            if (this.Resources.TryGetValue("Label", out var style)
                || Application.Current.Resources.TryGetValue("Label", out style))
            {
                label.Style = (Style)style;
            }
            // A OneTime binding reads Label once, so a later change to it does not show.
            label.SetBinding(TextBlock.TextProperty, new Binding
            {
                Path = new PropertyPath(nameof(ChoiceSetting.Label)),
                Mode = BindingMode.OneTime,
            });
            grid.Children.Add(label);

            // With MaxColumns at 3, five choices wrap into up to three columns.
            var choices = new RadioButtons { MaxColumns = 3 };
            Grid.SetColumn(choices, 1);
            choices.SetBinding(RadioButtons.ItemsSourceProperty, new Binding
            {
                Path = new PropertyPath(nameof(ChoiceSetting.Choices)),
                Mode = BindingMode.OneTime,
            });
            // TwoWay lets a click write SelectedIndex back to the setting, and lets a change to
            // the setting move the selection.
            choices.SetBinding(RadioButtons.SelectedIndexProperty, new Binding
            {
                Path = new PropertyPath(nameof(ChoiceSetting.SelectedIndex)),
                Mode = BindingMode.TwoWay,
            });
            grid.Children.Add(choices);

            return grid;
        });

    private sealed class VisibleWhenTrueConverter : IValueConverter
    {
        /// <summary>
        /// Only a boxed true gives Visible. False, null and non-bool values all collapse the row.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, string language) =>
            value is true ? Visibility.Visible : Visibility.Collapsed;

        public object ConvertBack(object value, Type targetType, object parameter, string language) =>
            value is Visibility.Visible;
    }
}
