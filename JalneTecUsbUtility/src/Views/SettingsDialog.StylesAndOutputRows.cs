#nullable disable

using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;

namespace JalneTec.UsbUtility.Views
{
    public sealed partial class SettingsDialog : ContentDialog
    {
        private void ApplyDialogProperties()
        {
            Title = "Settings";
            PrimaryButtonText = "Save";
            SecondaryButtonText = "Defaults";
            CloseButtonText = "Cancel";
            // Pressing Enter in the dialog triggers Save.
            DefaultButton = ContentDialogButton.Primary;
            FontSize = 13d;
        }

        private static void PlaceInSecondColumn(StackPanel panel)
        {
            Grid.SetColumn(panel, 1);
        }

        /// <summary>
        /// BasedOn is set after the setters. If the key is not found, BasedOn stays null and the
        /// style carries only its own margin.
        /// </summary>
        private Style CreateSectionTitleStyle()
        {
            var style = new Style { TargetType = typeof(TextBlock) };
            style.Setters.Add(new Setter { Property = FrameworkElement.MarginProperty, Value = new Thickness(0, 0, 0, 2) });
            style.BasedOn = FindStyle("SectionTitle");
            return style;
        }

        private Style CreateNumberBoxStyle()
        {
            var style = new Style { TargetType = typeof(NumberBox) };
            style.Setters.Add(new Setter { Property = FrameworkElement.WidthProperty, Value = DialogChromeWidth });
            style.BasedOn = FindStyle("CompactNumber");
            return style;
        }

        private Style CreateRadioButtonStyle()
        {
            var style = new Style { TargetType = typeof(RadioButton) };
            style.Setters.Add(new Setter { Property = Control.FontSizeProperty, Value = 13d });
            // Zero lets the radio button shrink to its content.
            style.Setters.Add(new Setter { Property = FrameworkElement.MinWidthProperty, Value = 0d });
            style.Setters.Add(new Setter { Property = FrameworkElement.MinHeightProperty, Value = 26d });
            style.Setters.Add(new Setter { Property = Control.PaddingProperty, Value = new Thickness(6, 0, 12, 0) });
            style.Setters.Add(new Setter { Property = Control.VerticalContentAlignmentProperty, Value = VerticalAlignment.Center });
            // The -4 top and +4 bottom margins cancel out, so the row keeps its height while the
            // button sits 4 pixels higher.
            style.Setters.Add(new Setter { Property = FrameworkElement.MarginProperty, Value = new Thickness(0, -4, 0, 4) });
            style.BasedOn = FindStyle("DefaultRadioButtonStyle");
            return style;
        }

        private Style CreateCheckBoxStyle()
        {
            var style = new Style { TargetType = typeof(CheckBox) };
            style.Setters.Add(new Setter { Property = Control.FontSizeProperty, Value = 13d });
            style.Setters.Add(new Setter { Property = FrameworkElement.MinHeightProperty, Value = 26d });
            style.BasedOn = FindStyle("DefaultCheckBoxStyle");
            return style;
        }

        private void ConfigureSectionHeader(TextBlock header)
        {
            header.Style = FindStyle("Section");
        }

        private void ConfigureLabel(TextBlock label)
        {
            label.Style = FindStyle("Label");
        }

        private void ConfigureOutputRateBox(NumberBox box)
        {
            Grid.SetColumn(box, 1);
            box.Style = FindStyle("Number");
            BindToSelf(box, NumberBox.ValueProperty, "ViewModel.OutputRate.Value", BindingMode.TwoWay);
            // Limits are read on every Loading and changed only when a value comes back. Otherwise
            // the box keeps its previous Minimum and Maximum.
            Loading += (_, _) =>
            {
                if (TryGetInstance_xBind_2(this, out var minimum))
                {
                    box.Minimum = Convert.ToDouble(minimum);
                }

                if (TryGetInstance_xBind_3(this, out var maximum))
                {
                    box.Maximum = Convert.ToDouble(maximum);
                }
            };
        }

        private void ConfigureOutputRateHint(TextBlock hint)
        {
            Grid.SetColumn(hint, 2);
            hint.Style = FindStyle("Hint");
        }

        private void ConfigureOutputRateRow(Grid row)
        {
            BindToSelf(row, UIElement.VisibilityProperty, "ViewModel.OutputRate.IsAvailable", BindingMode.OneWay);
        }

        private void ConfigureFullFrameCheckBox(CheckBox checkBox)
        {
            BindToSelf(checkBox, ToggleButton.IsCheckedProperty, "ViewModel.FullFrame.Value", BindingMode.TwoWay);
            BindToSelf(checkBox, UIElement.VisibilityProperty, "ViewModel.FullFrame.IsAvailable", BindingMode.OneWay);
        }

        private void ConfigureOptionsList(ItemsControl list)
        {
            // ItemsSource is left unchanged when no instance is returned, so a reload keeps the
            // last list.
            Loading += (_, _) =>
            {
                if (TryGetInstance_xBind_7(this, out var items))
                {
                    list.ItemsSource = items;
                }
            };
        }

        private void ConfigureOptionsHint(TextBlock hint)
        {
            hint.Style = FindStyle("Hint");
            Loading += (_, _) =>
            {
                if (TryGetInstance_xBind_8(this, out var text))
                {
                    // A null result clears the hint text.
                    hint.Text = text?.ToString();
                }
            };
        }

        /// <summary>
        /// The source is the dialog itself, so paths start at its ViewModel property whatever the
        /// DataContext is.
        /// </summary>
        private void BindToSelf(DependencyObject target, DependencyProperty property, string path, BindingMode mode)
        {
            BindingOperations.SetBinding(target, property, new Binding { Source = this, Path = new PropertyPath(path), Mode = mode });
        }

        private Style FindStyle(string key)
        {
            // A local key hides the application key. If the local value is not a Style, null is
            // returned and the application resources are not searched.
            if (Resources.TryGetValue(key, out var local))
            {
                return local as Style;
            }

            return Application.Current.Resources.TryGetValue(key, out var global) ? global as Style : null;
        }
    }
}
