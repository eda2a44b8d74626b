/*
 * Builds parts of the main page in code by styling controls, placing them in grid cells, and
 * wiring events, commands and bindings. Most bindings come from CreateViewModelBinding, so every
 * such path starts at the page's ViewModel property and flows one way unless TwoWay is asked for.
 * Styles and brushes are looked up by key in the application's resources through GetResource.
 * Visibility and text are bound, not set, so what shows follows the view model after setup.
 */
using System;
using System.IO;
using System.Windows.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using JalneTec.UsbUtility.ViewModels;
using CommunityToolkit.Mvvm.Input;
using System.Text.Json;
using System.Net.Http;
using Windows.System;

namespace JalneTec.UsbUtility.Views
{
	public sealed partial class MainPage : Page
	{
		/// <summary>
		/// Source is the page itself, so "ViewModel.X" paths resolve through its ViewModel property
		/// rather than through the DataContext.
		/// </summary>
		private Binding CreateViewModelBinding(string path, BindingMode mode = BindingMode.OneWay)
		{
			return new Binding
			{
				Source = this,
				Path = new PropertyPath(path),
				Mode = mode
			};
		}

		private static T GetResource<T>(string key) where T : class
		{
			// A resource of another type than T yields null, and that null is then assigned to the
			// style or brush.
			return Application.Current.Resources[key] as T;
		}

		private void ConfigureBootDriveText(TextBlock textBlock)
		{
			textBlock.SetBinding(TextBlock.TextProperty, CreateViewModelBinding("ViewModel.BootDriveText"));
		}

		private void ConfigureBootDriveButton(Button button)
		{
			Grid.SetColumn(button, 1);
			button.Style = GetResource<Style>("CompactButton");
			button.Click += OnBootDriveFirmware;
		}

		private void ConfigureBootDriveBorder(Border border)
		{
			border.SetBinding(UIElement.VisibilityProperty, CreateViewModelBinding("ViewModel.HasBootDrive"));
			border.BorderBrush = GetResource<Brush>("CardStrokeColorDefaultBrush");
			border.Background = GetResource<Brush>("SystemFillColorAttentionBackgroundBrush");
		}

		private void ConfigureVersionText(TextBlock textBlock)
		{
			// When no version text is found, the label keeps whatever text it already had.
			if (TryGetVersionText(this, out var text))
			{
				textBlock.Text = Convert.ToString(text);
			}
		}

		private void ConfigureAboutButton(HyperlinkButton hyperlinkButton)
		{
			Grid.SetColumn(hyperlinkButton, 1);
			hyperlinkButton.Click += OnAbout;
		}

		private void ConfigureUpdateButton(Button button)
		{
			Grid.SetColumn(button, 2);
			button.SetBinding(ContentControl.ContentProperty, CreateViewModelBinding("ViewModel.UpdateText"));
			button.Style = GetResource<Style>("CompactButton");
			// If nothing is found the Command stays unset; a found value that is not an ICommand
			// sets Command to null through the as cast.
			if (TryGetRestartToUpdateCommand(this, out var command))
			{
				button.Command = command as ICommand;
			}
			button.SetBinding(UIElement.VisibilityProperty, CreateViewModelBinding("ViewModel.HasUpdate"));
		}

		private void ConfigureSectionTitle(TextBlock textBlock)
		{
			textBlock.Style = GetResource<Style>("SectionTitle");
		}

		private void ConfigureProblemText(TextBlock textBlock)
		{
			textBlock.SetBinding(UIElement.VisibilityProperty, CreateViewModelBinding("ViewModel.HasProblem"));
			textBlock.SetBinding(TextBlock.TextProperty, CreateViewModelBinding("ViewModel.Problem"));
			textBlock.Foreground = GetResource<Brush>("SystemFillColorCriticalBrush");
		}

		private void ConfigureAllowUsbAccessButton(Button button)
		{
			// Assigned once rather than bound, so this reads whatever command ViewModel holds at
			// setup time.
			button.Command = ViewModel.AllowUsbAccessCommand;
			button.SetBinding(UIElement.VisibilityProperty, CreateViewModelBinding("ViewModel.NeedsUsbPermission"));
			button.Style = GetResource<Style>("AccentButtonStyle");
		}

		private void ConfigureNoDevicesPanel(StackPanel panel)
		{
			Grid.SetRow(panel, 1);
			panel.SetBinding(UIElement.VisibilityProperty, CreateViewModelBinding("ViewModel.HasNoDevices"));
		}

		private void ConfigureSingleDeviceText(TextBlock textBlock)
		{
			// No Source is set, so Name is read from the text block's DataContext, unlike the
			// page-based bindings beside it.
			textBlock.SetBinding(TextBlock.TextProperty, new Binding { Path = new PropertyPath("Name") });
			textBlock.SetBinding(UIElement.VisibilityProperty, CreateViewModelBinding("ViewModel.HasOneDevice"));
		}

		private void ConfigureDeviceComboBox(ComboBox comboBox)
		{
			// ItemsSource is left unset when no device list is found.
			if (TryGetDevices(this, out var items))
			{
				comboBox.ItemsSource = items;
			}
			comboBox.Style = GetResource<Style>("CompactComboBox");

			// TwoWay lets a choice in the list write back to ViewModel.SelectedDevice as well as
			// follow changes from it, with the PassThrough resource converter applied in between.
			var selectedDeviceBinding = CreateViewModelBinding("ViewModel.SelectedDevice", BindingMode.TwoWay);
			selectedDeviceBinding.Converter = GetResource<IValueConverter>("PassThrough");
			comboBox.SetBinding(Microsoft.UI.Xaml.Controls.Primitives.Selector.SelectedItemProperty, selectedDeviceBinding);

			// With HasNoDevices and HasOneDevice, this lets the view model decide which device
			// control appears.
			comboBox.SetBinding(UIElement.VisibilityProperty, CreateViewModelBinding("ViewModel.HasSeveralDevices"));
		}
	}
}
