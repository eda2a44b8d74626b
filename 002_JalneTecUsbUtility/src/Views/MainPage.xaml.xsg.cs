using global::Microsoft.UI.Xaml;
using global::Microsoft.UI.Xaml.Controls;
using global::Microsoft.UI.Xaml.Data;
using global::Microsoft.UI.Xaml.Shapes;
using global::JalneTec.UsbUtility.ViewModels;
namespace JalneTec.UsbUtility.Views
{
	public sealed partial class MainPage : global::Microsoft.UI.Xaml.Controls.Page
	{
		private static ItemsPanelTemplate CreateListItemsPanelTemplate()
		{
			return new ItemsPanelTemplate(() => new StackPanel
			{
				Spacing = 10d
			});
		}

		/// <summary>
		/// Builds the element tree for each list item. Bind paths are resolved against the item set
		/// as the row's DataContext, so they name HealthRow properties.
		/// </summary>
		private static DataTemplate CreateHealthRowTemplate()
		{
			return new DataTemplate(() =>
			{
				var infoDot = new Ellipse();
				Bind(infoDot, UIElement.VisibilityProperty, nameof(HealthRow.IsInfo));

				var warningDot = new Ellipse();
				Bind(warningDot, UIElement.VisibilityProperty, nameof(HealthRow.IsWarning));

				var errorDot = new Ellipse();
				Bind(errorDot, UIElement.VisibilityProperty, nameof(HealthRow.IsError));

				var infoMarker = new TextBlock();
				Bind(infoMarker, UIElement.VisibilityProperty, nameof(HealthRow.IsInfo));

				var alertMarker = new TextBlock();
				Bind(alertMarker, UIElement.VisibilityProperty, nameof(HealthRow.IsAlert));

				var message = new TextBlock();
				Bind(message, TextBlock.TextProperty, nameof(HealthRow.Text));

				var severityToolTip = new ToolTip();
				Bind(severityToolTip, ContentControl.ContentProperty, nameof(HealthRow.SeverityText));

				// The order children are added fixes left-to-right order: severity dots, then info
				// and alert markers, then the message text.
				var row = new StackPanel
				{
					Orientation = Orientation.Horizontal
				};
				row.Children.Add(infoDot);
				row.Children.Add(warningDot);
				row.Children.Add(errorDot);
				row.Children.Add(infoMarker);
				row.Children.Add(alertMarker);
				row.Children.Add(message);
				// The tooltip hangs on the whole row, so hovering anywhere on it shows the
				// severity text.
				ToolTipService.SetToolTip(row, severityToolTip);

				return row;
			});
		}

		/// <summary>
		/// One-way binding: item changes update the element, and nothing flows back.
		/// </summary>
		private static void Bind(FrameworkElement target, DependencyProperty property, string path)
		{
			target.SetBinding(property, new Binding
			{
				Path = new PropertyPath(path),
				Mode = BindingMode.OneWay
			});
		}
	}
}
