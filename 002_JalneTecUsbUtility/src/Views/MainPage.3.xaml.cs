using System;
using System.Threading.Tasks;
using JalneTec.UsbUtility.Controls;
using JalneTec.UsbUtility.Services;
using JalneTec.UsbUtility.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Uno.UI.Xaml;
using Windows.Foundation;

#nullable enable

namespace JalneTec.UsbUtility.Views
{
	public sealed partial class MainPage : Page
	{
      private static readonly IValueConverter VisibilityConverter = new BoolToVisibilityConverter();

      private AppUpdateService? _updateService;
      private bool _updateSplashQueued;
      private DataTemplate? _portItemTemplate;

      public MainPage()
			{
				this.InitializeComponent();
          Loaded += MainPage_Loaded;
           Unloaded += MainPage_Unloaded;
          SizeChanged += MainPage_SizeChanged;
           Log.AppendRequested += Log_AppendRequested;
           InstanceSocket.SecondInstanceRequested += InstanceSocket_SecondInstanceRequested;
           App.PendingArgsChanged += App_PendingArgsChanged;
           // Args that arrived before this page existed are processed now; later arrivals come in
           // through PendingArgsChanged.
           if (App.CurrentPendingArgs is { Length: > 0 })
               _ = ProcessArgsAsync(App.CurrentPendingArgs, "Existing instance");
       }

      /// <summary>
      /// Built once and cached; each realised item calls CreatePortItem, so every port gets its own
      /// element tree and handlers.
      /// </summary>
      public DataTemplate PortItemTemplate => _portItemTemplate ??= new DataTemplate(() => CreatePortItem());

        private void MainPage_Loaded(object sender, RoutedEventArgs e)
        {
            _updateService = App.UpdateService;
            if (_updateService is not null)
            {
                _updateService.UpdateDecisionMade += UpdateService_UpdateDecisionMade;
                _updateService.RestartStandbyRequested += UpdateService_RestartStandbyRequested;
                EnsureUpdateLayerState();
                if (_updateService.NeedsSplashShow)
                {
                    QueueUpdateSplash();
                }
            }
        }

      private void MainPage_Unloaded(object sender, RoutedEventArgs e)
      {
          // Unhooks every subscription made in the constructor and in Loaded, so static events on
          // Log, InstanceSocket and App stop holding this page once it is unloaded.
          Loaded -= MainPage_Loaded;
          Unloaded -= MainPage_Unloaded;
           SizeChanged -= MainPage_SizeChanged;
          Log.AppendRequested -= Log_AppendRequested;
            InstanceSocket.SecondInstanceRequested -= InstanceSocket_SecondInstanceRequested;
            App.PendingArgsChanged -= App_PendingArgsChanged;
            // Stays null if UpdateService was null at load time; then nothing was subscribed and
            // nothing needs removing.
            if (_updateService is not null)
            {
                _updateService.UpdateDecisionMade -= UpdateService_UpdateDecisionMade;
                _updateService.RestartStandbyRequested -= UpdateService_RestartStandbyRequested;
            }
       }

       private async Task ProcessArgsAsync(string[] args, string source)
        {
            // Runs on the UI thread because ManageFlashingModeAsync is reached from the socket and
            // app events, which may fire elsewhere.
            await DispatcherQueue.EnqueueAsync(async () =>
            {
                Log.AppendInfo($"{source} args: {string.Join(' ', args)}");
                await Configurator!.ManageFlashingModeAsync(args);
            });
        }

        private void InstanceSocket_SecondInstanceRequested(object? sender, string[] args)
        {
            _ = ProcessArgsAsync(args, "Second instance");
        }

        private void App_PendingArgsChanged(object? sender, System.EventArgs e)
        {
            if (App.CurrentPendingArgs is { Length: > 0 } pending)
            {
                _ = ProcessArgsAsync(pending, "Pending");
            }
        }

