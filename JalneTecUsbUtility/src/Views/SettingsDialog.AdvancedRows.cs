/*
 * Builds part of a settings dialog's interface in code. Each Setup method gives one element its
 * grid position, style and bindings to properties under the dialog's ViewModel, and visibility
 * bindings share a single converter. Styles and brushes are looked up in the dialog's own
 * resources first, then in the application's. SetupDialog keeps both buttons disabled until
 * loading finishes and connects their click handlers.
 */
#pragma warning disable 105
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Windows.Foundation;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Navigation;

namespace JalneTec.UsbUtility.Views {
	public sealed partial class SettingsDialog
	{
		/// <summary>
		/// The converter holds no state, so one static instance serves every visibility binding in
		/// every dialog instance.
		/// </summary>
		private static readonly IValueConverter VisibilityConverter = new BoolToVisibilityConverter();

		private void SetupRdmSpacingBox(NumberBox box)
		{
			Grid.SetColumn(box, 1);
			ApplyStyle(box, "Number");
			box.SetBinding(NumberBox.ValueProperty, Bind("ViewModel.RdmSpacing.Value", BindingMode.TwoWay));
			if (TryGetInstance_xBind_39(this, out var minimum) && minimum != null)
			{
				box.Minimum = Convert.ToDouble(minimum);
			}
			if (TryGetInstance_xBind_40(this, out var maximum) && maximum != null)
			{
				box.Maximum = Convert.ToDouble(maximum);
			}
		}

		private void SetupRdmSpacingHint(TextBlock hint)
		{
			Grid.SetColumn(hint, 2);
			ApplyStyle(hint, "Hint");
		}

		private void SetupRdmSpacingRow(Grid row)
		{
			row.SetBinding(UIElement.VisibilityProperty, BindVisibility("ViewModel.RdmSpacing.IsAvailable"));
		}

		private void SetupRdmSpacingPanel(StackPanel panel)
		{
			// The row and the panel watch the same flag, so both appear or disappear together.
			panel.SetBinding(UIElement.VisibilityProperty, BindVisibility("ViewModel.RdmSpacing.IsAvailable"));
		}

		private void SetupSectionHeader(TextBlock header)
		{
			ApplyStyle(header, "Section");
		}

		private void SetupSerialPortChoice(RadioButtons choice)
		{
			// ItemsSource is assigned only when the lookup succeeds, and before SelectedIndex is
			// bound; otherwise the control keeps whatever source it already had.
			if (TryGetInstance_xBind_43(this, out var ports))
			{
				choice.ItemsSource = ports;
			}
			choice.SetBinding(RadioButtons.SelectedIndexProperty, Bind("ViewModel.SerialPorts.SelectedIndex", BindingMode.TwoWay));
		}

		private void SetupSerialPortHint(TextBlock hint)
		{
			ApplyStyle(hint, "Hint");
		}

		private void SetupSerialPortPanel(StackPanel panel)
		{
			panel.SetBinding(UIElement.VisibilityProperty, BindVisibility("ViewModel.SerialPorts.IsAvailable"));
		}

		private void SetupAdvanced(Grid grid)
		{
			grid.Name = "Advanced";
			// Storing the grid in the Advanced field lets other members of the class reach it
			// directly.
			Advanced = grid;
			Grid.SetRow(grid, 2);
			Grid.SetColumnSpan(grid, 2);
			grid.SetBinding(UIElement.VisibilityProperty, BindVisibility("ViewModel.ShowAdvanced"));
		}

		private void SetupErrorText(TextBlock text)
		{
			Grid.SetRow(text, 3);
			Grid.SetColumnSpan(text, 2);
			text.SetBinding(TextBlock.TextProperty, Bind("ViewModel.Error", BindingMode.OneWay));
			text.SetBinding(UIElement.VisibilityProperty, BindVisibility("ViewModel.HasError"));
			// If the critical brush cannot be found, the text keeps its inherited foreground.
			if (FindResource("SystemFillColorCriticalBrush") is Brush critical)
			{
				text.Foreground = critical;
			}
		}

		private void SetupBody(Grid grid)
		{
			grid.Name = "Body";
			Body = grid;
		}

		private void SetupScroller(ScrollViewer scroller)
		{
			scroller.Name = "Scroller";
			Scroller = scroller;
			ScrollViewer.SetVerticalScrollBarVisibility(scroller, ScrollBarVisibility.Auto);
			ScrollViewer.SetHorizontalScrollBarVisibility(scroller, ScrollBarVisibility.Disabled);
		}

		private void SetupDialog()
		{
			// While ViewModel.IsLoaded is false, neither Save nor Defaults can be clicked.
			SetBinding(IsPrimaryButtonEnabledProperty, Bind("ViewModel.IsLoaded", BindingMode.OneWay));
			SetBinding(IsSecondaryButtonEnabledProperty, Bind("ViewModel.IsLoaded", BindingMode.OneWay));
			PrimaryButtonClick += OnSave;
			SecondaryButtonClick += OnDefaults;
		}

		private Binding Bind(string path, BindingMode mode)
		{
			// Because the source is the dialog itself, the path is resolved from this object
			// rather than from any DataContext.
			return new Binding { Source = this, Path = new PropertyPath(path), Mode = mode };
		}

		private Binding BindVisibility(string path)
		{
			return new Binding { Source = this, Path = new PropertyPath(path), Mode = BindingMode.OneWay, Converter = VisibilityConverter };
		}

		private void ApplyStyle(FrameworkElement element, string key)
		{
			if (FindResource(key) is Style style)
			{
				element.Style = style;
			}
		}

		private object? FindResource(string key)
		{
			// Local resources are checked first, so a key defined on the dialog overrides an
			// application resource with the same name.
			if (Resources.TryGetValue(key, out var local))
			{
				return local;
			}
			return Application.Current.Resources.TryGetValue(key, out var global) ? global : null;
		}

		private sealed class BoolToVisibilityConverter : IValueConverter
		{
			public object Convert(object value, Type targetType, object parameter, string language)
			{
				// A Visibility value passes through unchanged; only a boolean true gives Visible,
				// and null or any other value collapses.
				if (value is Visibility visibility)
				{
					return visibility;
				}
				return value is bool flag && flag ? Visibility.Visible : Visibility.Collapsed;
			}

			public object ConvertBack(object value, Type targetType, object parameter, string language)
			{
				// Converts back to true only for Visible; Collapsed, or any non-Visibility value,
				// gives false.
				return value is Visibility visibility && visibility == Visibility.Visible;
			}
		}
	}
}
