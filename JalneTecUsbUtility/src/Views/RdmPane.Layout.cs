/*
 * Builds the RDM pane's visual tree in code. It registers local styles in Resources, then lays out
 * a header with discovery status, the port notes, a fixture list, and a details card. The card's
 * DataContext is bound to SelectedFixture, so the card's inner bindings resolve against the
 * selected fixture rather than against the pane's own data context.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Uno.UI.Helpers;

namespace JalneTec.UsbUtility.Views
{
    public sealed partial class RdmPane : UserControl
    {
        private void InitializeComponent()
        {
            var boolToVisibility = AppResource<IValueConverter>("BoolToVisibility");

            var rdmCardStyle = new Style
            {
                TargetType = typeof(Border),
                BasedOn = AppResource<Style>("CardStyle"),
                Setters =
                {
                    new Setter(Border.PaddingProperty, new Thickness(12, 10, 12, 10))
                }
            };
            var rdmFieldLabel = new Style
            {
                TargetType = typeof(TextBlock),
                BasedOn = AppResource<Style>("FieldLabel"),
                Setters =
                {
                    new Setter(FrameworkElement.MarginProperty, new Thickness(0)),
                    new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center)
                }
            };
            var subTitle = new Style
            {
                TargetType = typeof(TextBlock),
                Setters =
                {
                    new Setter(TextBlock.FontSizeProperty, 13d),
                    new Setter(TextBlock.FontWeightProperty, FontWeights.SemiBold),
                    new Setter(FrameworkElement.MarginProperty, new Thickness(0, 6, 0, 0))
                }
            };
            var rdmButton = new Style
            {
                TargetType = typeof(Button),
                BasedOn = AppResource<Style>("CompactButton"),
                Setters =
                {
                    new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center)
                }
            };
            Resources["RdmCardStyle"] = rdmCardStyle;
            Resources["RdmFieldLabel"] = rdmFieldLabel;
            Resources["SubTitle"] = subTitle;
            Resources["RdmButton"] = rdmButton;

            // Header: discovery button with busy ring and message
            var discoverButton = new Button { Content = "Discover", Style = rdmButton };
            Bind(discoverButton, ButtonBase.CommandProperty, "DiscoverCommand");
            ToolTipService.SetToolTip(discoverButton, "Find the RDM fixtures on this port (they are unmuted again when it is done)");

            var busyRing = new ProgressRing { Width = 14, Height = 14, MinWidth = 0, MinHeight = 0 };
            Bind(busyRing, ProgressRing.IsActiveProperty, "IsBusy");
            Bind(busyRing, UIElement.VisibilityProperty, "IsBusy", boolToVisibility);

            var messageText = new TextBlock { Opacity = 0.75, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true };
            Grid.SetColumn(messageText, 1);
            Bind(messageText, TextBlock.TextProperty, "Message");

            var statusGrid = new Grid
            {
                ColumnSpacing = 8,
                VerticalAlignment = VerticalAlignment.Center,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                },
                Children = { busyRing, messageText }
            };
            Grid.SetColumn(statusGrid, 1);

            var headerGrid = new Grid
            {
                ColumnSpacing = 10,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                },
                Children = { discoverButton, statusGrid }
            };

            // Port notes
            var portText = new TextBlock { TextWrapping = TextWrapping.Wrap };
            Bind(portText, TextBlock.TextProperty, "PortText");
            var criticalBrush = AppResource<Brush>("SystemFillColorCriticalBrush");
            if (criticalBrush != null)
            {
                portText.Foreground = criticalBrush;
            }
            Bind(portText, UIElement.VisibilityProperty, "CannotUsePort", boolToVisibility);

            var programActiveText = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Opacity = 0.75,
                FontSize = 12,
                Text = "A lighting program is using the device. RDM works alongside it, but discovery mutes the fixtures for a moment, and the program may run its own RDM."
            };
            Bind(programActiveText, UIElement.VisibilityProperty, "IsProgramActive", boolToVisibility);

            var notesPanel = new StackPanel { Spacing = 2, Children = { portText, programActiveText } };
            Grid.SetRow(notesPanel, 1);

            // Fixture list
            var fixtureList = new ListView
            {
                SelectionMode = ListViewSelectionMode.Single,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                ItemContainerStyle = new Style
                {
                    TargetType = typeof(ListViewItem),
                    Setters =
                    {
                        new Setter(FrameworkElement.MinHeightProperty, 0d),
                        new Setter(Control.PaddingProperty, new Thickness(10, 5, 10, 5))
                    }
                },
                ItemTemplate = FixtureItemTemplate
            };
            Bind(fixtureList, ItemsControl.ItemsSourceProperty, "Fixtures");
            Bind(fixtureList, Selector.SelectedItemProperty, "SelectedFixture", AppResource<IValueConverter>("PassThrough"), BindingMode.TwoWay);
            var cardStroke = AppResource<Brush>("CardStrokeColorDefaultBrush");
            if (cardStroke != null)
            {
                fixtureList.BorderBrush = cardStroke;
            }

            var noSelectionText = new TextBlock { Text = "Pick a fixture on the left.", Opacity = 0.6 };
            Grid.SetColumn(noSelectionText, 1);
            Bind(noSelectionText, UIElement.VisibilityProperty, "HasNoSelection", boolToVisibility);

            // Fixture card: title and identity
            var titleText = new TextBlock { FontSize = 15, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
            Bind(titleText, TextBlock.TextProperty, "Title");

            var identityText = new TextBlock { Opacity = 0.7, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true };
            Bind(identityText, TextBlock.TextProperty, "IdentityText");

            var idRun = new Run();
            Bind(idRun, Run.TextProperty, "Id");
            var addressRun = new Run();
            Bind(addressRun, Run.TextProperty, "AddressText");
            var uidText = new TextBlock
            {
                Opacity = 0.7,
                IsTextSelectionEnabled = true,
                Inlines =
                {
                    new Run { Text = "UID" },
                    new Run { Text = " " },
                    idRun,
                    new Run { Text = " " },
                    new Run { Text = "·" },
                    new Run { Text = " " },
                    addressRun
                }
            };

            var identityPanel = new StackPanel { Spacing = 1, Children = { titleText, identityText, uidText } };

            var identifyToggle = new ToggleButton
            {
                Content = "Identify",
                FontSize = 12,
                Padding = new Thickness(10, 3, 10, 4),
                MinHeight = 26
            };
            Bind(identifyToggle, ToggleButton.IsCheckedProperty, "IsIdentifying", mode: BindingMode.TwoWay);
            ToolTipService.SetToolTip(identifyToggle, "Make the fixture show itself (blink, move or flash), until you turn it off");

            var refreshButton = new Button { Content = "Refresh", Style = rdmButton };
            Bind(refreshButton, ButtonBase.CommandProperty, "RefreshCommand");
            ToolTipService.SetToolTip(refreshButton, "Read everything from the fixture again");

            var actionPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalAlignment = VerticalAlignment.Top,
                Children = { identifyToggle, refreshButton }
            };
            Grid.SetColumn(actionPanel, 1);

            var cardHeader = new Grid
            {
                ColumnSpacing = 8,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = GridLength.Auto }
                },
                Children = { identityPanel, actionPanel }
            };

            // Editable settings
            var labelCaption = new TextBlock { Text = "Label", Style = rdmFieldLabel };

            var labelBox = Place(new TextBox { MaxLength = 32, Style = AppResource<Style>("CompactTextBox") }, 0, 1);
            Bind(labelBox, TextBox.TextProperty, "EditLabel", mode: BindingMode.TwoWay);
            Bind(labelBox, Control.IsEnabledProperty, "CanSetLabel");

            var setLabelButton = Place(new Button { Content = "Set", Style = rdmButton }, 0, 2);
            Bind(setLabelButton, ButtonBase.CommandProperty, "SetLabelCommand");
            Bind(setLabelButton, Control.IsEnabledProperty, "CanSetLabel");

            var addressCaption = Place(new TextBlock { Text = "DMX address", Style = rdmFieldLabel }, 1, 0);

            var addressBox = Place(new NumberBox
            {
                Minimum = 1,
                Maximum = 512,
                SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
                ValidationMode = NumberBoxValidationMode.InvalidInputOverwritten,
                Width = 110,
                HorizontalAlignment = HorizontalAlignment.Left,
                FontSize = 13
            }, 1, 1);
            Bind(addressBox, NumberBox.ValueProperty, "EditAddress", mode: BindingMode.TwoWay);
            Bind(addressBox, Control.IsEnabledProperty, "CanSetAddress");

            var setAddressButton = Place(new Button { Content = "Set", Style = rdmButton }, 1, 2);
            Bind(setAddressButton, ButtonBase.CommandProperty, "SetAddressCommand");
            Bind(setAddressButton, Control.IsEnabledProperty, "CanSetAddress");

            var personalityCaption = Place(new TextBlock { Text = "Personality", Style = rdmFieldLabel }, 2, 0);

            var personalityBox = Place(new ComboBox
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                FontSize = 13,
                MinHeight = 26
            }, 2, 1);
            Bind(personalityBox, ItemsControl.ItemsSourceProperty, "PersonalityChoices");
            Bind(personalityBox, Selector.SelectedIndexProperty, "EditPersonalityIndex", mode: BindingMode.TwoWay);
            Bind(personalityBox, Control.IsEnabledProperty, "CanSetPersonality");

            var setPersonalityButton = Place(new Button { Content = "Set", Style = rdmButton }, 2, 2);
            Bind(setPersonalityButton, ButtonBase.CommandProperty, "SetPersonalityCommand");
            Bind(setPersonalityButton, Control.IsEnabledProperty, "CanSetPersonality");

            var settingsGrid = new Grid
            {
                ColumnSpacing = 8,
                RowSpacing = 6,
                Margin = new Thickness(0, 6, 0, 0),
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(90, GridUnitType.Pixel) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MaxWidth = 320 },
                    new ColumnDefinition { Width = GridLength.Auto }
                },
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto }
                },
                Children =
                {
                    labelCaption, labelBox, setLabelButton,
                    addressCaption, addressBox, setAddressButton,
                    personalityCaption, personalityBox, setPersonalityButton
                }
            };

            var readingText = new TextBlock { Text = "Reading…", Opacity = 0.6 };
            Bind(readingText, UIElement.VisibilityProperty, "IsReading", boolToVisibility);

            // Sensors
            var readSensorsButton = new Button { Content = "Read again", HorizontalAlignment = HorizontalAlignment.Right, Style = rdmButton };
            Bind(readSensorsButton, ButtonBase.CommandProperty, "RefreshSensorsCommand");

            var sensorsHeader = new Grid
            {
                Children =
                {
                    new TextBlock { Text = "Sensors", Style = subTitle },
                    readSensorsButton
                }
            };

            var sensorList = new ItemsControl
            {
                ItemTemplate = CreateSensorItemTemplate()
            };
            Bind(sensorList, ItemsControl.ItemsSourceProperty, "Sensors");

            var sensorsPanel = new StackPanel { Spacing = 3, Children = { sensorsHeader, sensorList } };
            Bind(sensorsPanel, UIElement.VisibilityProperty, "HasSensors", boolToVisibility);

            var hoursText = new TextBlock { Opacity = 0.75, Margin = new Thickness(0, 4, 0, 0) };
            Bind(hoursText, TextBlock.TextProperty, "HoursText");
            Bind(hoursText, UIElement.VisibilityProperty, "HasHours", boolToVisibility);

            // Status
            var statusText = new TextBlock { Opacity = 0.6 };
            Bind(statusText, TextBlock.TextProperty, "StatusText");

            var statusList = new ItemsControl
            {
                ItemTemplate = CreateTextItemTemplate()
            };
            Bind(statusList, ItemsControl.ItemsSourceProperty, "StatusRows");

            var statusPanel = new StackPanel
            {
                Spacing = 2,
                Children =
                {
                    new TextBlock { Text = "Status", Style = subTitle },
                    statusText,
                    statusList
                }
            };
            Bind(statusPanel, UIElement.VisibilityProperty, "HasStatus", boolToVisibility);

            var card = new Border
            {
                VerticalAlignment = VerticalAlignment.Top,
                Style = rdmCardStyle,
                Child = new StackPanel
                {
                    Spacing = 6,
                    Children = { cardHeader, settingsGrid, readingText, sensorsPanel, hoursText, statusPanel }
                }
            };
            Bind(card, FrameworkElement.DataContextProperty, "SelectedFixture");

            var detailsViewer = new ScrollViewer { Content = card };
            Grid.SetColumn(detailsViewer, 1);
            ScrollViewer.SetVerticalScrollBarVisibility(detailsViewer, ScrollBarVisibility.Auto);
            Bind(detailsViewer, UIElement.VisibilityProperty, "HasSelection", boolToVisibility);

            var bodyGrid = new Grid
            {
                ColumnSpacing = 12,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(260, GridUnitType.Pixel) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                },
                Children = { fixtureList, noSelectionText, detailsViewer }
            };
            Grid.SetRow(bodyGrid, 2);

            Content = new Grid
            {
                RowSpacing = 8,
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }
                },
                Children = { headerGrid, notesPanel, bodyGrid }
            };

            FontSize = 13;
        }

        /// <summary>
        /// Returns null both when the key is missing and when the stored value is not a T. This is
        /// why the brush lookups are checked for null before they are assigned.
        /// </summary>
        private static T AppResource<T>(string key) where T : class
            => Application.Current.Resources.TryGetValue(key, out var value) ? value as T : null;

        /// <summary>
        /// Bindings are OneWay unless a caller asks otherwise. Only the edit fields, the list
        /// selection and the identify toggle pass TwoWay.
        /// </summary>
        private static void Bind(DependencyObject target, DependencyProperty property, string path, IValueConverter converter = null, BindingMode mode = BindingMode.OneWay)
            => BindingOperations.SetBinding(target, property, new Binding { Path = new PropertyPath(path), Mode = mode, Converter = converter });

        /// <summary>
        /// Returns the same element, so that a control can be created and given its grid cell in
        /// one expression.
        /// </summary>
        private static T Place<T>(T element, int row, int column) where T : FrameworkElement
        {
            Grid.SetRow(element, row);
            Grid.SetColumn(element, column);
            return element;
        }
    }
}
