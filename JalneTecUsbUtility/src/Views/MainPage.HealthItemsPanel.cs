using Microsoft.UI.Xaml.Controls;

namespace JalneTec.UsbUtility.Views
{
    public sealed partial class MainPage : Page
    {
        /// <summary>
        /// Items panel of the health list: a vertical stack with a small gap between rows.
        /// </summary>
        private static ItemsPanelTemplate CreateHealthItemsPanelTemplate()
        {
            return Uno.UI.Helpers.MarkupHelper.CreateItemsPanelTemplate(null!, (_, _) => new StackPanel
            {
                Spacing = 4D,
            });
        }
    }
}
