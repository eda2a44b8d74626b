/*
 * Code-behind for the main page that turns clicks and taps into actions on the shared
 * MainViewModel. The settings, firmware and boot-drive firmware handlers each do nothing unless a
 * device or boot drive is present, then open a dialog built on the current ViewModel state. Each
 * dialog gets this page's XamlRoot so it can be shown.
 */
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
        // ViewModel is assigned before InitializeComponent, so it is already set when the XAML is
        // loaded.
        this.InitializeComponent();
    }

    public MainViewModel ViewModel { get; }

    private async void OnSettings(object sender, RoutedEventArgs e)
    {
        if (ViewModel.SelectedDevice is not { } device)
            return;
        // The settings dialog wraps the selected item's underlying Device, not the item view model
        // itself.
        var dialog = new SettingsDialog(new SettingsViewModel(device.Device))
        {
            XamlRoot = XamlRoot
        };
        await dialog.ShowAsync();
    }

    private void OnPortTapped(object sender, TappedRoutedEventArgs e)
    {
        // The tapped element's DataContext must be a PortViewModel; taps on anything else are
        // ignored.
        if (sender is FrameworkElement fe && fe.DataContext is PortViewModel port)
        {
            // If no device is selected, the null-conditional call does nothing.
            ViewModel.SelectedDevice?.SelectPort(port.Index);
        }
    }

    private async void OnFirmware(object sender, RoutedEventArgs e)
    {
        if (ViewModel.SelectedDevice is not { } device)
            return;
        // The firmware view gets the page ViewModel, the selected device and Catalog.Value.
        var view = new FirmwareView(new FirmwareViewModel(ViewModel, device, Catalog.Value));
        var dialog = new ContentDialog
        {
            Title = "Firmware",
            Content = view,
            CloseButtonText = "Close",
            XamlRoot = XamlRoot
        };
        await dialog.ShowAsync();
    }

    /// <summary>
    /// Opens the boot drive firmware update dialog.
    /// </summary>
    private async void OnBootDriveFirmware(object sender, RoutedEventArgs e)
    {
        if (ViewModel.BootDrive is not { } drive)
            return;
        // Uses the same FirmwareView as OnFirmware, but for the boot drive and with a different
        // title.
        var view = new FirmwareView(new FirmwareViewModel(ViewModel, drive, Catalog.Value));
        var dialog = new ContentDialog
        {
            Title = "Install firmware",
            Content = view,
            CloseButtonText = "Close",
            XamlRoot = XamlRoot
        };
        await dialog.ShowAsync();
    }

    private async void OnAbout(object sender, RoutedEventArgs e)
    {
        // The About dialog opens even when no device is selected.
        var dialog = new AboutDialog(ViewModel)
        {
            XamlRoot = XamlRoot
        };
        await dialog.ShowAsync();
    }
}
