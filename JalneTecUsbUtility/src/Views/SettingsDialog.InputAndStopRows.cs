/*
 * Builds the input-rate, output-timeout, stop-on-port-close and output-loss-action controls of the
 * settings dialog in code. Each Configure method may place its element in a grid column, apply a
 * named style and bind properties to paths under ViewModel. GetStyle resolves style keys and Bind
 * always uses the dialog itself as the binding source. Edited values bind TwoWay, limits, steps,
 * labels and item lists bind OneTime, and each IsAvailable flag binds OneWay to Visibility.
 */
#pragma warning disable 108, 114

// ReSharper disable RedundantUsingDirective

using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Interop;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;

namespace JalneTec.UsbUtility.Views
{
    public sealed partial class SettingsDialog : ContentDialog
    {
        /// <summary>
        /// Checks the dialog's own resources before the application's, so a local Style overrides a
        /// global one with the same key. A local entry that is not a Style falls through to the
        /// application lookup. The method returns null when neither dictionary holds a Style under
        /// the key.
        /// </summary>
        private Style GetStyle(string key)
        {
            if (Resources.TryGetValue(key, out var local) && local is Style localStyle)
            {
                return localStyle;
            }

            // Application.Current may be null; in that case only the dialog's dictionary is
            // consulted.
            if (Application.Current?.Resources != null &&
                Application.Current.Resources.TryGetValue(key, out var global) && global is Style globalStyle)
            {
                return globalStyle;
            }

            return null;
        }

        /// <summary>
        /// Because Source is this, paths resolve from the dialog and not from DataContext:
        /// "ViewModel.InputRate.Value" reads this.ViewModel.InputRate.Value.
        /// </summary>
        private void Bind(FrameworkElement element, DependencyProperty property, string path, BindingMode mode)
        {
            element.SetBinding(property, new Binding
            {
                Source = this,
                Path = new PropertyPath(path),
                Mode = mode
            });
        }

        private void ConfigureInputRateNumberBox(NumberBox numberBox)
        {
            Grid.SetColumn(numberBox, 1);
            numberBox.Style = GetStyle("Number");
            Bind(numberBox, NumberBox.ValueProperty, "ViewModel.InputRate.Value", BindingMode.TwoWay);
            // OneTime reads the limits once when the binding is applied, so later changes to
            // Minimum or Maximum on the view model do not reach the box.
            Bind(numberBox, NumberBox.MinimumProperty, "ViewModel.InputRate.Minimum", BindingMode.OneTime);
            Bind(numberBox, NumberBox.MaximumProperty, "ViewModel.InputRate.Maximum", BindingMode.OneTime);
        }

        private void ConfigureInputRateHint(TextBlock textBlock)
        {
            // Column 2 puts the hint after the number box in column 1, with the unset label left
            // in column 0.
            Grid.SetColumn(textBlock, 2);
            textBlock.Style = GetStyle("Hint");
        }

        private void ConfigureInputRateRow(Grid grid)
        {
            // Hides or shows the whole row, meaning its label, box and hint together, as
            // IsAvailable changes.
            Bind(grid, UIElement.VisibilityProperty, "ViewModel.InputRate.IsAvailable", BindingMode.OneWay);
        }

        private void ConfigureInputRateNote(TextBlock textBlock)
        {
            textBlock.Style = GetStyle("Hint");
            // Bound to the same IsAvailable path as the row, so the note appears and disappears
            // with it.
            Bind(textBlock, UIElement.VisibilityProperty, "ViewModel.InputRate.IsAvailable", BindingMode.OneWay);
        }

        private void ConfigureOutputSectionHeader(TextBlock textBlock)
        {
            textBlock.Style = GetStyle("Section");
        }

        private void ConfigureOutputTimeoutLabel(TextBlock textBlock)
        {
            textBlock.Style = GetStyle("Label");
        }

        private void ConfigureOutputTimeoutNumberBox(NumberBox numberBox)
        {
            Grid.SetColumn(numberBox, 1);
            numberBox.Style = GetStyle("Number");
            Bind(numberBox, NumberBox.ValueProperty, "ViewModel.OutputTimeout.Value", BindingMode.TwoWay);
            Bind(numberBox, NumberBox.MinimumProperty, "ViewModel.OutputTimeout.Minimum", BindingMode.OneTime);
            Bind(numberBox, NumberBox.MaximumProperty, "ViewModel.OutputTimeout.Maximum", BindingMode.OneTime);
            // SmallChange sets the step used by the box's up and down changes and, like the
            // limits, is read only once.
            Bind(numberBox, NumberBox.SmallChangeProperty, "ViewModel.OutputTimeout.SmallChange", BindingMode.OneTime);
        }

        private void ConfigureOutputTimeoutHint(TextBlock textBlock)
        {
            Grid.SetColumn(textBlock, 2);
            textBlock.Style = GetStyle("Hint");
        }

        private void ConfigureOutputTimeoutRow(Grid grid)
        {
            Bind(grid, UIElement.VisibilityProperty, "ViewModel.OutputTimeout.IsAvailable", BindingMode.OneWay);
        }

        private void ConfigureStopOnPortCloseCheckBox(CheckBox checkBox)
        {
            // TwoWay writes the check state back to StopOnPortClose.Value, while visibility only
            // follows the view model.
            Bind(checkBox, ToggleButton.IsCheckedProperty, "ViewModel.StopOnPortClose.Value", BindingMode.TwoWay);
            Bind(checkBox, UIElement.VisibilityProperty, "ViewModel.StopOnPortClose.IsAvailable", BindingMode.OneWay);
        }

        private void ConfigureOutputLossActionLabel(TextBlock textBlock)
        {
            // The label text is read once when the binding is applied.
            Bind(textBlock, TextBlock.TextProperty, "ViewModel.OutputLossAction.Label", BindingMode.OneTime);
            textBlock.Style = GetStyle("Label");
        }

        private void ConfigureOutputLossActionRadioButtons(RadioButtons radioButtons)
        {
            Grid.SetColumn(radioButtons, 1);
            Bind(radioButtons, RadioButtons.ItemsSourceProperty, "ViewModel.OutputLossAction.Items", BindingMode.OneTime);
            // SelectedIndex is a position in Items, and Items is bound OneTime. If the view model
            // later replaces Items, the buttons keep the old list while the index still syncs both
            // ways.
            Bind(radioButtons, RadioButtons.SelectedIndexProperty, "ViewModel.OutputLossAction.SelectedIndex", BindingMode.TwoWay);
        }

        private void ConfigureOutputLossActionRow(Grid grid)
        {
            Bind(grid, UIElement.VisibilityProperty, "ViewModel.OutputLossAction.IsAvailable", BindingMode.OneWay);
        }
    }
}
