using Microsoft.UI.Xaml.Controls;

namespace JalneTec.UsbUtility.Views;

public sealed partial class SettingsDialog : ContentDialog
{
    public SettingsDialog()
    {
        // Builds the dialog's XAML controls; none of them exist before this call.
        InitializeComponent();
    }
}
