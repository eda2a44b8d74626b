/*
 * Starts the app: opens the log, builds the USB scanner on libusb, hands it to the main view model
 * and page, and on window close disposes the view model and then stops the log. A scanner that
 * fails to build leaves scanner null and a problem message for the view model to show.
 */
using JalneTec.UsbUtility.Device;
using JalneTec.UsbUtility.Device.LibUsb;
using JalneTec.UsbUtility.Services;
using JalneTec.UsbUtility.ViewModels;
using JalneTec.UsbUtility.Views;
using Microsoft.UI.Xaml;

namespace JalneTec.UsbUtility;

public sealed partial class App : Application
{
    public App() => InitializeComponent();

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        LogFile.Start();
        var window = new Window { Title = "JalneTec USB Utility" };
        DeviceScanner? scanner = null;
        string? problem = null;
        try
        {
            scanner = new DeviceScanner(new LibUsbBackend());
        }
        catch (Exception ex)
        {
            problem = "Could not start USB: " + ex.Message;
        }
        // When the libusb backend threw, scanner is still null here and problem carries the
        // message in its place.
        var viewModel = new MainViewModel(scanner!, new DispatcherQueueUiDispatcher(window.DispatcherQueue), problem,
            new UpdateService(), new SerialPortNames());
        window.Content = new MainPage(viewModel);
        window.Closed += (_, _) =>
        {
            viewModel.Dispose();
            LogFile.Stop();
        };
        window.Activate();
    }
}