        private void Log_AppendRequested(object? sender, LogAppendEventArgs e)
        {
            try
            {
                // The event can be raised off the UI thread, so all panel work is marshalled
                // through the dispatcher; the outer catch covers a failed enqueue.
                _ = DispatcherQueue.TryEnqueue(() =>
                {
                    // Note, for some reason the panel keeps getting weird vertical sizes, so we'll force a fixed size to keep it readable
                    const double lines = 10;

                    try
                    {
                        // Defer adding new paragraphs, so that ActualHeight/FontSize/LineHeight give more accurate results for calculating how many lines we should allow in the panel
                        DispatcherQueue.TryEnqueue(() =>
                {
                            // Get the Width of the window, so that we can calculate the max number of chars per line
                            var chars = (int)(ActualWidth / (MainPageStatusTextBlock.ActualHeight * 60D));
                            // Note, there should realistically never be more log lines than chars per line, so always allocate enough room
                            var rows = (int)lines;
                            var key = Guid.NewGuid().ToString("D");
                            var log = new LogsControl {
                                Columns = (uint)chars,
                                Lines = rows,
                                Tag = key,
                                Width = ActualWidth,
                                MaxHeight = (float)(lines * (MainPageStatusTextBlock.ActualHeight * 1.25)),
                            };
                            // Force the log scroll to the bottom
                            log.Log.Measure(new Size((int)(ActualWidth / (MainPageStatusTextBlock.ActualHeight * 40)), int.MaxValue));
                            log.Log.UpdateLayout();
                            log.Log.ScrollToBottom();
                            // The entry is added only when the window's content is a MainPage with
                            // a status panel; otherwise it is built and filled but never shown.
                            if (App.MainWindow?.Content is MainPage target && target.MainPageStatusPanel is not null) target.MainPageStatusPanel.Children.Add(log);
                            // AppendIndex is read from Log.Log only once this nested dispatcher
                            // callback runs; the entry is looked up at that point, not when the
                            // event was raised.
                            log.AppendLog(Log.Log[e.AppendIndex]);

                if (App.MainWindow is not null &&
                    App.MainWindow.Content is MainPage page &&
                    page.MainPageStatusPanel is not null)
                {
                        // Remove any older logs past the first line count lines
                        while (page.MainPageStatusPanel.Children.Count > lines)
                        {
                            var c = page.MainPageStatusPanel.Children[0];
                            ((c as FrameworkElement)?.DataContext as IDisposable)?.Dispose();
                            page.MainPageStatusPanel.Children.RemoveAt(0);
                        }
                    }
                });
        }
                    catch
                    {
                        // Ignore transient UI/XAML resource lookup failures while tearing down or reloading the page.
                    }
                });
            }
            catch
            {
                return;
            }
        }

        private void OnPortTapped(object sender, TappedRoutedEventArgs e)
        {
            if (Configurator is null)
            {
                return;
            }

            if (((FrameworkElement)sender).DataContext is PortViewModel port)
            {
                // Clearing the flag before loading state and setting it again afterwards makes the
                // selected-port view see a change even when the same port is tapped twice.
                Configurator.IsSelectedPortView = false;
                Configurator.SelectedPortLabel = port.ShortLabel;
                Configurator.LoadSelectedPortState();
                Configurator.IsSelectedPortView = true;
                Configurator.RefreshSelectedPortHardwareVisibility();
            }
        }

        private void OnBootDriveFirmware(object sender, RoutedEventArgs e)
        {
            if (Configurator is null)
            {
                return;
            }

            if (((FrameworkElement)sender).DataContext is PortViewModel port)
            {
                Configurator.RunBootDriveFirmware(port);
            }
        }

        private void OnBlinkToggle(object sender, RoutedEventArgs e)
        {
            if (Configurator is null)
            {
                return;
            }

            if (((FrameworkElement)sender).DataContext is PortViewModel port)
            {
                Configurator.SetBlinkMode(port, ((ToggleSwitch)sender).IsOn);
            }
          }

        private void MainPage_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Null-forgiving operator on the cast: if XamlRoot is null the cast to float throws,
            // so this depends on the page being in a visual tree when it resizes.
            _updateService?.Configure(ActualWidth, ActualHeight, (float)XamlRoot?.RasterizationScale!);
        }

      private void UpdateService_UpdateDecisionMade(object? sender, UpdateDecisionEventArgs e)
      {
          DispatcherQueue.TryEnqueue(() =>
          {
              EnsureUpdateLayerState();
              if (UpdateSplashHost is not null)
              {
                  App.UpdateService?.ShowUpdateDialog(e, UpdateSplashHost);
              }
          });
      }

