using JalneTec.UsbUtility.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;

namespace JalneTec.UsbUtility.Views;

/// <summary>
/// The firmware dialog's content, built in code: the interface or boot drive, what it runs,
/// the releases for its board with the selected one's notes, and Install with its progress.
/// Every binding resolves against the DataContext, the view model.
/// </summary>
public sealed partial class FirmwareView : UserControl
{
    public FirmwareView(FirmwareViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = viewModel;
        var boolToVisibility = AppResource<IValueConverter>("BoolToVisibility");

        var title = new TextBlock { Style = AppResource<Style>("SectionTitle") };
        Bind(title, TextBlock.TextProperty, "TargetTitle");
        var deviceText = Text("DeviceText");
        var installedText = Text("InstalledText");
        var statusText = Text("DeviceStatusText");

        var releasesTitle = new TextBlock { Text = "Releases", Style = AppResource<Style>("SectionTitle"), Margin = new Thickness(0, 8, 0, 0) };
        Bind(releasesTitle, UIElement.VisibilityProperty, "HasReleases", boolToVisibility);
        var releases = new ComboBox { Style = AppResource<Style>("CompactComboBox"), MinWidth = 260 };
        Bind(releases, ItemsControl.ItemsSourceProperty, "ReleaseChoices");
        Bind(releases, Selector.SelectedIndexProperty, "SelectedIndex", mode: BindingMode.TwoWay);
        Bind(releases, UIElement.VisibilityProperty, "HasReleases", boolToVisibility);
        // The notes scroll on their own, so long notes never push Install out of the dialog.
        var notes = new ScrollViewer { MaxHeight = 220, Content = Text("SelectedNotes") };
        Bind(notes, UIElement.VisibilityProperty, "HasReleases", boolToVisibility);

        var install = new Button { Style = AppResource<Style>("CompactButton") };
        Bind(install, ContentControl.ContentProperty, "InstallText");
        Bind(install, ButtonBase.CommandProperty, "InstallCommand");
        Bind(install, UIElement.VisibilityProperty, "HasReleases", boolToVisibility);
        var busyRing = new ProgressRing { Width = 16, Height = 16, MinWidth = 0, MinHeight = 0 };
        Bind(busyRing, ProgressRing.IsActiveProperty, "IsBusy");
        Bind(busyRing, UIElement.VisibilityProperty, "IsBusy", boolToVisibility);
        var progress = Text("ProgressText");
        Bind(progress, UIElement.VisibilityProperty, "HasProgress", boolToVisibility);

        Content = new StackPanel
        {
            Spacing = 6,
            MinWidth = 420,
            Children =
            {
                title, deviceText, installedText, statusText, releasesTitle, releases, notes,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { install, busyRing } },
                progress
            }
        };
        // Loaded can come again when the dialog is shown again; the releases are looked up once.
        Loaded += OnLoaded;
    }

    public FirmwareViewModel ViewModel { get; }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        Loaded -= OnLoaded;
        await ViewModel.LoadAsync();
    }

    private static TextBlock Text(string path)
    {
        var textBlock = new TextBlock { TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true };
        Bind(textBlock, TextBlock.TextProperty, path);
        return textBlock;
    }

    private static T? AppResource<T>(string key) where T : class
        => Application.Current.Resources.TryGetValue(key, out var value) ? value as T : null;

    private static void Bind(DependencyObject target, DependencyProperty property, string path, IValueConverter? converter = null, BindingMode mode = BindingMode.OneWay)
        => BindingOperations.SetBinding(target, property, new Binding { Path = new PropertyPath(path), Mode = mode, Converter = converter });
}
