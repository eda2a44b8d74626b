/*
 * Builds the main page's panes in code rather than markup and wires each element to view-model
 * properties by path through one Bind helper. The element trees are returned unattached, and each
 * caller places them by the Grid row or column set on them. Bindings set no Source, so every path
 * resolves against the element's own DataContext. That context is inherited unless an element
 * rebinds DataContext to a sub-object, as the RDM pane and the test-send strip button do. The
 * levels pane switches between a message and a scaled level grid on a pair of boolean flags.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.Loader;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalneTec.UsbUtility.Services;
using JalneTec.UsbUtility.Device;
using Haukcode.Rdm;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using PointerUpdateKind = Microsoft.UI.Input.PointerUpdateKind;
using Serilog;
using Serilog.Extensions.Logging;
using Velopack;

namespace JalneTec.UsbUtility.Views;

/// <summary>
/// Main page: a live DMX-levels pane, an RDM pane and a side pane for
/// sending test levels on the selected port.
/// </summary>
public sealed partial class MainPage : Page
{
	public MainPage()
	{
		InitializeComponent();
		// Set after InitializeComponent so it replaces any size from markup, and descendant text
		// inherits it.
		FontSize = 13;
	}

	/// <summary>
	/// Builds a Binding with no Source, so the path is read from the target's DataContext. When
	/// toVisibility is true, the app's BoolToVisibility resource turns a bool into Visibility.
	/// </summary>
	private static void Bind(DependencyObject target, DependencyProperty property, string path, bool toVisibility = false, BindingMode mode = BindingMode.OneWay)
	{
		var binding = new Binding { Path = new PropertyPath(path), Mode = mode };
		if (toVisibility)
			binding.Converter = (IValueConverter)Application.Current.Resources["BoolToVisibility"];
		BindingOperations.SetBinding(target, property, binding);
	}

	private Grid BuildLevelsPane()
	{
		var message = new TextBlock();
		Bind(message, TextBlock.TextProperty, "LevelsPane.Message");
		// The message and the viewbox sit in the same grid cell, and HasNoValues and HasValues
		// decide which one shows.
		Bind(message, VisibilityProperty, "LevelsPane.HasNoValues", toVisibility: true);

		var levelGrid = new DmxLevelGrid();
		Bind(levelGrid, DmxLevelGrid.LevelsProperty, "LevelsPane.Values");
		Bind(levelGrid, OpacityProperty, "LevelsPane.Opacity");

		// The Viewbox scales the level grid to fit the pane at any size.
		var viewbox = new Viewbox { Child = levelGrid };
		Bind(viewbox, VisibilityProperty, "LevelsPane.HasValues", toVisibility: true);

		var pane = new Grid();
		pane.Children.Add(message);
		pane.Children.Add(viewbox);
		Grid.SetRow(pane, 1);
		Bind(pane, VisibilityProperty, "IsLevelsPane", toVisibility: true);
		return pane;
	}

	private RdmPane BuildRdmPane()
	{
		var rdmPane = new RdmPane();
		Grid.SetRow(rdmPane, 1);
		Bind(rdmPane, DataContextProperty, "Rdm");
		// Because DataContext is bound to Rdm, IsShown is looked up on that object and not on the
		// page's context.
		Bind(rdmPane, VisibilityProperty, "IsShown", toVisibility: true);
		return rdmPane;
	}

	private Button BuildTestSendStripButton()
	{
		var glyph = new Grid();
		glyph.Children.Add(new TextBlock());
		glyph.Children.Add(new TextBlock());

		var content = new StackPanel();
		content.Children.Add(glyph);

		var button = new Button { Content = content };
		Grid.SetColumn(button, 1);
		// The command and ShowsPaneStrip paths that follow resolve on the TestSend object.
		Bind(button, DataContextProperty, "TestSend");
		Bind(button, ButtonBase.CommandProperty, "TogglePaneCommand");
		AutomationProperties.SetName(button, "Open test send");
		Bind(button, VisibilityProperty, "ShowsPaneStrip", toVisibility: true);
		ToolTipService.SetToolTip(button, "Test send: send test levels on the port shown");
		return button;
	}

	private static Style BuildPatternRadioButtonStyle()
	{
		// Basing the style on DefaultRadioButtonStyle keeps the stock template and changes only
		// size and spacing, and MinWidth 0 lets narrow options shrink.
		var style = new Style(typeof(RadioButton))
		{
			BasedOn = (Style)Application.Current.Resources["DefaultRadioButtonStyle"]
		};
		style.Setters.Add(new Setter(Control.FontSizeProperty, 13d));
		style.Setters.Add(new Setter(MinWidthProperty, 0d));
		style.Setters.Add(new Setter(MinHeightProperty, 26d));
		style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6, 0, 12, 0)));
		style.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
		return style;
	}

	/// <summary>
	/// Lays out three columns: label in 0, an optional control in 1 and a value in 2. A null
	/// control leaves column 1 empty, as the caption rows use. The casts throw if an element is not
	/// a FrameworkElement.
	/// </summary>
	private static Grid BuildValueRow(UIElement label, UIElement control, UIElement value)
	{
		var row = new Grid();
		row.Children.Add(label);
		if (control != null)
		{
			Grid.SetColumn((FrameworkElement)control, 1);
			row.Children.Add(control);
		}
		Grid.SetColumn((FrameworkElement)value, 2);
		row.Children.Add(value);
		return row;
	}

	private Grid BuildTestSendPane()
	{
		var portText = new TextBlock();
		Bind(portText, TextBlock.TextProperty, "PortText");
		var title = new StackPanel();
		title.Children.Add(portText);

		var closeButton = new Button();
		// This is the same command the strip button uses, so one command both opens and closes the
		// pane.
		Bind(closeButton, ButtonBase.CommandProperty, "TogglePaneCommand");
		AutomationProperties.SetName(closeButton, "Close test send");
		ToolTipService.SetToolTip(closeButton, "Close (ends the test)");

		var header = new Grid();
		header.Children.Add(title);
		header.Children.Add(closeButton);

		var captionRow = BuildValueRow(new TextBlock(), null, new TextBlock());

		var levelSlider = new Slider();
		// TwoWay writes slider moves back to Level, and LevelText follows through its one-way
		// binding.
		Bind(levelSlider, RangeBase.ValueProperty, "Level", mode: BindingMode.TwoWay);
		var levelText = new TextBlock();
		Bind(levelText, TextBlock.TextProperty, "LevelText");
		var levelRow = BuildValueRow(new TextBlock(), levelSlider, levelText);

		var patterns = new RadioButtons();
		// A resource keyed by type acts as an implicit style, so it applies to each RadioButton
		// generated inside this control.
		patterns.Resources[typeof(RadioButton)] = BuildPatternRadioButtonStyle();
		Bind(patterns, RadioButtons.ItemsSourceProperty, "Patterns");
		Bind(patterns, RadioButtons.SelectedIndexProperty, "PatternIndex", mode: BindingMode.TwoWay);
		var patternPanel = new StackPanel();
		patternPanel.Children.Add(patterns);
		patternPanel.Children.Add(new TextBlock());

		var speedSlider = new Slider();
		Bind(speedSlider, RangeBase.ValueProperty, "SineSpeed", mode: BindingMode.TwoWay);
		var speedText = new TextBlock();
		Bind(speedText, TextBlock.TextProperty, "SineSpeedText");
		var speedRow = BuildValueRow(new TextBlock(), speedSlider, speedText);
		var speedCaptionRow = BuildValueRow(new TextBlock(), null, new TextBlock());

		var sinePanel = new StackPanel();
		sinePanel.Children.Add(speedRow);
		sinePanel.Children.Add(speedCaptionRow);
		// The speed controls only show while IsSine is true.
		Bind(sinePanel, VisibilityProperty, "IsSine", toVisibility: true);

		var message = new TextBlock();
		Bind(message, TextBlock.TextProperty, "Message");

		var body = new StackPanel();
		body.Children.Add(header);
		body.Children.Add(captionRow);
		body.Children.Add(levelRow);
		body.Children.Add(patternPanel);
		body.Children.Add(sinePanel);
		body.Children.Add(message);

		var pane = new Grid();
		pane.Children.Add(body);
		Grid.SetColumn(pane, 1);
		return pane;
	}
}