      private void UpdateService_RestartStandbyRequested(object? sender, EventArgs e)
      {
          DispatcherQueue.TryEnqueue(() =>
          {
              EnsureUpdateLayerState();
              if (UpdateSplashHost is not null)
              {
                  App.UpdateService?.ShowRestartStandbyDialog(UpdateSplashHost);
              }
          });
      }

      private void QueueUpdateSplash()
      {
          // Only one splash is queued per page instance; the flag is never reset, so later Loaded
          // events do not queue it again.
          if (_updateSplashQueued)
          {
              return;
          }

          _updateSplashQueued = true;
          DispatcherQueue.TryEnqueue(() =>
          {
              EnsureUpdateLayerState();
              // NeedsSplashShow is checked again inside the callback and cleared before showing,
              // so the splash appears at most once even if another path already showed it.
              if (_updateService?.NeedsSplashShow == true && UpdateSplashHost is not null)
              {
                  _updateService.NeedsSplashShow = false;
                  _updateService.ShowUpdateSplash(UpdateSplashHost);
              }
          });
      }

      /// <summary>
      /// Hides all four update overlays before any update UI is shown, so each dialog starts from a
      /// collapsed layer.
      /// </summary>
      private void EnsureUpdateLayerState()
      {
          if (UpdateSplashScrim is not null)
              UpdateSplashScrim.Visibility = Visibility.Collapsed;
          if (UpdateSplashHost is not null)
              UpdateSplashHost.Visibility = Visibility.Collapsed;
          if (UpdateDialogScrim is not null)
              UpdateDialogScrim.Visibility = Visibility.Collapsed;
          if (UpdateDialogHost is not null)
              UpdateDialogHost.Visibility = Visibility.Collapsed;
      }

       private void OnAbout(object sender, RoutedEventArgs e)
      {
          if (AboutScrim is not null)
              AboutScrim.Visibility = Visibility.Visible;
          if (AboutDialogHost is not null)
          {
              AboutDialogHost.Visibility = Visibility.Visible;
              // A new control is added on every click and nothing here removes the old one, so
              // repeated clicks stack controls in the host.
              AboutDialogHost.Children.Add(new AboutControl());
          }
       }

       private void OnSettings(object sender, RoutedEventArgs e)
        {
          if (SettingsScrim is not null)
              SettingsScrim.Visibility = Visibility.Visible;
          if (SettingsDialogHost is not null)
          {
              SettingsDialogHost.Visibility = Visibility.Visible;
              SettingsDialogHost.Children.Add(new SettingsControl());
          }
       }

       private void OnFirmware(object sender, RoutedEventArgs e)
      {
          if (FirmwareScrim is not null)
              FirmwareScrim.Visibility = Visibility.Visible;
          if (FirmwareDialogHost is not null)
          {
              FirmwareDialogHost.Visibility = Visibility.Visible;
              FirmwareDialogHost.Children.Add(new FirmwareUpdateControl());
          }
       }

