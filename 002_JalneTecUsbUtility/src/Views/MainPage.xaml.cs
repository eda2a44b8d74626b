using JalneTec.UsbUtility.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace JalneTec.UsbUtility.Views;

public sealed partial class MainPage : Page
{
    public MainPage(MainViewModel viewModel)
    {
        ViewModel = viewModel;
        this.InitializeComponent();
    }

    public MainViewModel ViewModel { get; }

    /// <summary>
    /// Handlers are async void as event handlers, so an exception here goes unobserved by any
    /// caller.
    /// </summary>
    private async void OnSettings(object sender, RoutedEventArgs e)
    {
        // ContentDialog needs a XamlRoot from an element already in the visual tree before
        // ShowAsync, otherwise showing it fails; every dialog here borrows the page's own root.
        var dialog = new ContentDialog
        {
            Title = Localization.Instance.Localize("Settings_Title"),
            PrimaryButtonText = Localization.Instance.Localize("OK"),
            XamlRoot = XamlRoot
        };
        var page = new Settings();
        dialog.Content = page;
        // The settings page receives its hosting dialog after becoming its content, so it can
        // reach the dialog while it is open.
        page.SetStore(dialog);
        await dialog.ShowAsync();
    }

    private void OnPortTapped(object sender, TappedRoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is PortViewModel port)
        {
            // With no device selected the tap does nothing; the port is passed by its index, not
            // by its view model.
            ViewModel.SelectedDevice?.SelectPort(port.Index);
        }
    }

    private async void OnFirmware(object sender, RoutedEventArgs e)
    {
        // Both firmware dialogs share the page's view model, so device selection and state stay in
        // step with the main page.
        var d = new Firmware { ViewModel = ViewModel };
        var dialog = new ContentDialog
        {
            Title = Localization.Instance.Localize("Firmware_Title"),
            Content = d,
            PrimaryButtonText = Localization.Instance.Localize("OK"),
            CloseButtonText = Localization.Instance.Localize("Firmware_Cancel"),
            XamlRoot = XamlRoot
        };
        // The dialog result is not acted on; OK and cancel both just close it.
        var r = await dialog.ShowAsync();
    }

    /// <summary>
    /// Opens the boot drive firmware update dialog.
    /// </summary>
    private async void OnBootDriveFirmware(object sender, RoutedEventArgs e)
    {
        var d = new BootDriveFirmware { ViewModel = ViewModel };
        var dialog = new ContentDialog
        {
            Title = Localization.Instance.Localize("BootDrive_Title"),
            Content = d,
            PrimaryButtonText = Localization.Instance.Localize("OK"),
            CloseButtonText = Localization.Instance.Localize("Firmware_Cancel"),
            XamlRoot = XamlRoot
        };
        var r = await dialog.ShowAsync();
    }

    private async void OnAbout(object sender, RoutedEventArgs e)
    {
        var dialog = new ContentDialog
        {
            Title = Localization.Instance.Localize("About_Title"),
            Content = new About(),
            PrimaryButtonText = Localization.Instance.Localize("OK"),
            XamlRoot = XamlRoot
        };
        var r = await dialog.ShowAsync();
    }
}
