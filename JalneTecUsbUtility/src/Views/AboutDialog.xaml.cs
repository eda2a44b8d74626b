using System.Reflection;
using JalneTec.UsbUtility.Services;
using JalneTec.UsbUtility.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;

namespace JalneTec.UsbUtility.Views;

public sealed partial class AboutDialog : ContentDialog
{
	public AboutDialog(MainViewModel viewModel)
	{
		ViewModel = viewModel;
		// ViewModel is assigned before InitializeComponent so the x:Bind paths into ViewModel
		// never see null when the generated bindings first run.
		InitializeComponent();
	}

	public MainViewModel ViewModel { get; }

	public string LogFolder => LogFile.Folder;

	public string CopyrightText { get; } =
		typeof(AboutDialog).Assembly
			.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? "";

	private void OnOpenLogFolder(object sender, RoutedEventArgs e) => LogFile.OpenFolder();
}
