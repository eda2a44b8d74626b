/*
 * Shows the settings in a content dialog that fits itself to the hosting window and loads the view
 * model once loaded. On load and on each XamlRoot change, FitToWindow picks a two- or one-column
 * layout from the available width and applies it to both grids through Arrange. Save keeps the
 * dialog open when saving fails.
 */
using System;
using JalneTec.UsbUtility.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Windows.Foundation;

namespace JalneTec.UsbUtility.Views
{
    public sealed partial class SettingsDialog : ContentDialog
    {
        private const double FullBodyWidth = 820;
        private const double TwoColumnWidth = 780;
        private const double OneColumnWidth = 420;
        private const double MinBodyHeight = 200;
        private const double DialogChromeWidth = 96;
        private const double DialogChromeHeight = 200;

        public SettingsDialog(SettingsViewModel viewModel)
        {
            ViewModel = viewModel;
            this.InitializeComponent();
            this.SettingsPanel.ItemTemplate = CreateChoiceSettingTemplate();
            this.Loaded += async (_, _) =>
            {
                this.FitToWindow();
                XamlRoot?.Changed += OnWindowChanged;
                await ViewModel.LoadAsync();
            };
            this.Unloaded += (_, _) => XamlRoot?.Changed -= OnWindowChanged;
        }

        public SettingsViewModel ViewModel { get; }

        private void OnWindowChanged(XamlRoot sender, XamlRootChangedEventArgs args) => FitToWindow();

        private void FitToWindow()
        {
            var root = XamlRoot;
            if (root is null)
                return;

            // Example: a 900-wide window leaves 804, which gives two columns and a body width of
            // 804; a 600-wide window leaves 504, which gives one column of 420.
            var available = root.Size.Width - DialogChromeWidth;
            var twoColumns = available >= TwoColumnWidth;

            Body.Width = twoColumns
                ? Math.Min(available, FullBodyWidth)
                : Math.Min(Math.Max(available, 0), OneColumnWidth);

            Arrange(Main, twoColumns);
            Arrange(Advanced, twoColumns);
            // Example: a 500-high window gives 300; anything under 400 high is held at 200.
            Scroller.MaxHeight = Math.Max(MinBodyHeight, root.Size.Height - DialogChromeHeight);
        }

        /// <summary>
        /// Expects at least two columns and two children; the second child moves beside the first
        /// or below it with a 10 top margin.
        /// </summary>
        private static void Arrange(Grid grid, bool twoColumns)
        {
            grid.ColumnDefinitions[1].Width = twoColumns
                ? new GridLength(1, GridUnitType.Star)
                : new GridLength(0);
            grid.ColumnSpacing = twoColumns ? 32 : 0;
            var settings = (FrameworkElement)grid.Children[1];
            Grid.SetColumn(settings, twoColumns ? 1 : 0);
            Grid.SetRow(settings, twoColumns ? 0 : 1);
            settings.Margin = twoColumns ? new Thickness(0) : new Thickness(0, 10, 0, 0);
        }

        private async void OnSave(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            // The deferral holds the dialog until the async save finishes.
            var deferral = args.GetDeferral();
            try
            {
                // A failed save cancels closing, so the dialog stays open.
                args.Cancel = !await ViewModel.SaveAsync();
            }
            finally
            {
                deferral.Complete();
            }
        }

        private void OnToggleAdvanced(object sender, RoutedEventArgs e)
            => ViewModel.ShowAdvanced = !ViewModel.ShowAdvanced;

        // Fills in the defaults while keeping the dialog open.
        private void OnDefaults(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            args.Cancel = true;
            ViewModel.ShowDefaults();
        }
    }
}
