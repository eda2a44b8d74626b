/*
 * Builds the fixture list's item visuals in code: a grid that layers a rounded highlight border
 * under a stack of two text lines. The border's visibility follows the item's IsSelected through
 * the nested converter, and the text lines show Title and Subtitle, all bound one-way to the
 * item's data context.
 */
namespace JalneTec.UsbUtility.Views;

using System;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;

public sealed partial class RdmPane : UserControl
{
	/// <summary>
	/// Item layout of the fixture list, bound to a fixture view model.
	/// </summary>
	private static DataTemplate FixtureItemTemplate { get; } = Uno.UI.Helpers.MarkupHelper.CreateDataTemplate(null!, (_, _) => BuildFixtureItem());

	private static UIElement BuildFixtureItem()
	{
		var root = new Grid();

		// Highlight shown behind the selected fixture
		var selectionBorder = new Border
		{
			Margin = new Thickness(-6, -3, -6, -3),
			CornerRadius = new CornerRadius(4),
		};
		// If there is no current application or the resource is missing, the border keeps no
		// background, so the highlight shows as nothing even when selected.
		if (Application.Current?.Resources.TryGetValue("SubtleFillColorSecondaryBrush", out var background) == true)
		{
			selectionBorder.Background = background as Brush;
		}
		selectionBorder.SetBinding(UIElement.VisibilityProperty, new Binding
		{
			Path = new PropertyPath("IsSelected"),
			Mode = BindingMode.OneWay,
			Converter = new SelectionVisibilityConverter(),
		});
		// The border is added before the text panel so it draws behind it; the negative margin
		// lets it reach 6 px past each side and 3 px above and below.
		root.Children.Add(selectionBorder);

		var textPanel = new StackPanel
		{
			Margin = new Thickness(2, 0, 0, 0),
			Spacing = 1,
		};

		var titleText = new TextBlock
		{
			FontWeight = FontWeights.SemiBold,
			TextTrimming = TextTrimming.CharacterEllipsis,
		};
		titleText.SetBinding(TextBlock.TextProperty, new Binding
		{
			Path = new PropertyPath("Title"),
			Mode = BindingMode.OneWay,
		});
		textPanel.Children.Add(titleText);

		var subtitleText = new TextBlock
		{
			Opacity = 0.65,
			FontSize = 12,
			TextTrimming = TextTrimming.CharacterEllipsis,
		};
		subtitleText.SetBinding(TextBlock.TextProperty, new Binding
		{
			Path = new PropertyPath("Subtitle"),
			Mode = BindingMode.OneWay,
		});
		textPanel.Children.Add(subtitleText);

		root.Children.Add(textPanel);

		return root;
	}

	private sealed class SelectionVisibilityConverter : IValueConverter
	{
		/// <summary>
		/// Only a boxed true gives Visible; false, null or any non-bool value collapses the
		/// highlight.
		/// </summary>
		public object Convert(object value, Type targetType, object parameter, string language)
			=> value is true ? Visibility.Visible : Visibility.Collapsed;

		public object ConvertBack(object value, Type targetType, object parameter, string language)
			=> value is Visibility visibility && visibility == Visibility.Visible;
	}
}
