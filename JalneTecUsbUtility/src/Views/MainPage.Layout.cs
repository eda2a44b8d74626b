using System;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;

namespace JalneTec.UsbUtility.Views
{
    public sealed partial class MainPage : Page
    {
        private void InitializeComponent()
        {
            this.Resources[typeof(RadioButton)] = new Style
            {
                TargetType = typeof(RadioButton),
                BasedOn = (Style)FindResource("DefaultRadioButtonStyle"),
                Setters =
                {
                    new Setter { Property = Control.FontSizeProperty, Value = 13.0 },
                    new Setter { Property = FrameworkElement.MinWidthProperty, Value = 0.0 },
                    new Setter { Property = FrameworkElement.MinHeightProperty, Value = 26.0 },
                    new Setter { Property = Control.PaddingProperty, Value = new Thickness(6.0, 0.0, 12.0, 0.0) },
                    new Setter { Property = Control.VerticalContentAlignmentProperty, Value = VerticalAlignment.Center },
                },
            };

            this.Content = new Grid
            {
                Padding = new Thickness(12.0, 10.0, 12.0, 10.0),
                RowSpacing = 6.0,
                RowDefinitions =
                {
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) },
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) },
                },
                Children =
                {
                    new Border
                    {
                        Padding = new Thickness(12.0, 8.0, 12.0, 8.0),
                        CornerRadius = new CornerRadius(4.0),
                        BorderThickness = new Thickness(1.0),
                        BorderBrush = (Brush)FindResource("CardStrokeColorDefaultBrush"),
                        Background = (Brush)FindResource("SystemFillColorAttentionBackgroundBrush"),
                        Child = new Grid
                        {
                            ColumnSpacing = 12.0,
                            ColumnDefinitions =
                            {
                                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) },
                            },
                            Children =
                            {
                                new TextBlock
                                {
                                    TextWrapping = TextWrapping.Wrap,
                                    VerticalAlignment = VerticalAlignment.Center,
                                }.ApplyXamlHandler(textBlock =>
                                {
                                    textBlock.SetBinding(TextBlock.TextProperty, BindViewModel("ViewModel.BootDriveText"));
                                }),
                                new Button
                                {
                                    Content = "Install firmware…",
                                    Style = (Style)FindResource("CompactButton"),
                                }.ApplyXamlHandler(button =>
                                {
                                    Grid.SetColumn(button, 1);
                                    var handler = new ClickHandlers.BootDriveFirmwareClickHandler(((Uno.UI.DataBinding.IWeakReferenceProvider)this).WeakReference);
                                    button.Click += handler.Invoke;
                                }),
                            },
                        },
                    }.ApplyXamlHandler(border =>
                    {
                        border.SetBinding(UIElement.VisibilityProperty, BindViewModelVisibility("ViewModel.HasBootDrive"));
                    }),
                    new Grid
                    {
                        ColumnSpacing = 10.0,
                        ColumnDefinitions =
                        {
                            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) },
                            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) },
                        },
                        Children =
                        {
                            new TextBlock
                            {
                                FontSize = 11.0,
                                Opacity = 0.55,
                                VerticalAlignment = VerticalAlignment.Center,
                            }.ApplyXamlHandler(textBlock =>
                            {
                                textBlock.SetBinding(TextBlock.TextProperty, BindViewModel("ViewModel.VersionText", BindingMode.OneTime));
                            }),
                            new HyperlinkButton
                            {
                                Content = "About",
                                FontSize = 11.0,
                                Padding = new Thickness(4.0, 0.0, 4.0, 0.0),
                                VerticalAlignment = VerticalAlignment.Center,
                            }.ApplyXamlHandler(button =>
                            {
                                Grid.SetColumn(button, 1);
                                var handler = new ClickHandlers.AboutClickHandler(((Uno.UI.DataBinding.IWeakReferenceProvider)this).WeakReference);
                                button.Click += handler.Invoke;
                            }),
                            new Button
                            {
                                Style = (Style)FindResource("CompactButton"),
                            }.ApplyXamlHandler(button =>
                            {
                                Grid.SetColumn(button, 2);
                                button.SetBinding(ContentControl.ContentProperty, BindViewModel("ViewModel.UpdateText"));
                                button.SetBinding(ButtonBase.CommandProperty, BindViewModel("ViewModel.RestartToUpdateCommand", BindingMode.OneTime));
                                button.SetBinding(UIElement.VisibilityProperty, BindViewModelVisibility("ViewModel.HasUpdate"));
                            }),
                        },
                    }.ApplyXamlHandler(grid =>
                    {
                        Grid.SetRow(grid, 2);
                    }),
                    new StackPanel
                    {
                        Spacing = 6.0,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        MaxWidth = 460.0,
                        Children =
                        {
                            new TextBlock
                            {
                                Text = "No USB Interface found",
                                HorizontalAlignment = HorizontalAlignment.Center,
                                Style = (Style)FindResource("SectionTitle"),
                            },
                            new TextBlock
                            {
                                Text = "Plug one in; it shows up here by itself.",
                                Opacity = 0.7,
                                HorizontalAlignment = HorizontalAlignment.Center,
                            },
                            new TextBlock
                            {
                                TextWrapping = TextWrapping.Wrap,
                                TextAlignment = TextAlignment.Center,
                                IsTextSelectionEnabled = true,
                                Foreground = (Brush)FindResource("SystemFillColorCriticalBrush"),
                            }.ApplyXamlHandler(textBlock =>
                            {
                                textBlock.SetBinding(UIElement.VisibilityProperty, BindViewModelVisibility("ViewModel.HasProblem"));
                                textBlock.SetBinding(TextBlock.TextProperty, BindViewModel("ViewModel.Problem"));
                            }),
                            new Button
                            {
                                Content = "Allow USB access",
                                HorizontalAlignment = HorizontalAlignment.Center,
                                Margin = new Thickness(0.0, 6.0, 0.0, 0.0),
                                Style = (Style)FindResource("AccentButtonStyle"),
                            }.ApplyXamlHandler(button =>
                            {
                                button.SetBinding(ButtonBase.CommandProperty, BindViewModel("ViewModel.AllowUsbAccessCommand", BindingMode.OneTime));
                                button.SetBinding(UIElement.VisibilityProperty, BindViewModelVisibility("ViewModel.NeedsUsbPermission"));
                            }),
                        },
                    }.ApplyXamlHandler(panel =>
                    {
                        Grid.SetRow(panel, 1);
                        panel.SetBinding(UIElement.VisibilityProperty, BindViewModelVisibility("ViewModel.HasNoDevices"));
                    }),
                    new Grid
                    {
                        RowSpacing = 10.0,
                        RowDefinitions =
                        {
                            new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) },
                            new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                        },
                        Children =
                        {
                            new Grid
                            {
                                ColumnSpacing = 10.0,
                                ColumnDefinitions =
                                {
                                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) },
                                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) },
                                },
                                RowDefinitions =
                                {
                                    new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) },
                                    new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) },
                                    new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) },
                                },
                                Children =
                                {
                                    new TextBlock
                                    {
                                        FontSize = 16.0,
                                        FontWeight = FontWeights.SemiBold,
                                        VerticalAlignment = VerticalAlignment.Center,
                                    }.ApplyXamlHandler(textBlock =>
                                    {
                                        textBlock.SetBinding(TextBlock.TextProperty, Bind("Name"));
                                        textBlock.SetBinding(UIElement.VisibilityProperty, BindViewModelVisibility("ViewModel.HasOneDevice"));
                                    }),
                                    new ComboBox
                                    {
                                        MinWidth = 230.0,
                                        ItemTemplate = CreateDeviceItemTemplate(),
                                        Style = (Style)FindResource("CompactComboBox"),
                                    }.ApplyXamlHandler(comboBox =>
                                    {
                                        comboBox.SetBinding(ItemsControl.ItemsSourceProperty, BindViewModel("ViewModel.Devices", BindingMode.OneTime));
                                        comboBox.SetBinding(Selector.SelectedItemProperty, new Binding
                                        {
                                            Source = this,
                                            Path = new PropertyPath("ViewModel.SelectedDevice"),
                                            Mode = BindingMode.TwoWay,
                                            Converter = (IValueConverter)FindResource("PassThrough"),
                                        });
                                        comboBox.SetBinding(UIElement.VisibilityProperty, BindViewModelVisibility("ViewModel.HasSeveralDevices"));
                                    }),
                                    new TextBlock
                                    {
                                        Opacity = 0.7,
                                        VerticalAlignment = VerticalAlignment.Center,
                                    }.ApplyXamlHandler(textBlock =>
                                    {
                                        Grid.SetColumn(textBlock, 1);
                                        textBlock.SetBinding(TextBlock.TextProperty, Bind("Summary"));
                                    }),
                                    new StackPanel
                                    {
                                        Orientation = Orientation.Horizontal,
                                        Spacing = 6.0,
                                        Children =
                                        {
                                            new Button
                                            {
                                                Content = "Settings…",
                                                Style = (Style)FindResource("CompactButton"),
                                            }.ApplyXamlHandler(button =>
                                            {
                                                var handler = new ClickHandlers.SettingsClickHandler(((Uno.UI.DataBinding.IWeakReferenceProvider)this).WeakReference);
                                                button.Click += handler.Invoke;
                                                button.SetBinding(UIElement.VisibilityProperty, BindVisibility("HasSettings"));
                                                ToolTipService.SetToolTip(button, "What the device keeps across power cycles");
                                            }),
                                            new Button
                                            {
                                                Content = "Firmware…",
                                                Style = (Style)FindResource("CompactButton"),
                                            }.ApplyXamlHandler(button =>
                                            {
                                                var handler = new ClickHandlers.FirmwareClickHandler(((Uno.UI.DataBinding.IWeakReferenceProvider)this).WeakReference);
                                                button.Click += handler.Invoke;
                                                ToolTipService.SetToolTip(button, "See and install the published firmware for this interface");
                                            }),
                                            new Button
                                            {
                                                Content = "Identify",
                                                Style = (Style)FindResource("CompactButton"),
                                            }.ApplyXamlHandler(button =>
                                            {
                                                button.SetBinding(ButtonBase.CommandProperty, Bind("IdentifyCommand"));
                                                ToolTipService.SetToolTip(button, "Blink the device's LEDs for 10 seconds");
                                            }),
                                        },
                                    }.ApplyXamlHandler(panel =>
                                    {
                                        Grid.SetColumn(panel, 2);
                                    }),
                                    new StackPanel
                                    {
                                        Orientation = Orientation.Horizontal,
                                        Spacing = 16.0,
                                        Margin = new Thickness(0.0, 2.0, 0.0, 0.0),
                                        Children =
                                        {
                                            new TextBlock
                                            {
                                                Opacity = 0.7,
                                            }.ApplyXamlHandler(textBlock =>
                                            {
                                                textBlock.SetBinding(TextBlock.TextProperty, Bind("UptimeText"));
                                            }),
                                            new TextBlock
                                            {
                                                Opacity = 0.7,
                                            }.ApplyXamlHandler(textBlock =>
                                            {
                                                textBlock.SetBinding(TextBlock.TextProperty, Bind("SerialPortText"));
                                            }),
                                            new TextBlock
                                            {
                                                Opacity = 0.7,
                                            }.ApplyXamlHandler(textBlock =>
                                            {
                                                textBlock.SetBinding(TextBlock.TextProperty, Bind("HostText"));
                                            }),
                                            new TextBlock
                                            {
                                                Text = "Identifying: its LEDs are blinking",
                                                FontWeight = FontWeights.SemiBold,
                                                Foreground = (Brush)FindResource("AccentTextFillColorPrimaryBrush"),
                                            }.ApplyXamlHandler(textBlock =>
                                            {
                                                textBlock.SetBinding(UIElement.VisibilityProperty, BindVisibility("IsIdentifying"));
                                            }),
                                        },
                                    }.ApplyXamlHandler(panel =>
                                    {
                                        Grid.SetRow(panel, 1);
                                        Grid.SetColumnSpan(panel, 3);
                                    }),
                                    new StackPanel
                                    {
                                        Children =
                                        {
                                            new ItemsControl
                                            {
                                                Margin = new Thickness(0.0, 4.0, 0.0, 0.0),
                                                ItemsPanel = CreateHealthItemsPanelTemplate(),
                                                ItemTemplate = CreateHealthRowTemplate(),
                                            }.ApplyXamlHandler(itemsControl =>
                                            {
                                                itemsControl.SetBinding(ItemsControl.ItemsSourceProperty, Bind("Health"));
                                                itemsControl.SetBinding(UIElement.VisibilityProperty, BindVisibility("HasHealthProblems"));
                                            }),
                                            new TextBlock
                                            {
                                                TextWrapping = TextWrapping.Wrap,
                                                Foreground = (Brush)FindResource("SystemFillColorCriticalBrush"),
                                            }.ApplyXamlHandler(textBlock =>
                                            {
                                                textBlock.SetBinding(TextBlock.TextProperty, Bind("ErrorText"));
                                                textBlock.SetBinding(UIElement.VisibilityProperty, BindVisibility("HasError"));
                                            }),
                                            new TextBlock
                                            {
                                                TextWrapping = TextWrapping.Wrap,
                                                Foreground = (Brush)FindResource("SystemFillColorCriticalBrush"),
                                            }.ApplyXamlHandler(textBlock =>
                                            {
                                                textBlock.SetBinding(TextBlock.TextProperty, BindViewModel("ViewModel.Problem"));
                                                textBlock.SetBinding(UIElement.VisibilityProperty, BindViewModelVisibility("ViewModel.HasProblem"));
                                            }),
                                        },
                                    }.ApplyXamlHandler(panel =>
                                    {
                                        Grid.SetRow(panel, 2);
                                        Grid.SetColumnSpan(panel, 3);
                                    }),
                                },
                            }.ApplyXamlHandler(grid =>
                            {
                                grid.SetBinding(FrameworkElement.DataContextProperty, BindViewModel("ViewModel.SelectedDevice"));
                            }),
                            new Grid
                            {
                                ColumnSpacing = 12.0,
                                ColumnDefinitions =
                                {
                                    new ColumnDefinition { Width = new GridLength(310.0, GridUnitType.Pixel) },
                                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                                },
                                Children =
                                {
                                    new ItemsControl
                                    {
                                        VerticalAlignment = VerticalAlignment.Top,
                                        ItemsPanel = CreateListItemsPanelTemplate(),
                                        ItemTemplate = Uno.UI.Helpers.MarkupHelper.CreateDataTemplate(this, new Uno.UI.FrameworkTemplateBuilder(BuildPortCard)),
                                    }.ApplyXamlHandler(itemsControl =>
                                    {
                                        itemsControl.SetBinding(ItemsControl.ItemsSourceProperty, Bind("Ports"));
                                    }),
                                    new Grid
                                    {
                                        ColumnSpacing = 12.0,
                                        ColumnDefinitions =
                                        {
                                            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                                            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) },
                                        },
                                        Children =
                                        {
                                            new Grid
                                            {
                                                RowSpacing = 6.0,
                                                RowDefinitions =
                                                {
                                                    new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) },
                                                    new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                                                },
                                                Children =
                                                {
                                                    new Grid
                                                    {
                                                        ColumnSpacing = 8.0,
                                                        ColumnDefinitions =
                                                        {
                                                            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) },
                                                            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) },
                                                            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                                                        },
                                                        Children =
                                                        {
                                                            new TextBlock
                                                            {
                                                                Text = "DMX levels",
                                                                VerticalAlignment = VerticalAlignment.Center,
                                                                Style = (Style)FindResource("SectionTitle"),
                                                            }.ApplyXamlHandler(textBlock =>
                                                            {
                                                                textBlock.SetBinding(UIElement.VisibilityProperty, BindVisibility("HasNoRdm"));
                                                            }),
                                                            new StackPanel
                                                            {
                                                                Orientation = Orientation.Horizontal,
                                                                Spacing = 4.0,
                                                                VerticalAlignment = VerticalAlignment.Center,
                                                                Children =
                                                                {
                                                                    new RadioButton
                                                                    {
                                                                        Content = "DMX levels",
                                                                        GroupName = "Pane",
                                                                        FontWeight = FontWeights.SemiBold,
                                                                    }.ApplyXamlHandler(radioButton =>
                                                                    {
                                                                        radioButton.SetBinding(ToggleButton.IsCheckedProperty, Bind("IsLevelsPane", BindingMode.TwoWay));
                                                                    }),
                                                                    new RadioButton
                                                                    {
                                                                        Content = "RDM",
                                                                        GroupName = "Pane",
                                                                        FontWeight = FontWeights.SemiBold,
                                                                    }.ApplyXamlHandler(radioButton =>
                                                                    {
                                                                        radioButton.SetBinding(ToggleButton.IsCheckedProperty, Bind("IsRdmPane", BindingMode.TwoWay));
                                                                    }),
                                                                },
                                                            }.ApplyXamlHandler(panel =>
                                                            {
                                                                panel.SetBinding(UIElement.VisibilityProperty, BindVisibility("HasRdm"));
                                                            }),
                                                            new TextBlock
                                                            {
                                                                VerticalAlignment = VerticalAlignment.Center,
                                                                Margin = new Thickness(8.0, 0.0, 0.0, 0.0),
                                                                FontWeight = FontWeights.SemiBold,
                                                                Foreground = (Brush)FindResource("AccentTextFillColorPrimaryBrush"),
                                                            }.ApplyXamlHandler(textBlock =>
                                                            {
                                                                Grid.SetColumn(textBlock, 1);
                                                                textBlock.SetBinding(TextBlock.TextProperty, Bind("SelectedPortText"));
                                                                textBlock.SetBinding(UIElement.VisibilityProperty, BindVisibility("HasSeveralPorts"));
                                                            }),
                                                            new TextBlock
                                                            {
                                                                VerticalAlignment = VerticalAlignment.Center,
                                                                Opacity = 0.7,
                                                                TextTrimming = TextTrimming.CharacterEllipsis,
                                                            }.ApplyXamlHandler(textBlock =>
                                                            {
                                                                Grid.SetColumn(textBlock, 2);
                                                                textBlock.SetBinding(TextBlock.TextProperty, Bind("LevelsPane.Detail"));
                                                                textBlock.SetBinding(UIElement.VisibilityProperty, BindVisibility("IsLevelsPane"));
                                                            }),
                                                        },
                                                    },
                                                    new Grid
                                                    {
                                                        Children =
                                                        {
                                                            new TextBlock
                                                            {
                                                                Opacity = 0.75,
                                                                TextWrapping = TextWrapping.Wrap,
                                                                Margin = new Thickness(0.0, 4.0, 0.0, 4.0),
                                                                VerticalAlignment = VerticalAlignment.Top,
                                                            }.ApplyXamlHandler(textBlock =>
                                                            {
                                                                textBlock.SetBinding(TextBlock.TextProperty, Bind("LevelsPane.Message"));
                                                                textBlock.SetBinding(UIElement.VisibilityProperty, BindVisibility("LevelsPane.HasNoValues"));
                                                            }),
                                                            new Viewbox
                                                            {
                                                                Stretch = Stretch.Uniform,
                                                                HorizontalAlignment = HorizontalAlignment.Left,
                                                                VerticalAlignment = VerticalAlignment.Top,
                                                                Child = new DmxLevelGrid().ApplyXamlHandler(levelGrid =>
                                                                {
                                                                    levelGrid.SetBinding(DmxLevelGrid.LevelsProperty, Bind("LevelsPane.Values"));
                                                                    levelGrid.SetBinding(UIElement.OpacityProperty, Bind("LevelsPane.Opacity"));
                                                                }),
                                                            }.ApplyXamlHandler(viewbox =>
                                                            {
                                                                viewbox.SetBinding(UIElement.VisibilityProperty, BindVisibility("LevelsPane.HasValues"));
                                                            }),
                                                        },
                                                    }.ApplyXamlHandler(grid =>
                                                    {
                                                        Grid.SetRow(grid, 1);
                                                        grid.SetBinding(UIElement.VisibilityProperty, BindVisibility("IsLevelsPane"));
                                                    }),
                                                    new RdmPane().ApplyXamlHandler(rdmPane =>
                                                    {
                                                        Grid.SetRow(rdmPane, 1);
                                                        rdmPane.SetBinding(FrameworkElement.DataContextProperty, Bind("Rdm"));
                                                        rdmPane.SetBinding(UIElement.VisibilityProperty, BindVisibility("IsShown"));
                                                    }),
                                                },
                                            },
                                            new Button
                                            {
                                                Width = 26.0,
                                                Padding = new Thickness(0.0, 8.0, 0.0, 8.0),
                                                VerticalAlignment = VerticalAlignment.Stretch,
                                                VerticalContentAlignment = VerticalAlignment.Top,
                                                HorizontalContentAlignment = HorizontalAlignment.Center,
                                                Content = new StackPanel
                                                {
                                                    Spacing = 10.0,
                                                    Children =
                                                    {
                                                        new TextBlock
                                                        {
                                                            Text = "‹",
                                                            FontSize = 16.0,
                                                            HorizontalAlignment = HorizontalAlignment.Center,
                                                        },
                                                        new Grid
                                                        {
                                                            Width = 24.0,
                                                            Height = 52.0,
                                                            Children =
                                                            {
                                                                new TextBlock
                                                                {
                                                                    Text = "Test",
                                                                    Width = 52.0,
                                                                    Height = 24.0,
                                                                    Margin = new Thickness(-14.0, 14.0, -14.0, 14.0),
                                                                    TextAlignment = TextAlignment.Center,
                                                                    RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5),
                                                                    RenderTransform = new RotateTransform { Angle = 90.0 },
                                                                },
                                                            },
                                                        },
                                                    },
                                                },
                                            }.ApplyXamlHandler(button =>
                                            {
                                                Grid.SetColumn(button, 1);
                                                button.SetBinding(FrameworkElement.DataContextProperty, Bind("TestSend"));
                                                button.SetBinding(ButtonBase.CommandProperty, Bind("TogglePaneCommand"));
                                                AutomationProperties.SetName(button, "Open test send");
                                                button.SetBinding(UIElement.VisibilityProperty, BindVisibility("ShowsPaneStrip"));
                                                ToolTipService.SetToolTip(button, "Test send: send test levels on the port shown");
                                            }),
                                            new Border
                                            {
                                                Width = 280.0,
                                                VerticalAlignment = VerticalAlignment.Top,
                                                Style = (Style)FindResource("CardStyle"),
                                                Child = new StackPanel
                                                {
                                                    Spacing = 8.0,
                                                    Children =
                                                    {
                                                        new Grid
                                                        {
                                                            Children =
                                                            {
                                                                new StackPanel
                                                                {
                                                                    Spacing = 1.0,
                                                                    Children =
                                                                    {
                                                                        new TextBlock
                                                                        {
                                                                            Text = "Test send",
                                                                            Style = (Style)FindResource("SectionTitle"),
                                                                        },
                                                                        new TextBlock
                                                                        {
                                                                            Opacity = 0.65,
                                                                            FontSize = 12.0,
                                                                        }.ApplyXamlHandler(textBlock =>
                                                                        {
                                                                            textBlock.SetBinding(TextBlock.TextProperty, Bind("PortText"));
                                                                        }),
                                                                    },
                                                                },
                                                                new Button
                                                                {
                                                                    Content = "›",
                                                                    FontSize = 16.0,
                                                                    Padding = new Thickness(8.0, 0.0, 8.0, 2.0),
                                                                    MinHeight = 0.0,
                                                                    HorizontalAlignment = HorizontalAlignment.Right,
                                                                    VerticalAlignment = VerticalAlignment.Top,
                                                                    Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                                                                    BorderThickness = new Thickness(0.0),
                                                                }.ApplyXamlHandler(button =>
                                                                {
                                                                    button.SetBinding(ButtonBase.CommandProperty, Bind("TogglePaneCommand"));
                                                                    AutomationProperties.SetName(button, "Close test send");
                                                                    ToolTipService.SetToolTip(button, "Close (ends the test)");
                                                                }),
                                                            },
                                                        },
                                                        new Grid
                                                        {
                                                            ColumnSpacing = 6.0,
                                                            ColumnDefinitions =
                                                            {
                                                                new ColumnDefinition { Width = new GridLength(58.0, GridUnitType.Pixel) },
                                                                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) },
                                                                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) },
                                                                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) },
                                                            },
                                                            Children =
                                                            {
                                                                new TextBlock
                                                                {
                                                                    Text = "Channels",
                                                                    Opacity = 0.7,
                                                                    VerticalAlignment = VerticalAlignment.Center,
                                                                },
                                                                new NumberBox
                                                                {
                                                                    Minimum = 1.0,
                                                                    Maximum = 512.0,
                                                                    Style = (Style)FindResource("CompactNumber"),
                                                                }.ApplyXamlHandler(numberBox =>
                                                                {
                                                                    Grid.SetColumn(numberBox, 1);
                                                                    numberBox.SetBinding(NumberBox.ValueProperty, Bind("FromChannel", BindingMode.TwoWay));
                                                                }),
                                                                new TextBlock
                                                                {
                                                                    Text = "to",
                                                                    Opacity = 0.7,
                                                                    VerticalAlignment = VerticalAlignment.Center,
                                                                }.ApplyXamlHandler(textBlock =>
                                                                {
                                                                    Grid.SetColumn(textBlock, 2);
                                                                }),
                                                                new NumberBox
                                                                {
                                                                    Minimum = 1.0,
                                                                    Maximum = 512.0,
                                                                    Style = (Style)FindResource("CompactNumber"),
                                                                }.ApplyXamlHandler(numberBox =>
                                                                {
                                                                    Grid.SetColumn(numberBox, 3);
                                                                    numberBox.SetBinding(NumberBox.ValueProperty, Bind("ToChannel", BindingMode.TwoWay));
                                                                }),
                                                            },
                                                        },
                                                        new Grid
                                                        {
                                                            ColumnSpacing = 6.0,
                                                            ColumnDefinitions =
                                                            {
                                                                new ColumnDefinition { Width = new GridLength(58.0, GridUnitType.Pixel) },
                                                                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                                                                new ColumnDefinition { Width = new GridLength(28.0, GridUnitType.Pixel) },
                                                            },
                                                            Children =
                                                            {
                                                                new TextBlock
                                                                {
                                                                    Text = "Level",
                                                                    Opacity = 0.7,
                                                                    VerticalAlignment = VerticalAlignment.Center,
                                                                },
                                                                new Slider
                                                                {
                                                                    Minimum = 0.0,
                                                                    Maximum = 255.0,
                                                                    StepFrequency = 1.0,
                                                                    VerticalAlignment = VerticalAlignment.Center,
                                                                }.ApplyXamlHandler(slider =>
                                                                {
                                                                    Grid.SetColumn(slider, 1);
                                                                    slider.SetBinding(RangeBase.ValueProperty, Bind("Level", BindingMode.TwoWay));
                                                                }),
                                                                new TextBlock
                                                                {
                                                                    VerticalAlignment = VerticalAlignment.Center,
                                                                    TextAlignment = TextAlignment.Right,
                                                                }.ApplyXamlHandler(textBlock =>
                                                                {
                                                                    Grid.SetColumn(textBlock, 2);
                                                                    textBlock.SetBinding(TextBlock.TextProperty, Bind("LevelText"));
                                                                }),
                                                            },
                                                        },
                                                        new StackPanel
                                                        {
                                                            Spacing = 2.0,
                                                            Children =
                                                            {
                                                                new RadioButtons
                                                                {
                                                                    MaxColumns = 3,
                                                                }.ApplyXamlHandler(radioButtons =>
                                                                {
                                                                    radioButtons.SetBinding(RadioButtons.ItemsSourceProperty, Bind("Patterns"));
                                                                    radioButtons.SetBinding(RadioButtons.SelectedIndexProperty, Bind("PatternIndex", BindingMode.TwoWay));
                                                                }),
                                                                new TextBlock
                                                                {
                                                                    Text = "Red, Green and Blue: RGB pixels from the first channel.",
                                                                    Opacity = 0.6,
                                                                    FontSize = 12.0,
                                                                    TextWrapping = TextWrapping.Wrap,
                                                                },
                                                            },
                                                        },
                                                        new StackPanel
                                                        {
                                                            Spacing = 4.0,
                                                            Children =
                                                            {
                                                                new Grid
                                                                {
                                                                    ColumnSpacing = 6.0,
                                                                    ColumnDefinitions =
                                                                    {
                                                                        new ColumnDefinition { Width = new GridLength(58.0, GridUnitType.Pixel) },
                                                                        new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                                                                        new ColumnDefinition { Width = new GridLength(40.0, GridUnitType.Pixel) },
                                                                    },
                                                                    Children =
                                                                    {
                                                                        new TextBlock
                                                                        {
                                                                            Text = "Speed",
                                                                            Opacity = 0.7,
                                                                            VerticalAlignment = VerticalAlignment.Center,
                                                                        },
                                                                        new Slider
                                                                        {
                                                                            Minimum = 0.1,
                                                                            Maximum = 4.0,
                                                                            StepFrequency = 0.1,
                                                                            VerticalAlignment = VerticalAlignment.Center,
                                                                        }.ApplyXamlHandler(slider =>
                                                                        {
                                                                            Grid.SetColumn(slider, 1);
                                                                            slider.SetBinding(RangeBase.ValueProperty, Bind("SineSpeed", BindingMode.TwoWay));
                                                                        }),
                                                                        new TextBlock
                                                                        {
                                                                            VerticalAlignment = VerticalAlignment.Center,
                                                                            TextAlignment = TextAlignment.Right,
                                                                        }.ApplyXamlHandler(textBlock =>
                                                                        {
                                                                            Grid.SetColumn(textBlock, 2);
                                                                            textBlock.SetBinding(TextBlock.TextProperty, Bind("SineSpeedText"));
                                                                        }),
                                                                    },
                                                                },
                                                                new Grid
                                                                {
                                                                    ColumnSpacing = 6.0,
                                                                    ColumnDefinitions =
                                                                    {
                                                                        new ColumnDefinition { Width = new GridLength(58.0, GridUnitType.Pixel) },
                                                                        new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) },
                                                                        new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                                                                    },
                                                                    Children =
                                                                    {
                                                                        new TextBlock
                                                                        {
                                                                            Text = "Wave",
                                                                            Opacity = 0.7,
                                                                            VerticalAlignment = VerticalAlignment.Center,
                                                                        },
                                                                        new NumberBox
                                                                        {
                                                                            Minimum = 0.0,
                                                                            Maximum = 512.0,
                                                                            Style = (Style)FindResource("CompactNumber"),
                                                                        }.ApplyXamlHandler(numberBox =>
                                                                        {
                                                                            Grid.SetColumn(numberBox, 1);
                                                                            numberBox.SetBinding(NumberBox.ValueProperty, Bind("SineLength", BindingMode.TwoWay));
                                                                        }),
                                                                        new TextBlock
                                                                        {
                                                                            Text = "channels, 0 = all together",
                                                                            Opacity = 0.6,
                                                                            FontSize = 12.0,
                                                                            VerticalAlignment = VerticalAlignment.Center,
                                                                            TextWrapping = TextWrapping.Wrap,
                                                                        }.ApplyXamlHandler(textBlock =>
                                                                        {
                                                                            Grid.SetColumn(textBlock, 2);
                                                                        }),
                                                                    },
                                                                },
                                                            },
                                                        }.ApplyXamlHandler(panel =>
                                                        {
                                                            panel.SetBinding(UIElement.VisibilityProperty, BindVisibility("IsSine"));
                                                        }),
                                                        new Button
                                                        {
                                                            HorizontalAlignment = HorizontalAlignment.Stretch,
                                                            Style = (Style)FindResource("CompactButton"),
                                                        }.ApplyXamlHandler(button =>
                                                        {
                                                            button.SetBinding(ContentControl.ContentProperty, Bind("StartStopText"));
                                                            button.SetBinding(ButtonBase.CommandProperty, Bind("StartStopCommand"));
                                                        }),
                                                        new TextBlock
                                                        {
                                                            Opacity = 0.7,
                                                            FontSize = 12.0,
                                                            TextWrapping = TextWrapping.Wrap,
                                                        }.ApplyXamlHandler(textBlock =>
                                                        {
                                                            textBlock.SetBinding(TextBlock.TextProperty, Bind("Message"));
                                                        }),
                                                    },
                                                },
                                            }.ApplyXamlHandler(border =>
                                            {
                                                Grid.SetColumn(border, 1);
                                                border.SetBinding(FrameworkElement.DataContextProperty, Bind("TestSend"));
                                                border.SetBinding(UIElement.VisibilityProperty, BindVisibility("IsPaneOpen"));
                                            }),
                                        },
                                    }.ApplyXamlHandler(grid =>
                                    {
                                        Grid.SetColumn(grid, 1);
                                    }),
                                },
                            }.ApplyXamlHandler(grid =>
                            {
                                Grid.SetRow(grid, 1);
                                grid.SetBinding(FrameworkElement.DataContextProperty, BindViewModel("ViewModel.SelectedDevice"));
                            }),
                        },
                    }.ApplyXamlHandler(grid =>
                    {
                        Grid.SetRow(grid, 1);
                        grid.SetBinding(UIElement.VisibilityProperty, BindViewModelVisibility("ViewModel.HasSelection"));
                    }),
                },
            };

            this.FontSize = 13.0;
            this.Background = (Brush)FindResource("ApplicationPageBackgroundThemeBrush");
        }

        /// <summary>
        /// With no Source, the path resolves against the element's DataContext, which several
        /// subtrees set to SelectedDevice, TestSend or Rdm.
        /// </summary>
        private static Binding Bind(string path, BindingMode mode = BindingMode.OneWay)
            => new Binding { Path = new PropertyPath(path), Mode = mode };

        /// <summary>
        /// The page is the source, so ViewModel.* paths still resolve inside subtrees whose
        /// DataContext was replaced.
        /// </summary>
        private Binding BindViewModel(string path, BindingMode mode = BindingMode.OneWay)
            => new Binding { Source = this, Path = new PropertyPath(path), Mode = mode };

        private Binding BindViewModelVisibility(string path)
            => new Binding { Source = this, Path = new PropertyPath(path), Converter = (IValueConverter)FindResource("BoolToVisibility") };
    }

    internal static class MainPageLayoutExtensions
    {
        /// <summary>
        /// Runs apply at once and returns the same element. Bindings, attached properties and
        /// handlers can then be set inside collection initializers.
        /// </summary>
        public static T ApplyXamlHandler<T>(this T element, Action<T> apply)
        {
            apply(element);
            return element;
        }
    }
}
