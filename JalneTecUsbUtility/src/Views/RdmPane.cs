#nullable disable

namespace JalneTec.UsbUtility.Views
{
    public sealed partial class RdmPane : global::Microsoft.UI.Xaml.Controls.UserControl
    {
        public RdmPane()
        {
            // Bindings set here resolve only once a DataContext is assigned.
            this.InitializeComponent();
        }
    }
}
