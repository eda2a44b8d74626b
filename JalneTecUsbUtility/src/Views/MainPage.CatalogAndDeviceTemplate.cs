/*
 * Holds a firmware catalog that the whole process shares, and builds the device picker's item
 * template in code.
 */
using System;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using JalneTec.UsbUtility.ViewModels;
using JalneTec.UsbUtility.Device.Firmware;
namespace JalneTec.UsbUtility.Views
{
    public sealed partial class MainPage : global::Microsoft.UI.Xaml.Controls.Page
    {
        /// <summary>
        /// Built on the first read of Value, once even when several threads ask together, and then
        /// shared by every page, so all catalog lookups use one HttpClient with the product string
        /// given here as its user agent.
        /// </summary>
        private static readonly Lazy<FirmwareCatalog> Catalog = new(() =>
            new FirmwareCatalog(FirmwareCatalog.CreateClient("QuariZo")));

        // Item template of the device picker: the device name in semi-bold, followed by its serial.
        private static DataTemplate CreateDeviceItemTemplate() => Uno.UI.Helpers.MarkupHelper.CreateDataTemplate(null!, (_, _) =>
        {
            var name = new Run { FontWeight = FontWeights.SemiBold };
            // OneTime: the name and serial are read once when the item is made, so a later change
            // on the DeviceViewModel does not show in the picker.
            BindingOperations.SetBinding(name, Run.TextProperty, new Binding
            {
                Path = new PropertyPath(nameof(DeviceViewModel.Name)),
                Mode = BindingMode.OneTime
            });

            var serial = new Run();
            BindingOperations.SetBinding(serial, Run.TextProperty, new Binding
            {
                Path = new PropertyPath(nameof(DeviceViewModel.Serial)),
                Mode = BindingMode.OneTime
            });

            var text = new TextBlock();
            text.Inlines.Add(name);
            text.Inlines.Add(new Run { Text = " " });
            text.Inlines.Add(serial);
            return text;
        });
    }
}
