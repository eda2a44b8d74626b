/*
 * Builds the bindings, grid placement and styling for the controls that this partial class creates
 * in code, so each control follows properties on its inherited data context. Three factories make
 * one-way, two-way and bool-to-visibility bindings by property path, and each Apply method
 * attaches some of them to one element, sometimes with a grid row or column or a tooltip. The
 * paths are resolved against the element's DataContext when bound, so each name must match a
 * property there. BindVisibility reads the BoolToVisibility converter from the application's
 * resources at call time, so that resource must exist before any Apply method that shows or hides
 * an element runs.
 */
using System;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Documents;

namespace JalneTec.UsbUtility.Views
{
    public sealed partial class RdmPane : UserControl
    {
        /// <summary>
        /// Leaves Mode at its default, so the control follows the source property but changes made
        /// in the control are not written back.
        /// </summary>
        private static Binding Bind(string path)
        {
            return new Binding { Path = new PropertyPath(path) };
        }

        /// <summary>
        /// Two-way, so user edits in the control are written back to the source property as well as
        /// following it.
        /// </summary>
        private static Binding BindTwoWay(string path)
        {
            return new Binding { Path = new PropertyPath(path), Mode = BindingMode.TwoWay };
        }

        /// <summary>
        /// The converter is looked up and cast on every call, so a missing or wrongly typed
        /// BoolToVisibility resource makes this call fail rather than the binding.
        /// </summary>
        private static Binding BindVisibility(string path)
        {
            return new Binding
            {
                Path = new PropertyPath(path),
                Converter = (IValueConverter)Application.Current.Resources["BoolToVisibility"]
            };
        }

        private static Style CreateSectionHeaderStyle()
        {
            // A new Style is created on each call, so each caller gets its own instance.
            var style = new Style { TargetType = typeof(TextBlock) };
            style.Setters.Add(new Setter { Property = TextBlock.FontSizeProperty, Value = 13d });
            style.Setters.Add(new Setter { Property = TextBlock.FontWeightProperty, Value = FontWeights.SemiBold });
            // Thickness takes left, top, right, bottom, so this adds 6 units of space above the
            // header only.
            style.Setters.Add(new Setter { Property = FrameworkElement.MarginProperty, Value = new Thickness(0, 6, 0, 0) });
            return style;
        }

        private static void ApplyBusyIndicator(ProgressRing ring)
        {
            // Activity and visibility both follow IsBusy, so the ring is shown only while it is
            // spinning.
            BindingOperations.SetBinding(ring, ProgressRing.IsActiveProperty, Bind("IsBusy"));
            BindingOperations.SetBinding(ring, UIElement.VisibilityProperty, BindVisibility("IsBusy"));
        }

        private static void ApplyMessageText(TextBlock text)
        {
            // Grid.SetColumn only affects layout when the text's parent is a Grid, here placing
            // the message in its second column.
            Grid.SetColumn(text, 1);
            BindingOperations.SetBinding(text, TextBlock.TextProperty, Bind("Message"));
        }

        private static void ApplyStatusBarContent(Grid grid)
        {
            Grid.SetColumn(grid, 1);
        }

        private static void ApplyProgramActiveText(TextBlock text)
        {
            BindingOperations.SetBinding(text, UIElement.VisibilityProperty, BindVisibility("IsProgramActive"));
        }

        private static void ApplyDetailsPanel(StackPanel panel)
        {
            Grid.SetRow(panel, 1);
        }

        private static void ApplyNoSelectionText(TextBlock text)
        {
            Grid.SetColumn(text, 1);
            // Shown when HasNoSelection is true, in the same column the details occupy.
            BindingOperations.SetBinding(text, UIElement.VisibilityProperty, BindVisibility("HasNoSelection"));
        }

        private static void ApplyTitleText(TextBlock text)
        {
            BindingOperations.SetBinding(text, TextBlock.TextProperty, Bind("Title"));
        }

        private static void ApplyIdentityText(TextBlock text)
        {
            BindingOperations.SetBinding(text, TextBlock.TextProperty, Bind("IdentityText"));
        }

        private static void ApplyIdRun(Run run)
        {
            BindingOperations.SetBinding(run, Run.TextProperty, Bind("Id"));
        }

        private static void ApplyAddressRun(Run run)
        {
            BindingOperations.SetBinding(run, Run.TextProperty, Bind("AddressText"));
        }

        private static void ApplyIdentifyToggle(ToggleButton toggle)
        {
            // Two-way, so pressing the toggle sets IsIdentifying on the source, and a change made
            // on the source also updates the toggle.
            BindingOperations.SetBinding(toggle, ToggleButton.IsCheckedProperty, BindTwoWay("IsIdentifying"));
            ToolTipService.SetToolTip(toggle, "Make the fixture show itself (blink, move or flash), until you turn it off");
        }

        private static void ApplyIdentifyPanel(StackPanel panel)
        {
            Grid.SetColumn(panel, 1);
        }

        private static void ApplyAddressBox(NumberBox box)
        {
            Grid.SetRow(box, 1);
            Grid.SetColumn(box, 1);
            // Row 1 and column 1 put the box beside its label; edits flow back to EditAddress,
            // while CanSetAddress only enables or disables it.
            BindingOperations.SetBinding(box, NumberBox.ValueProperty, BindTwoWay("EditAddress"));
            BindingOperations.SetBinding(box, Control.IsEnabledProperty, Bind("CanSetAddress"));
        }

        private static void ApplyPersonalityBox(ComboBox box)
        {
            Grid.SetRow(box, 2);
            Grid.SetColumn(box, 1);
            // ItemsSource is bound before SelectedIndex, so the two-way index has the personality
            // choices to point into.
            BindingOperations.SetBinding(box, ItemsControl.ItemsSourceProperty, Bind("PersonalityChoices"));
            BindingOperations.SetBinding(box, Selector.SelectedIndexProperty, BindTwoWay("EditPersonalityIndex"));
            BindingOperations.SetBinding(box, Control.IsEnabledProperty, Bind("CanSetPersonality"));
        }

        private static void ApplyReadingText(TextBlock text)
        {
            BindingOperations.SetBinding(text, UIElement.VisibilityProperty, BindVisibility("IsReading"));
        }

        private static void ApplySensorList(ItemsControl list)
        {
            BindingOperations.SetBinding(list, ItemsControl.ItemsSourceProperty, Bind("Sensors"));
        }

        private static void ApplySensorPanel(StackPanel panel)
        {
            // The whole sensor section collapses when HasSensors is false, heading and list
            // together.
            BindingOperations.SetBinding(panel, UIElement.VisibilityProperty, BindVisibility("HasSensors"));
        }

        private static void ApplyHoursText(TextBlock text)
        {
            BindingOperations.SetBinding(text, TextBlock.TextProperty, Bind("HoursText"));
            // Text and visibility both follow the source, so the hours line is hidden when
            // HasHours is false.
            BindingOperations.SetBinding(text, UIElement.VisibilityProperty, BindVisibility("HasHours"));
        }

        private static void ApplyStatusText(TextBlock text)
        {
            BindingOperations.SetBinding(text, TextBlock.TextProperty, Bind("StatusText"));
        }

        private static void ApplyStatusRows(ItemsControl list)
        {
            BindingOperations.SetBinding(list, ItemsControl.ItemsSourceProperty, Bind("StatusRows"));
        }

        private static void ApplyStatusPanel(StackPanel panel)
        {
            // Hides the status section, including its rows, when HasStatus is false.
            BindingOperations.SetBinding(panel, UIElement.VisibilityProperty, BindVisibility("HasStatus"));
        }
    }
}
