/*
 * Builds the page's controls in code, each styled from resources and wired through data bindings.
 * Resource finds styles, brushes and converters, and bindings come in two kinds. Visible and the
 * plain Binding objects read from whatever DataContext the element has. FromViewModel always reads
 * through the page's ViewModel property. The grids that set DataContext to SelectedDevice or
 * TestSend change what every plain binding beneath them resolves against.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;

namespace JalneTec.UsbUtility.Views
{
    public sealed partial class MainPage : Page
    {
        // Looks a key up in the page's resources first, then in the application's.
        private T? Resource<T>(string key) where T : class
            => (Resources.TryGetValue(key, out var local) ? local : Application.Current.Resources[key]) as T;

        // A plain binding on the element's data context, shown only while the bool is true.
        private Binding Visible(string path)
            => new Binding { Path = new PropertyPath(path), Converter = Resource<IValueConverter>("BoolToVisibility") };

        // A one-way binding to a property of the page's view model.
        private Binding FromViewModel(string path, IValueConverter? converter = null)
            => new Binding { Path = new PropertyPath("ViewModel." + path), Source = this, Mode = BindingMode.OneWay, Converter = converter };

        private Button CreateSettingsButton()
        {
            // Visibility follows HasSettings on the element's data context, so the button hides
            // for any object whose HasSettings is false.
            var button = new Button { Style = Resource<Style>("CompactButton") };
            button.Click += OnSettings;
            button.SetBinding(UIElement.VisibilityProperty, Visible("HasSettings"));
            ToolTipService.SetToolTip(button, "What the device keeps across power cycles");
            return button;
        }

        private Button CreateFirmwareButton()
        {
            // Unlike the settings button, this one has no visibility binding and stays shown
            // whatever its data context is.
            var button = new Button { Style = Resource<Style>("CompactButton") };
            button.Click += OnFirmware;
            ToolTipService.SetToolTip(button, "See and install the published firmware for this interface");
            return button;
        }

        private Button CreateIdentifyButton()
        {
            var button = new Button { Style = Resource<Style>("CompactButton") };
            // The command is IdentifyCommand on the data context, and a Button disables itself
            // while that command's CanExecute returns false.
            button.SetBinding(Button.CommandProperty, new Binding { Path = new PropertyPath("IdentifyCommand") });
            ToolTipService.SetToolTip(button, "Blink the device's LEDs for 10 seconds");
            return button;
        }

        private TextBlock CreateIdentifyingText()
        {
            var text = new TextBlock { Foreground = Resource<Brush>("AccentTextFillColorPrimaryBrush") };
            text.SetBinding(UIElement.VisibilityProperty, Visible("IsIdentifying"));
            return text;
        }

        private TextBlock CreateErrorText()
        {
            // ErrorText and HasError come from the element's data context, so which object reports
            // the error depends on where this text is placed.
            var text = new TextBlock();
            text.SetBinding(TextBlock.TextProperty, new Binding { Path = new PropertyPath("ErrorText") });
            text.SetBinding(UIElement.VisibilityProperty, Visible("HasError"));
            text.Foreground = Resource<Brush>("SystemFillColorCriticalBrush");
            return text;
        }

        private TextBlock CreateProblemText()
        {
            var text = new TextBlock();
            // Both bindings go through FromViewModel with the page as source, so Problem is read
            // from the view model even under a grid whose data context is a device.
            text.SetBinding(TextBlock.TextProperty, FromViewModel("Problem"));
            text.SetBinding(UIElement.VisibilityProperty, FromViewModel("HasProblem", Resource<IValueConverter>("BoolToVisibility")));
            text.Foreground = Resource<Brush>("SystemFillColorCriticalBrush");
            return text;
        }

        private Grid CreateSelectedDeviceGrid()
        {
            var grid = new Grid();
            // Elements placed inside this grid inherit SelectedDevice as their data context, so
            // their plain bindings resolve against the device object.
            grid.SetBinding(FrameworkElement.DataContextProperty, FromViewModel("SelectedDevice"));
            return grid;
        }

        private TextBlock CreateNoRdmTitle()
        {
            var text = new TextBlock { Style = Resource<Style>("SectionTitle") };
            text.SetBinding(UIElement.VisibilityProperty, Visible("HasNoRdm"));
            return text;
        }

        private TextBlock CreatePortText()
        {
            var text = new TextBlock();
            Grid.SetColumn(text, 1);
            // Column 1 only takes effect once the text is a child of a Grid.
            text.SetBinding(TextBlock.TextProperty, new Binding { Path = new PropertyPath("SelectedPortText") });
            text.Foreground = Resource<Brush>("AccentTextFillColorPrimaryBrush");
            text.SetBinding(UIElement.VisibilityProperty, Visible("HasSeveralPorts"));
            return text;
        }

        private TextBlock CreateSectionTitle()
            => new TextBlock { Style = Resource<Style>("SectionTitle") };

        private NumberBox CreateFromChannelBox()
        {
            var box = new NumberBox();
            Grid.SetColumn(box, 1);
            box.Style = Resource<Style>("CompactNumber");
            // TwoWay makes an edit in the box write back into FromChannel on the data context, not
            // only display it.
            box.SetBinding(NumberBox.ValueProperty, new Binding { Path = new PropertyPath("FromChannel"), Mode = BindingMode.TwoWay });
            return box;
        }

        private NumberBox CreateToChannelBox()
        {
            var box = new NumberBox();
            Grid.SetColumn(box, 3);
            box.Style = Resource<Style>("CompactNumber");
            // Same as the from box but for ToChannel, placed in column 3.
            box.SetBinding(NumberBox.ValueProperty, new Binding { Path = new PropertyPath("ToChannel"), Mode = BindingMode.TwoWay });
            return box;
        }

        private NumberBox CreateSineLengthBox()
        {
            var box = new NumberBox();
            Grid.SetColumn(box, 1);
            box.Style = Resource<Style>("CompactNumber");
            box.SetBinding(NumberBox.ValueProperty, new Binding { Path = new PropertyPath("SineLength"), Mode = BindingMode.TwoWay });
            return box;
        }

        private Button CreateStartStopButton()
        {
            var button = new Button();
            // Caption and command both come from the data context, so one button shows whatever
            // text StartStopText gives while StartStopCommand handles the press.
            button.SetBinding(ContentControl.ContentProperty, new Binding { Path = new PropertyPath("StartStopText") });
            button.SetBinding(Button.CommandProperty, new Binding { Path = new PropertyPath("StartStopCommand") });
            button.Style = Resource<Style>("CompactButton");
            return button;
        }

        private Border CreateTestSendCard()
        {
            var card = new Border();
            Grid.SetColumn(card, 1);
            card.Style = Resource<Style>("CardStyle");
            card.SetBinding(FrameworkElement.DataContextProperty, new Binding { Path = new PropertyPath("TestSend") });
            // The card's own DataContext is TestSend, and a binding on an element resolves against
            // that element's DataContext, so IsPaneOpen is read from the TestSend object.
            card.SetBinding(UIElement.VisibilityProperty, Visible("IsPaneOpen"));
            return card;
        }

        private Grid CreateDeviceDetailsGrid()
        {
            var grid = new Grid();
            Grid.SetRow(grid, 1);
            // Same device context as the selected-device grid, but placed in row 1 of its parent.
            grid.SetBinding(FrameworkElement.DataContextProperty, FromViewModel("SelectedDevice"));
            return grid;
        }

        private Grid CreateSelectionGrid()
        {
            var grid = new Grid();
            Grid.SetRow(grid, 1);
            // HasSelection is read through the view model, so this grid's visibility does not
            // depend on any data context it inherits.
            grid.SetBinding(UIElement.VisibilityProperty, FromViewModel("HasSelection", Resource<IValueConverter>("BoolToVisibility")));
            return grid;
        }

        private void ApplyPageBackground()
        {
            // If the key holds something other than a Brush, the as cast in Resource returns null
            // and the background is cleared.
            Background = Resource<Brush>("ApplicationPageBackgroundThemeBrush");
        }
    }
}
