/*
 * Static helpers for MainPage that build a list panel template stacking items ten units apart and
 * attach one-way bindings from a property path to an element.
 */
using global::Microsoft.UI.Xaml;
using global::Microsoft.UI.Xaml.Controls;
using global::Microsoft.UI.Xaml.Data;
using global::Microsoft.UI.Xaml.Shapes;
using global::JalneTec.UsbUtility.ViewModels;
namespace JalneTec.UsbUtility.Views
{
	public sealed partial class MainPage : global::Microsoft.UI.Xaml.Controls.Page
	{
		private static ItemsPanelTemplate CreateListItemsPanelTemplate()
		{
			// The factory ignores both arguments and creates a new StackPanel on each call.
			return Uno.UI.Helpers.MarkupHelper.CreateItemsPanelTemplate(null!, (_, _) => new StackPanel
			{
				Spacing = 10d
			});
		}

		private static void Bind(FrameworkElement target, DependencyProperty property, string path)
		{
			// One-way: source changes update the target, never the reverse.
			target.SetBinding(property, new Binding
			{
				Path = new PropertyPath(path),
				Mode = BindingMode.OneWay
			});
		}
	}
}
