/*
 * Connects the page's generated UI to its own code. BuildPortCard answers the template builder
 * with whatever CreatePortCard returns. The TryGet helpers each read one view-model value for a
 * binding. The nested ClickHandlers classes route button clicks back to the page's handler
 * methods, passing sender and event args through unchanged. Each handler reaches the page only
 * through the owner reference given to its constructor.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Navigation;
using System.Runtime.Loader;
using CommunityToolkit.Mvvm.ComponentModel;
using Windows.ApplicationModel;
using Windows.Storage.Pickers;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Uno.UI.Dispatching;
using Uno.Foundation.Logging;
using Microsoft.Extensions.Logging;

namespace JalneTec.UsbUtility.Views
{	
	public sealed partial class MainPage : Page
	{
		// The template builder and click handlers that InitializeComponent names: each one hands
		// over to the page's own template or handler.
		private UIElement BuildPortCard(object? owner, Uno.UI.TemplateMaterializationSettings settings)
			=> CreatePortCard();

		/// <summary>
		/// The value is assigned before the null test, so a missing ViewModel and a null
		/// VersionText both give false with value null. Otherwise the method gives true with the
		/// text; the two helpers below work the same way.
		/// </summary>
		private static bool TryGetVersionText(MainPage page, out object? value) => (value = page.ViewModel?.VersionText) is not null;

		private static bool TryGetRestartToUpdateCommand(MainPage page, out object? value) => (value = page.ViewModel?.RestartToUpdateCommand) is not null;

		private static bool TryGetDevices(MainPage page, out object? value) => (value = page.ViewModel?.Devices) is not null;

		private static class ClickHandlers
		{
			/// <summary>
			/// The page is resolved again on every click. When owner.Target is not a MainPage, for
			/// example null once the page is gone, the click is dropped without an error.
			/// </summary>
			public sealed class BootDriveFirmwareClickHandler(Uno.UI.DataBinding.ManagedWeakReference owner)
			{
				public void Invoke(object sender, RoutedEventArgs e) => (owner.Target as MainPage)?.OnBootDriveFirmware(sender, e);
			}

			public sealed class AboutClickHandler(Uno.UI.DataBinding.ManagedWeakReference owner)
			{
				public void Invoke(object sender, RoutedEventArgs e) => (owner.Target as MainPage)?.OnAbout(sender, e);
			}

			public sealed class SettingsClickHandler(Uno.UI.DataBinding.ManagedWeakReference owner)
			{
				public void Invoke(object sender, RoutedEventArgs e) => (owner.Target as MainPage)?.OnSettings(sender, e);
			}

			public sealed class FirmwareClickHandler(Uno.UI.DataBinding.ManagedWeakReference owner)
			{
				public void Invoke(object sender, RoutedEventArgs e) => (owner.Target as MainPage)?.OnFirmware(sender, e);
			}
		}
	}
}
