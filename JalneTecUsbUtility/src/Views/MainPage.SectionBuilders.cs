/*
 * Builds the page's sections in code and wires them to data with path-only bindings, which resolve
 * against each element's DataContext. Bind, BindTwoWay and BindVisibility create the bindings, and
 * CreateBoundText pairs a TextBlock with one of them. The Create methods set Grid row, column and
 * span attached properties, which the parent grid reads when it lays the sections out. Visibility
 * bindings take the app-level BoolToVisibility converter, so that resource must be in
 * Application.Current.Resources before any visibility-bound section is built.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;

namespace JalneTec.UsbUtility.Views
{
	partial class MainPage
	{
		private static Binding Bind(string path)
		{
			return new Binding { Path = new PropertyPath(path) };
		}

		private static Binding BindTwoWay(string path)
		{
			return new Binding { Path = new PropertyPath(path), Mode = BindingMode.TwoWay };
		}

		/// <summary>
		/// The converter is looked up on each call rather than cached, so every binding gets
		/// whatever object the resource holds at the moment it is built.
		/// </summary>
		private static Binding BindVisibility(string path)
		{
			return new Binding
			{
				Path = new PropertyPath(path),
				Converter = (IValueConverter)Application.Current.Resources["BoolToVisibility"]
			};
		}

		private static TextBlock CreateBoundText(string path)
		{
			var text = new TextBlock();
			text.SetBinding(TextBlock.TextProperty, Bind(path));
			return text;
		}

		/// <summary>
		/// Title, summary and details go in columns 0, 1 and 2. The title stays in column 0 by
		/// default, and the details column stacks the uptime, serial port and host lines from top
		/// to bottom in that order.
		/// </summary>
		private Grid CreateStatusHeader()
		{
			var title = new TextBlock();

			var summary = CreateBoundText("Summary");
			Grid.SetColumn(summary, 1);

			var details = new StackPanel();
			Grid.SetColumn(details, 2);
			details.Children.Add(CreateBoundText("UptimeText"));
			details.Children.Add(CreateBoundText("SerialPortText"));
			details.Children.Add(CreateBoundText("HostText"));

			var header = new Grid();
			header.Children.Add(title);
			header.Children.Add(summary);
			header.Children.Add(details);
			return header;
		}

		private StackPanel CreateHealthPanel()
		{
			var health = new ItemsControl();
			health.SetBinding(ItemsControl.ItemsSourceProperty, Bind("Health"));
			// The health list shows only while HasHealthProblems is true, although its items stay
			// bound while it is hidden.
			health.SetBinding(UIElement.VisibilityProperty, BindVisibility("HasHealthProblems"));

			var panel = new StackPanel();
			Grid.SetRow(panel, 1);
			Grid.SetColumnSpan(panel, 3);
			panel.Children.Add(health);
			return panel;
		}

		private StackPanel CreatePortsPanel()
		{
			var ports = new ItemsControl();
			ports.SetBinding(ItemsControl.ItemsSourceProperty, Bind("Ports"));

			var panel = new StackPanel();
			Grid.SetRow(panel, 2);
			Grid.SetColumnSpan(panel, 3);
			panel.Children.Add(ports);
			return panel;
		}

		private Grid CreatePaneGrid()
		{
			var grid = new Grid();
			Grid.SetRow(grid, 2);
			return grid;
		}

		private RadioButton CreateLevelsPaneButton()
		{
			var button = new RadioButton();
			// TwoWay mode lets a user's click write true back to IsLevelsPane, which tells the
			// view model which pane was picked.
			button.SetBinding(ToggleButton.IsCheckedProperty, BindTwoWay("IsLevelsPane"));
			return button;
		}

		private RadioButton CreateRdmPaneButton()
		{
			var button = new RadioButton();
			button.SetBinding(ToggleButton.IsCheckedProperty, BindTwoWay("IsRdmPane"));
			return button;
		}

		private StackPanel CreateRdmPanel()
		{
			var panel = new StackPanel();
			panel.SetBinding(UIElement.VisibilityProperty, BindVisibility("HasRdm"));
			return panel;
		}

		private TextBlock CreateLevelsDetailText()
		{
			// The dotted path reads the Detail property of whatever object LevelsPane holds.
			var text = CreateBoundText("LevelsPane.Detail");
			Grid.SetColumn(text, 2);
			// The text shows only while IsLevelsPane is true, the same flag that the levels radio
			// button writes.
			text.SetBinding(UIElement.VisibilityProperty, BindVisibility("IsLevelsPane"));
			return text;
		}
	}
}
