/*
 * Configures each control of the settings dialog as it is handed in: it stores the control in a
 * field, sets its grid placement, passes a style name to ApplyStyle, and attaches bindings to the
 * view model. CreateXBind turns a getter delegate and an optional setter into a Binding registered
 * through Uno's BindingHelper. The getter's bool result tells the binding whether a value exists,
 * and the setter writes edits back for two-way bindings. Property paths name the view-model
 * members whose changes refresh a binding, while one-time bindings pass null and are read once.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;

namespace JalneTec.UsbUtility.Views
{
    public sealed partial class SettingsDialog : Microsoft.UI.Xaml.Controls.ContentDialog
    {
        #pragma warning disable 114, 108
        /// <summary>
        /// Each field is null until its matching Setup method has run on a control.
        /// </summary>
        Microsoft.UI.Xaml.Controls.TextBlock _topHintText;
        Microsoft.UI.Xaml.Controls.TextBlock _firstSectionText;
        Microsoft.UI.Xaml.Controls.CheckBox _rdmEnableCheckBox;
        Microsoft.UI.Xaml.Controls.HyperlinkButton _advancedToggleButton;
        global::Microsoft.UI.Xaml.Controls.TextBlock _timingSectionText;
        global::Microsoft.UI.Xaml.Controls.TextBlock _breakLabelText;
        global::Microsoft.UI.Xaml.Controls.NumberBox _breakNumberBox;
        global::Microsoft.UI.Xaml.Controls.TextBlock _breakHintText;
        global::Microsoft.UI.Xaml.Controls.Grid _breakGrid;
        global::Microsoft.UI.Xaml.Controls.TextBlock _mabLabelText;
        global::Microsoft.UI.Xaml.Controls.NumberBox _mabNumberBox;
        global::Microsoft.UI.Xaml.Controls.TextBlock _mabHintText;
        global::Microsoft.UI.Xaml.Controls.Grid _mabGrid;
        global::Microsoft.UI.Xaml.Controls.TextBlock _lastSectionText;
        global::Microsoft.UI.Xaml.Controls.TextBlock _lastLabelText;
        #pragma warning restore 108, 114

        /// <summary>
        /// Returning false means no value is available; value is then not meaningful.
        /// </summary>
        private delegate bool XBindValueGetter(SettingsDialog dialog, out object value);

        /// <summary>
        /// The getter and setter receive the binding context cast to SettingsDialog, so bound
        /// values are always read from and written through a dialog instance.
        /// </summary>
        private Binding CreateXBind(BindingMode mode, XBindValueGetter getter, Action<SettingsDialog, object> setter, string[] propertyPaths)
        {
            // Stays null when no setter is given, so one-way and one-time bindings get no
            // write-back path.
            Action<object, object> setValue = null;
            if (setter != null)
            {
                setValue = (context, value) =>
                {
                    // A write whose context is not a SettingsDialog is dropped without calling the
                    // setter.
                    if (context is SettingsDialog dialog)
                    {
                        setter(dialog, value);
                    }
                };
            }

            return Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider(
                new Binding { Mode = mode },
                this,
                context =>
                {
                    // The pair's first item reports success; a wrong context or a getter returning
                    // false both yield (false, null).
                    if (context is SettingsDialog dialog && getter(dialog, out var value))
                    {
                        return (true, value);
                    }
                    return (false, null);
                },
                setValue,
                propertyPaths);
        }

        private void SetupTopHintText(TextBlock textBlock)
        {
            _topHintText = textBlock;
            ApplyStyle(textBlock, "Hint");
        }

        private void SetupFirstSectionText(TextBlock textBlock)
        {
            _firstSectionText = textBlock;
            ApplyStyle(textBlock, "Section");
        }

        /// <summary>
        /// Checked state is two-way with ViewModel.RdmEnable.Value, while visibility only follows
        /// ViewModel.RdmEnable.IsAvailable and never writes back.
        /// </summary>
        private void SetupRdmEnableCheckBox(CheckBox checkBox)
        {
            _rdmEnableCheckBox = checkBox;
            checkBox.SetBinding(ToggleButton.IsCheckedProperty, CreateXBind(BindingMode.TwoWay, TryGetInstance_xBind_25, (dialog, value) => TrySetInstance_xBind_25(dialog, value), new[] { "ViewModel.RdmEnable.Value" }));
            checkBox.SetBinding(UIElement.VisibilityProperty, CreateXBind(BindingMode.OneWay, TryGetInstance_xBind_26, null, new[] { "ViewModel.RdmEnable.IsAvailable" }));
        }

        private void SetupMainGrid(Grid grid)
        {
            // Registering the name and assigning Main keeps name lookups and direct property
            // access on the same grid.
            __nameScope.RegisterName("Main", grid);
            Main = grid;
            // Spanning two columns lets the grid stretch across both columns of its parent.
            Grid.SetColumnSpan(grid, 2);
        }

        private void SetupAdvancedToggleButton(HyperlinkButton button)
        {
            _advancedToggleButton = button;
            Grid.SetRow(button, 1);
            Grid.SetColumnSpan(button, 2);
            // The button text tracks ViewModel.AdvancedToggleText, while clicks are handled
            // separately by OnToggleAdvanced.
            button.SetBinding(ContentControl.ContentProperty, CreateXBind(BindingMode.OneWay, TryGetInstance_xBind_27, null, new[] { "ViewModel.AdvancedToggleText" }));
            button.Click += OnToggleAdvanced;
        }

        private void SetupTimingSectionText(TextBlock textBlock)
        {
            _timingSectionText = textBlock;
            ApplyStyle(textBlock, "Section");
        }

        private void SetupBreakLabelText(TextBlock textBlock)
        {
            _breakLabelText = textBlock;
            ApplyStyle(textBlock, "Label");
        }

        private void SetupBreakNumberBox(NumberBox numberBox)
        {
            _breakNumberBox = numberBox;
            // The break row uses three columns: the label stays in the default column 0, the
            // number box goes in column 1 and the hint in column 2.
            Grid.SetColumn(numberBox, 1);
            ApplyStyle(numberBox, "Number");
            numberBox.SetBinding(NumberBox.ValueProperty, CreateXBind(BindingMode.TwoWay, TryGetInstance_xBind_28, (dialog, value) => TrySetInstance_xBind_28(dialog, value), new[] { "ViewModel.BreakUs.Value" }));
            // Minimum and maximum are one-time with no property paths, so later view-model changes
            // to them do not update the box.
            numberBox.SetBinding(NumberBox.MinimumProperty, CreateXBind(BindingMode.OneTime, TryGetInstance_xBind_29, null, null));
            numberBox.SetBinding(NumberBox.MaximumProperty, CreateXBind(BindingMode.OneTime, TryGetInstance_xBind_30, null, null));
        }

        private void SetupBreakHintText(TextBlock textBlock)
        {
            _breakHintText = textBlock;
            Grid.SetColumn(textBlock, 2);
            // The hint text is read once when the binding is set, not refreshed afterwards.
            textBlock.SetBinding(TextBlock.TextProperty, CreateXBind(BindingMode.OneTime, TryGetInstance_xBind_31, null, null));
            ApplyStyle(textBlock, "Hint");
        }

        private void SetupBreakGrid(Grid grid)
        {
            _breakGrid = grid;
            // Visibility is set on the grid itself and follows ViewModel.BreakUs.IsAvailable.
            grid.SetBinding(UIElement.VisibilityProperty, CreateXBind(BindingMode.OneWay, TryGetInstance_xBind_32, null, new[] { "ViewModel.BreakUs.IsAvailable" }));
        }

        private void SetupMabLabelText(TextBlock textBlock)
        {
            _mabLabelText = textBlock;
            ApplyStyle(textBlock, "Label");
        }

        private void SetupMabNumberBox(NumberBox numberBox)
        {
            _mabNumberBox = numberBox;
            // Uses the same three-column layout as the break row: number box in column 1, hint in
            // column 2.
            Grid.SetColumn(numberBox, 1);
            ApplyStyle(numberBox, "Number");
            // Value is two-way with ViewModel.MabUs.Value, and minimum and maximum are one-time
            // reads.
            numberBox.SetBinding(NumberBox.ValueProperty, CreateXBind(BindingMode.TwoWay, TryGetInstance_xBind_33, (dialog, value) => TrySetInstance_xBind_33(dialog, value), new[] { "ViewModel.MabUs.Value" }));
            numberBox.SetBinding(NumberBox.MinimumProperty, CreateXBind(BindingMode.OneTime, TryGetInstance_xBind_34, null, null));
            numberBox.SetBinding(NumberBox.MaximumProperty, CreateXBind(BindingMode.OneTime, TryGetInstance_xBind_35, null, null));
        }

        private void SetupMabHintText(TextBlock textBlock)
        {
            _mabHintText = textBlock;
            Grid.SetColumn(textBlock, 2);
            // Like the break hint, this text is bound one-time and not refreshed.
            textBlock.SetBinding(TextBlock.TextProperty, CreateXBind(BindingMode.OneTime, TryGetInstance_xBind_36, null, null));
            ApplyStyle(textBlock, "Hint");
        }

        private void SetupMabGrid(Grid grid)
        {
            _mabGrid = grid;
            // Visibility follows ViewModel.MabUs.IsAvailable, independently of the break row.
            grid.SetBinding(UIElement.VisibilityProperty, CreateXBind(BindingMode.OneWay, TryGetInstance_xBind_37, null, new[] { "ViewModel.MabUs.IsAvailable" }));
        }

        private void SetupLastSectionText(TextBlock textBlock)
        {
            _lastSectionText = textBlock;
            ApplyStyle(textBlock, "Section");
        }

        private void SetupLastLabelText(TextBlock textBlock)
        {
            // Only stored and styled; no binding is attached.
            _lastLabelText = textBlock;
            ApplyStyle(textBlock, "Label");
        }
    }
}