      private UIElement CreatePortItem()
      {
          var root = new Grid { Padding = new Thickness(8) };
          root.Tapped += OnPortTapped;

          var content = new StackPanel { Spacing = 4 };
          content.Children.Add(Bind(new TextBlock(), TextBlock.TextProperty, nameof(PortViewModel.Name)));
          content.Children.Add(Bind(new TextBlock(), TextBlock.TextProperty, nameof(PortViewModel.ActivityText)));

          var details = new Grid { ColumnSpacing = 8 };
          details.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
          details.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

          AddDetail(details,
              new TextBlock { Text = "Mode" },
              Bind(new TextBlock(), TextBlock.TextProperty, nameof(PortViewModel.ModeText)));
          AddDetail(details,
              new TextBlock { Text = "Sent" },
              Bind(new TextBlock(), TextBlock.TextProperty, nameof(PortViewModel.SentText)));

          var fromComputerLabel = new TextBlock { Text = "From computer" };
          ToolTipService.SetToolTip(fromComputerLabel, Bind(new ToolTip(), ContentControl.ContentProperty, nameof(PortViewModel.FromComputerHint)));
          AddDetail(details,
              fromComputerLabel,
              Bind(new TextBlock(), TextBlock.TextProperty, nameof(PortViewModel.FromComputerText)));

          AddDetail(details,
              new TextBlock { Text = "Received" },
              Bind(new TextBlock(), TextBlock.TextProperty, nameof(PortViewModel.ReceivedText)));
          // Both label and value are bound to HasOther, so the whole row collapses together.
          AddDetail(details,
              Bind(new TextBlock { Text = "Other" }, UIElement.VisibilityProperty, nameof(PortViewModel.HasOther), VisibilityConverter),
              Bind(Bind(new TextBlock(), TextBlock.TextProperty, nameof(PortViewModel.OtherText)), UIElement.VisibilityProperty, nameof(PortViewModel.HasOther), VisibilityConverter));
          AddDetail(details,
              new TextBlock { Text = "Overruns" },
              Bind(new TextBlock(), TextBlock.TextProperty, nameof(PortViewModel.OverrunsText)));
          AddDetail(details,
              new TextBlock { Text = "Last received" },
              Bind(new TextBlock(), TextBlock.TextProperty, nameof(PortViewModel.LastReceivedText)));
          AddDetail(details,
              Bind(new TextBlock { Text = "Serial port" }, UIElement.VisibilityProperty, nameof(PortViewModel.HasOwnSerialPort), VisibilityConverter),
              Bind(Bind(new TextBlock(), TextBlock.TextProperty, nameof(PortViewModel.SerialPortName)), UIElement.VisibilityProperty, nameof(PortViewModel.HasOwnSerialPort), VisibilityConverter));
          // Program shares the HasOwnSerialPort flag with the serial-port row, so both rows appear
          // or disappear together.
          AddDetail(details,
              Bind(new TextBlock { Text = "Program" }, UIElement.VisibilityProperty, nameof(PortViewModel.HasOwnSerialPort), VisibilityConverter),
              Bind(Bind(new TextBlock(), TextBlock.TextProperty, nameof(PortViewModel.ProgramText)), UIElement.VisibilityProperty, nameof(PortViewModel.HasOwnSerialPort), VisibilityConverter));

          content.Children.Add(details);
          root.Children.Add(content);

          // Border elements come after the content so they draw on top; IsHitTestVisible false
          // lets taps reach the Grid's handler.
          root.Children.Add(new Border
          {
              BorderThickness = new Thickness(1),
              BorderBrush = ThemeBrush("CardStrokeColorDefaultBrush"),
              CornerRadius = new CornerRadius(4),
              IsHitTestVisible = false,
          });
          // The accent border is shown only while IsSelected is true, giving the selection
          // highlight.
          root.Children.Add(Bind(new Border
          {
              BorderThickness = new Thickness(2),
              BorderBrush = ThemeBrush("AccentFillColorDefaultBrush"),
              CornerRadius = new CornerRadius(4),
              IsHitTestVisible = false,
          }, UIElement.VisibilityProperty, nameof(PortViewModel.IsSelected), VisibilityConverter));

          return root;
      }

      private static void AddDetail(Grid grid, FrameworkElement label, FrameworkElement value)
      {
          // The row index is the current row count, so details stack in call order, one Auto row
          // each.
          var row = grid.RowDefinitions.Count;
          grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
          Grid.SetRow(label, row);
          Grid.SetRow(value, row);
          Grid.SetColumn(value, 1);
          grid.Children.Add(label);
          grid.Children.Add(value);
      }

      private static T Bind<T>(T element, DependencyProperty property, string path, IValueConverter? converter = null)
          where T : FrameworkElement
      {
          element.SetBinding(property, new Binding { Path = new PropertyPath(path), Converter = converter });
          return element;
      }

      private static Brush? ThemeBrush(string key)
      {
          // Returns null when the key is missing or is not a Brush, which leaves the border
          // without a stroke.
          return Application.Current.Resources.TryGetValue(key, out var value) ? value as Brush : null;
      }

      private sealed class BoolToVisibilityConverter : IValueConverter
      {
          /// <summary>
          /// Only a boxed true gives Visible; false, null and any other value give Collapsed.
          /// </summary>
          public object Convert(object value, Type targetType, object parameter, string language)
              => value is true ? Visibility.Visible : Visibility.Collapsed;

          /// <summary>
          /// ConvertBack maps Visible to true and every other value to false.
          /// </summary>
          public object ConvertBack(object value, Type targetType, object parameter, string language)
              => value is Visibility.Visible;
      }
	}
}
