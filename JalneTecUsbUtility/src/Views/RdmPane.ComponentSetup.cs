/*
 * Builds the RDM pane's resources and elements: three local styles layered on shared ones, and the
 * buttons, labels, list, card and scroll viewer of the fixture view. Each Get method creates a
 * Style and adds its own setters. It then passes the style through XamlApply, whose handler stores
 * it on the pane and sets BasedOn before the style is returned. Each Configure method records its
 * element in a pane field and places it in a grid cell. It binds commands, text, enabled state and
 * visibility to data-context properties, applies keyed style resources, and ends with SetBaseUri
 * followed by CreationComplete. The detail card rebinds its DataContext to SelectedFixture, so
 * descendants that inherit it resolve their binding paths against that fixture.
 */
namespace JalneTec.UsbUtility.Views {
    public sealed partial class RdmPane : global::Microsoft.UI.Xaml.Controls.UserControl {
        /// <summary>
        /// Base URI string passed to SetBaseUri for every element configured in this file, in both
        /// LayoutSetup and ComponentSetup, and for the pane itself in CompleteRoot.
        /// </summary>
        private const string AppBaseUri = "ms-appx:///JalneTecUsbUtility/";
        /// <summary>
        /// Each field is filled when its Apply or Configure method runs and stays null until then.
        /// All are typed as DependencyObject, so code reading them must cast to the concrete Style
        /// or control type it expects.
        /// </summary>
        private global::Microsoft.UI.Xaml.DependencyObject _rdmCardStyle, _rdmFieldLabel, _rdmButton, _discoverButton, _portWarning, _fixtureList, _refreshButton, _modelLabel, _labelTextBox, _setLabelButton, _addressLabel, _setAddressButton, _personalityLabel, _setPersonalityButton, _sensorsTitle, _refreshSensorsButton, _sensorsText, _detailCard;

        private sealed partial class LayoutSetup
        {
            /// <summary>
            /// Puts the scroll viewer in grid column 1 and shows its vertical scroll bar only when
            /// the content is taller than the viewport. Its Visibility is tied to HasSelection, so
            /// the whole detail area follows the data context's selection state.
            /// </summary>
            internal void ConfigureDetailScrollViewer(global::Microsoft.UI.Xaml.Controls.ScrollViewer __p1)
            {
				global::Microsoft.UI.Xaml.Controls.Grid.SetColumn((global::Microsoft.UI.Xaml.FrameworkElement)__p1, 1);
				global::Microsoft.UI.Xaml.Controls.ScrollViewer.SetVerticalScrollBarVisibility((global::Microsoft.UI.Xaml.DependencyObject)__p1, global::Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Auto);
				// The converter is fetched by the key BoolToVisibility at configure time. The
				// binding sets no Mode, so it uses the default one-way flow from HasSelection into
				// Visibility.
				global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding((global::Microsoft.UI.Xaml.DependencyObject)__p1, global::Microsoft.UI.Xaml.UIElement.VisibilityProperty, new global::Microsoft.UI.Xaml.Data.Binding(){Path = (global::Microsoft.UI.Xaml.PropertyPath)"HasSelection", Converter = (global::Microsoft.UI.Xaml.Data.IValueConverter)global::Uno.UI.ResourceResolverSingleton.Instance.ResolveResourceStatic((object)"BoolToVisibility", typeof(global::Microsoft.UI.Xaml.Data.IValueConverter), GlobalStaticResources.__ParseContext_)});
				// The order here matches every Configure method in this file: base URI first, then
				// CreationComplete as the last call on the element.
				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, AppBaseUri);
				((global::Microsoft.UI.Xaml.FrameworkElement)__p1).CreationComplete();
            }
            /// <summary>
            /// Rows count from 0, so row 2 places the bottom grid in the third row of its parent
            /// grid.
            /// </summary>
            internal void ConfigureBottomGrid(global::Microsoft.UI.Xaml.Controls.Grid __p1)
            {
                global::Microsoft.UI.Xaml.Controls.Grid.SetRow((global::Microsoft.UI.Xaml.FrameworkElement)__p1, 2);
				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, AppBaseUri);
				((global::Microsoft.UI.Xaml.FrameworkElement)__p1).CreationComplete();
            }
            /// <summary>
            /// The root grid gets no row or column placement, only the base URI and the completion
            /// call.
            /// </summary>
            internal void ConfigureRootGrid(global::Microsoft.UI.Xaml.Controls.Grid __p1)
            {
                global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, AppBaseUri);
				((global::Microsoft.UI.Xaml.FrameworkElement)__p1).CreationComplete();
            }
            /// <summary>
            /// Sets 13 as the pane's font size. This method neither sets a base URI nor calls
            /// CreationComplete; CompleteRoot does both for the same control.
            /// </summary>
            internal void ApplyRootFontSize(global::Microsoft.UI.Xaml.Controls.UserControl __p1)
            {
                ((global::Microsoft.UI.Xaml.Controls.Control)__p1).FontSize = 13d;
            }
            /// <summary>
            /// Finishes the pane itself with the same base-URI-then-CreationComplete order used for
            /// its child elements.
            /// </summary>
            internal void CompleteRoot(global::Microsoft.UI.Xaml.Controls.UserControl __p1)
            {
                global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, AppBaseUri);
				((global::Microsoft.UI.Xaml.FrameworkElement)__p1).CreationComplete();
            }
        }
        
        /// <summary>
        /// Holds the resource and element setup for the pane. Owner points back to the owning
        /// RdmPane, and each method stores its element in its own field on that
        /// pane.
        /// </summary>
        private sealed class ComponentSetup
        {
            /// <summary>
            /// Must be assigned before any Apply or Configure method runs. Each of them writes into
            /// a field of Owner and would throw NullReferenceException while Owner is null.
            /// </summary>
            public RdmPane Owner;
            /// <summary>
            /// Created on first use by GetRdmCardStyle through the ?? assignment and reused on
            /// later calls, so repeated lookups of the resource don't allocate a new delegate each
            /// time.
            /// </summary>
            public RdmPaneXamlApplyExtensions.StyleApplyHandler CardStyleHandler;
            /// <summary>
            /// Same lazy pattern, filled by GetRdmFieldLabel.
            /// </summary>
            public RdmPaneXamlApplyExtensions.StyleApplyHandler FieldLabelStyleHandler;
            /// <summary>
            /// Same lazy pattern, filled by GetRdmButton.
            /// </summary>
            public RdmPaneXamlApplyExtensions.StyleApplyHandler ButtonStyleHandler;
            
            internal object GetRdmCardStyle(object resourceOwner)
            {
                // Targets Border, so only elements of type Border can take this style;
                // ConfigureDetailCard applies the key RdmCardStyle to a Border.
                var component = new global::Microsoft.UI.Xaml.Style() { TargetType = typeof(global::Microsoft.UI.Xaml.Controls.Border) };
                // The two-argument Thickness is horizontal then vertical, so Thickness(12, 10)
                // gives 12 on the left and right and 10 on the top and bottom.
                component.Setters.Add(GlobalStaticResources.__PreserveProperties(new global::Microsoft.UI.Xaml.Setter(){Property = global::Microsoft.UI.Xaml.Controls.Border.PaddingProperty, Value = new global::Microsoft.UI.Xaml.Thickness(12d, 10d)}));
                // XamlApply runs ApplyRdmCardStyle synchronously on this same style object before
                // returning it. When this method returns, Owner._rdmCardStyle already holds the
                // style and BasedOn already points at CardStyle. The padding setter is added first
                // and the base style is set second.
                return GlobalStaticResources.__PreserveProperties(RdmPaneXamlApplyExtensions.XamlApply(component, CardStyleHandler ?? (CardStyleHandler = new RdmPaneXamlApplyExtensions.StyleApplyHandler(ApplyRdmCardStyle))));
            }
            
            /// <summary>
            /// Keeps the style in _rdmCardStyle and bases it on the shared CardStyle. Setters added
            /// above apply on top of CardStyle, so the padding here wins over any padding CardStyle
            /// sets.
            /// </summary>
            internal void ApplyRdmCardStyle(global::Microsoft.UI.Xaml.Style __p1)
            {
                Owner._rdmCardStyle = __p1;
                __p1.BasedOn = (global::Microsoft.UI.Xaml.Style)global::Uno.UI.ResourceResolverSingleton.Instance.ResolveResourceStatic((object)"CardStyle", typeof(global::Microsoft.UI.Xaml.Style), GlobalStaticResources.__ParseContext_);
            }
            
            internal object GetRdmFieldLabel(object resourceOwner)
            {
                // TextBlock style whose two setters are layered over the shared FieldLabel style
                // by ApplyRdmFieldLabel.
                var component = new global::Microsoft.UI.Xaml.Style() { TargetType = typeof(global::Microsoft.UI.Xaml.Controls.TextBlock) };
                // Thickness(0) zeroes all four sides, so any margin FieldLabel sets is replaced on
                // elements that use this style.
                component.Setters.Add(GlobalStaticResources.__PreserveProperties(new global::Microsoft.UI.Xaml.Setter(){Property = global::Microsoft.UI.Xaml.FrameworkElement.MarginProperty, Value = new global::Microsoft.UI.Xaml.Thickness(0d)}));
                // Centres each label vertically within its grid cell.
                component.Setters.Add(GlobalStaticResources.__PreserveProperties(new global::Microsoft.UI.Xaml.Setter(){Property = global::Microsoft.UI.Xaml.FrameworkElement.VerticalAlignmentProperty, Value = global::Microsoft.UI.Xaml.VerticalAlignment.Center}));
                // Same sequence as GetRdmCardStyle: the handler is created once, runs before the
                // return, and stores the style in Owner._rdmFieldLabel.
                return GlobalStaticResources.__PreserveProperties(RdmPaneXamlApplyExtensions.XamlApply(component, FieldLabelStyleHandler ?? (FieldLabelStyleHandler = new RdmPaneXamlApplyExtensions.StyleApplyHandler(ApplyRdmFieldLabel))));
            }
            
            /// <summary>
            /// Layers the label style on FieldLabel. The Margin and VerticalAlignment setters here
            /// take precedence over any values FieldLabel gives those two properties.
            /// </summary>
            internal void ApplyRdmFieldLabel(global::Microsoft.UI.Xaml.Style __p1)
            {
                Owner._rdmFieldLabel = __p1;
                __p1.BasedOn = (global::Microsoft.UI.Xaml.Style)global::Uno.UI.ResourceResolverSingleton.Instance.ResolveResourceStatic((object)"FieldLabel", typeof(global::Microsoft.UI.Xaml.Style), GlobalStaticResources.__ParseContext_);
            }
            
            internal object GetRdmButton(object resourceOwner)
            {
                // Button style whose single setter is layered over CompactButton by
                // ApplyRdmButton.
                var component = new global::Microsoft.UI.Xaml.Style() { TargetType = typeof(global::Microsoft.UI.Xaml.Controls.Button) };
                component.Setters.Add(GlobalStaticResources.__PreserveProperties(new global::Microsoft.UI.Xaml.Setter(){Property = global::Microsoft.UI.Xaml.FrameworkElement.VerticalAlignmentProperty, Value = global::Microsoft.UI.Xaml.VerticalAlignment.Center}));
                // Same sequence as the other Get methods; ButtonStyleHandler is created on the
                // first call only.
                return GlobalStaticResources.__PreserveProperties(RdmPaneXamlApplyExtensions.XamlApply(component, ButtonStyleHandler ?? (ButtonStyleHandler = new RdmPaneXamlApplyExtensions.StyleApplyHandler(ApplyRdmButton))));
            }
            
            /// <summary>
            /// Stores the style in Owner._rdmButton and bases it on CompactButton. The resulting
            /// style keeps every CompactButton setter and adds only vertical centering, unless
            /// CompactButton sets VerticalAlignment itself, in which case the Center value here
            /// takes precedence.
            /// </summary>
            internal void ApplyRdmButton(global::Microsoft.UI.Xaml.Style __p1)
            {
                Owner._rdmButton = __p1;
                __p1.BasedOn = (global::Microsoft.UI.Xaml.Style)global::Uno.UI.ResourceResolverSingleton.Instance.ResolveResourceStatic((object)"CompactButton", typeof(global::Microsoft.UI.Xaml.Style), GlobalStaticResources.__ParseContext_);
            }
            
            /// <summary>
            /// Binds Command to DiscoverCommand on the current data context. No IsEnabled binding
            /// is set, so the button's enabled state comes from the command's CanExecute.
            /// </summary>
            internal void ConfigureDiscoverButton(global::Microsoft.UI.Xaml.Controls.Button __p1)
            {
                Owner._discoverButton = __p1;
                global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding((global::Microsoft.UI.Xaml.DependencyObject)__p1, global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase.CommandProperty, new global::Microsoft.UI.Xaml.Data.Binding(){Path = (global::Microsoft.UI.Xaml.PropertyPath)"DiscoverCommand"});
				// Style is applied by the key RdmButton. Six buttons in this file use that key:
				// discover, refresh, set label, set address, set personality and refresh sensors.
				global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource((global::Microsoft.UI.Xaml.DependencyObject)__p1, global::Microsoft.UI.Xaml.FrameworkElement.StyleProperty, (object)"RdmButton", false, false, GlobalStaticResources.__ParseContext_);
				global::Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip((global::Microsoft.UI.Xaml.DependencyObject)__p1, (object)"Find the RDM fixtures on this port (they are unmuted again when it is done)");
				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, AppBaseUri);
				((global::Microsoft.UI.Xaml.FrameworkElement)__p1).CreationComplete();
            }
            
            /// <summary>
            /// The warning text comes from PortText, and its visibility follows CannotUsePort
            /// through the BoolToVisibility converter, so the text only shows when that property
            /// drives it visible.
            /// </summary>
            internal void ConfigurePortWarning(global::Microsoft.UI.Xaml.Controls.TextBlock __p1)
            {
                Owner._portWarning = __p1;
                global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding((global::Microsoft.UI.Xaml.DependencyObject)__p1, global::Microsoft.UI.Xaml.Controls.TextBlock.TextProperty, new global::Microsoft.UI.Xaml.Data.Binding(){Path = (global::Microsoft.UI.Xaml.PropertyPath)"PortText"});
				// Foreground is taken from the SystemFillColorCriticalBrush resource rather than a
				// fixed colour.
				global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource((global::Microsoft.UI.Xaml.DependencyObject)__p1, global::Microsoft.UI.Xaml.Controls.TextBlock.ForegroundProperty, (object)"SystemFillColorCriticalBrush", true, false, GlobalStaticResources.__ParseContext_);
				global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding((global::Microsoft.UI.Xaml.DependencyObject)__p1, global::Microsoft.UI.Xaml.UIElement.VisibilityProperty, new global::Microsoft.UI.Xaml.Data.Binding(){Path = (global::Microsoft.UI.Xaml.PropertyPath)"CannotUsePort", Converter = (global::Microsoft.UI.Xaml.Data.IValueConverter)global::Uno.UI.ResourceResolverSingleton.Instance.ResolveResourceStatic((object)"BoolToVisibility", typeof(global::Microsoft.UI.Xaml.Data.IValueConverter), GlobalStaticResources.__ParseContext_)});
				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, AppBaseUri);
				((global::Microsoft.UI.Xaml.FrameworkElement)__p1).CreationComplete();
            }
            
            /// <summary>
            /// ItemsSource follows Fixtures. SelectedItem is bound TwoWay to SelectedFixture
            /// through the PassThrough converter, so a user's pick writes back to the data context
            /// and a change of SelectedFixture moves the list's selection.
            /// </summary>
            internal void ConfigureFixtureList(global::Microsoft.UI.Xaml.Controls.ListView __p1)
            {
                Owner._fixtureList = __p1;
                global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding((global::Microsoft.UI.Xaml.DependencyObject)__p1, global::Microsoft.UI.Xaml.Controls.ItemsControl.ItemsSourceProperty, new global::Microsoft.UI.Xaml.Data.Binding(){Path = (global::Microsoft.UI.Xaml.PropertyPath)"Fixtures"});
				global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding((global::Microsoft.UI.Xaml.DependencyObject)__p1, global::Microsoft.UI.Xaml.Controls.Primitives.Selector.SelectedItemProperty, new global::Microsoft.UI.Xaml.Data.Binding(){Path = (global::Microsoft.UI.Xaml.PropertyPath)"SelectedFixture", Mode = global::Microsoft.UI.Xaml.Data.BindingMode.TwoWay, Converter = (global::Microsoft.UI.Xaml.Data.IValueConverter)global::Uno.UI.ResourceResolverSingleton.Instance.ResolveResourceStatic((object)"PassThrough", typeof(global::Microsoft.UI.Xaml.Data.IValueConverter), GlobalStaticResources.__ParseContext_)});
				// Border brush comes from the CardStrokeColorDefaultBrush resource.
				global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource((global::Microsoft.UI.Xaml.DependencyObject)__p1, global::Microsoft.UI.Xaml.Controls.Control.BorderBrushProperty, (object)"CardStrokeColorDefaultBrush", true, false, GlobalStaticResources.__ParseContext_);
				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, AppBaseUri);
				((global::Microsoft.UI.Xaml.FrameworkElement)__p1).CreationComplete();
            }
            
            /// <summary>
            /// Bound to RefreshCommand; as with the discover button, its enabled state comes only
            /// from the command's CanExecute.
            /// </summary>
            internal void ConfigureRefreshButton(global::Microsoft.UI.Xaml.Controls.Button __p1)
            {
                Owner._refreshButton = __p1;
                global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding((global::Microsoft.UI.Xaml.DependencyObject)__p1, global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase.CommandProperty, new global::Microsoft.UI.Xaml.Data.Binding(){Path = (global::Microsoft.UI.Xaml.PropertyPath)"RefreshCommand"});
				global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource((global::Microsoft.UI.Xaml.DependencyObject)__p1, global::Microsoft.UI.Xaml.FrameworkElement.StyleProperty, (object)"RdmButton", false, false, GlobalStaticResources.__ParseContext_);
				global::Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip((global::Microsoft.UI.Xaml.DependencyObject)__p1, (object)"Read everything from the fixture again");
				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, AppBaseUri);
				((global::Microsoft.UI.Xaml.FrameworkElement)__p1).CreationComplete();
            }
            
            /// <summary>
            /// No SetRow or SetColumn call, so this label sits at the attached-property defaults:
            /// row 0, column 0.
            /// </summary>
            internal void ConfigureModelLabel(global::Microsoft.UI.Xaml.Controls.TextBlock __p1)
            {
                Owner._modelLabel = __p1;
                global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource((global::Microsoft.UI.Xaml.DependencyObject)__p1, global::Microsoft.UI.Xaml.FrameworkElement.StyleProperty, (object)"RdmFieldLabel", false, false, GlobalStaticResources.__ParseContext_);
				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, AppBaseUri);
				((global::Microsoft.UI.Xaml.FrameworkElement)__p1).CreationComplete();
            }
            
            /// <summary>
            /// Column 1 of row 0, between the model label and the set-label button. Text is bound
            /// TwoWay to EditLabel, so edits flow back to the data context.
            /// </summary>
            internal void ConfigureLabelTextBox(global::Microsoft.UI.Xaml.Controls.TextBox __p1)
            {
                Owner._labelTextBox = __p1;
                global::Microsoft.UI.Xaml.Controls.Grid.SetColumn((global::Microsoft.UI.Xaml.FrameworkElement)__p1, 1);
				global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding((global::Microsoft.UI.Xaml.DependencyObject)__p1, global::Microsoft.UI.Xaml.Controls.TextBox.TextProperty, new global::Microsoft.UI.Xaml.Data.Binding(){Path = (global::Microsoft.UI.Xaml.PropertyPath)"EditLabel", Mode = global::Microsoft.UI.Xaml.Data.BindingMode.TwoWay});
				global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource((global::Microsoft.UI.Xaml.DependencyObject)__p1, global::Microsoft.UI.Xaml.FrameworkElement.StyleProperty, (object)"CompactTextBox", false, false, GlobalStaticResources.__ParseContext_);
				// CanSetLabel drives both this text box and the set-label button, so editing a
				// label and committing it are enabled or disabled together.
				global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding((global::Microsoft.UI.Xaml.DependencyObject)__p1, global::Microsoft.UI.Xaml.Controls.Control.IsEnabledProperty, new global::Microsoft.UI.Xaml.Data.Binding(){Path = (global::Microsoft.UI.Xaml.PropertyPath)"CanSetLabel"});
				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, AppBaseUri);
				((global::Microsoft.UI.Xaml.FrameworkElement)__p1).CreationComplete();
            }
            
            /// <summary>
            /// Column 2 of row 0. Both its Command and IsEnabled are bound, so it is enabled only
            /// when CanSetLabel allows it.
            /// </summary>
            internal void ConfigureSetLabelButton(global::Microsoft.UI.Xaml.Controls.Button __p1)
            {
                Owner._setLabelButton = __p1;
                global::Microsoft.UI.Xaml.Controls.Grid.SetColumn((global::Microsoft.UI.Xaml.FrameworkElement)__p1, 2);
				global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding((global::Microsoft.UI.Xaml.DependencyObject)__p1, global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase.CommandProperty, new global::Microsoft.UI.Xaml.Data.Binding(){Path = (global::Microsoft.UI.Xaml.PropertyPath)"SetLabelCommand"});
				global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource((global::Microsoft.UI.Xaml.DependencyObject)__p1, global::Microsoft.UI.Xaml.FrameworkElement.StyleProperty, (object)"RdmButton", false, false, GlobalStaticResources.__ParseContext_);
				global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding((global::Microsoft.UI.Xaml.DependencyObject)__p1, global::Microsoft.UI.Xaml.Controls.Control.IsEnabledProperty, new global::Microsoft.UI.Xaml.Data.Binding(){Path = (global::Microsoft.UI.Xaml.PropertyPath)"CanSetLabel"});
				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, AppBaseUri);
				((global::Microsoft.UI.Xaml.FrameworkElement)__p1).CreationComplete();
            }
            
            /// <summary>
            /// Row 1, column 0: the address row's label, styled like the model label through
            /// RdmFieldLabel.
            /// </summary>
            internal void ConfigureAddressLabel(global::Microsoft.UI.Xaml.Controls.TextBlock __p1)
            {
                Owner._addressLabel = __p1;
                global::Microsoft.UI.Xaml.Controls.Grid.SetRow((global::Microsoft.UI.Xaml.FrameworkElement)__p1, 1);
				global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource((global::Microsoft.UI.Xaml.DependencyObject)__p1, global::Microsoft.UI.Xaml.FrameworkElement.StyleProperty, (object)"RdmFieldLabel", false, false, GlobalStaticResources.__ParseContext_);
				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, AppBaseUri);
				((global::Microsoft.UI.Xaml.FrameworkElement)__p1).CreationComplete();
            }
            
            /// <summary>
            /// Row 1, column 2, matching the set-label button one row above. The three rows of this
            /// form are model and label at 0, address at 1 and personality at 2, with labels in
            /// column 0 and buttons in column 2.
            /// </summary>
            internal void ConfigureSetAddressButton(global::Microsoft.UI.Xaml.Controls.Button __p1)
            {
                Owner._setAddressButton = __p1;
                global::Microsoft.UI.Xaml.Controls.Grid.SetRow((global::Microsoft.UI.Xaml.FrameworkElement)__p1, 1);
				global::Microsoft.UI.Xaml.Controls.Grid.SetColumn((global::Microsoft.UI.Xaml.FrameworkElement)__p1, 2);
				global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding((global::Microsoft.UI.Xaml.DependencyObject)__p1, global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase.CommandProperty, new global::Microsoft.UI.Xaml.Data.Binding(){Path = (global::Microsoft.UI.Xaml.PropertyPath)"SetAddressCommand"});
				global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource((global::Microsoft.UI.Xaml.DependencyObject)__p1, global::Microsoft.UI.Xaml.FrameworkElement.StyleProperty, (object)"RdmButton", false, false, GlobalStaticResources.__ParseContext_);
				// CanSetAddress gates the button, so it can be disabled while SetAddressCommand is
				// still bound.
				global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding((global::Microsoft.UI.Xaml.DependencyObject)__p1, global::Microsoft.UI.Xaml.Controls.Control.IsEnabledProperty, new global::Microsoft.UI.Xaml.Data.Binding(){Path = (global::Microsoft.UI.Xaml.PropertyPath)"CanSetAddress"});
				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, AppBaseUri);
				((global::Microsoft.UI.Xaml.FrameworkElement)__p1).CreationComplete();
            }
            
            /// <summary>
            /// Row 2, column 0: the personality row's label.
            /// </summary>
            internal void ConfigurePersonalityLabel(global::Microsoft.UI.Xaml.Controls.TextBlock __p1)
            {
                Owner._personalityLabel = __p1;
                global::Microsoft.UI.Xaml.Controls.Grid.SetRow((global::Microsoft.UI.Xaml.FrameworkElement)__p1, 2);
				global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource((global::Microsoft.UI.Xaml.DependencyObject)__p1, global::Microsoft.UI.Xaml.FrameworkElement.StyleProperty, (object)"RdmFieldLabel", false, false, GlobalStaticResources.__ParseContext_);
				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, AppBaseUri);
				((global::Microsoft.UI.Xaml.FrameworkElement)__p1).CreationComplete();
            }
            
            /// <summary>
            /// Row 2, column 2. Its enabled state follows CanSetPersonality, mirroring the label
            /// and address buttons above.
            /// </summary>
            internal void ConfigureSetPersonalityButton(global::Microsoft.UI.Xaml.Controls.Button __p1)
            {
                Owner._setPersonalityButton = __p1;
                global::Microsoft.UI.Xaml.Controls.Grid.SetRow((global::Microsoft.UI.Xaml.FrameworkElement)__p1, 2);
				global::Microsoft.UI.Xaml.Controls.Grid.SetColumn((global::Microsoft.UI.Xaml.FrameworkElement)__p1, 2);
				global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding((global::Microsoft.UI.Xaml.DependencyObject)__p1, global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase.CommandProperty, new global::Microsoft.UI.Xaml.Data.Binding(){Path = (global::Microsoft.UI.Xaml.PropertyPath)"SetPersonalityCommand"});
				global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource((global::Microsoft.UI.Xaml.DependencyObject)__p1, global::Microsoft.UI.Xaml.FrameworkElement.StyleProperty, (object)"RdmButton", false, false, GlobalStaticResources.__ParseContext_);
				global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding((global::Microsoft.UI.Xaml.DependencyObject)__p1, global::Microsoft.UI.Xaml.Controls.Control.IsEnabledProperty, new global::Microsoft.UI.Xaml.Data.Binding(){Path = (global::Microsoft.UI.Xaml.PropertyPath)"CanSetPersonality"});
				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, AppBaseUri);
				((global::Microsoft.UI.Xaml.FrameworkElement)__p1).CreationComplete();
            }
            
            /// <summary>
            /// Uses the shared SubTitle style by key rather than a style built in this file.
            /// </summary>
            internal void ConfigureSensorsTitle(global::Microsoft.UI.Xaml.Controls.TextBlock __p1)
            {
                Owner._sensorsTitle = __p1;
                global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource((global::Microsoft.UI.Xaml.DependencyObject)__p1, global::Microsoft.UI.Xaml.FrameworkElement.StyleProperty, (object)"SubTitle", false, false, GlobalStaticResources.__ParseContext_);
				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, AppBaseUri);
				((global::Microsoft.UI.Xaml.FrameworkElement)__p1).CreationComplete();
            }
            
            /// <summary>
            /// Bound to RefreshSensorsCommand with the RdmButton style. No IsEnabled binding is
            /// set, so its enabled state comes only from the command.
            /// </summary>
            internal void ConfigureRefreshSensorsButton(global::Microsoft.UI.Xaml.Controls.Button __p1)
            {
                Owner._refreshSensorsButton = __p1;
                global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding((global::Microsoft.UI.Xaml.DependencyObject)__p1, global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase.CommandProperty, new global::Microsoft.UI.Xaml.Data.Binding(){Path = (global::Microsoft.UI.Xaml.PropertyPath)"RefreshSensorsCommand"});
				global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource((global::Microsoft.UI.Xaml.DependencyObject)__p1, global::Microsoft.UI.Xaml.FrameworkElement.StyleProperty, (object)"RdmButton", false, false, GlobalStaticResources.__ParseContext_);
				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, AppBaseUri);
				((global::Microsoft.UI.Xaml.FrameworkElement)__p1).CreationComplete();
            }
            
            /// <summary>
            /// Gets the same SubTitle style as the sensors title. No Text binding is set here.
            /// </summary>
            internal void ConfigureSensorsText(global::Microsoft.UI.Xaml.Controls.TextBlock __p1)
            {
                Owner._sensorsText = __p1;
                global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource((global::Microsoft.UI.Xaml.DependencyObject)__p1, global::Microsoft.UI.Xaml.FrameworkElement.StyleProperty, (object)"SubTitle", false, false, GlobalStaticResources.__ParseContext_);
				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, AppBaseUri);
				((global::Microsoft.UI.Xaml.FrameworkElement)__p1).CreationComplete();
            }
            
            /// <summary>
            /// Styled with RdmCardStyle, the Border style built by GetRdmCardStyle.
            /// </summary>
            internal void ConfigureDetailCard(global::Microsoft.UI.Xaml.Controls.Border __p1)
            {
                Owner._detailCard = __p1;
                global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource((global::Microsoft.UI.Xaml.DependencyObject)__p1, global::Microsoft.UI.Xaml.FrameworkElement.StyleProperty, (object)"RdmCardStyle", false, false, GlobalStaticResources.__ParseContext_);
				// DataContext is rebound to SelectedFixture, so inherited bindings below this card
				// use the selected fixture as their source. When SelectedFixture is null, those
				// bindings have no source object.
				global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding((global::Microsoft.UI.Xaml.DependencyObject)__p1, global::Microsoft.UI.Xaml.FrameworkElement.DataContextProperty, new global::Microsoft.UI.Xaml.Data.Binding(){Path = (global::Microsoft.UI.Xaml.PropertyPath)"SelectedFixture"});
				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, AppBaseUri);
				((global::Microsoft.UI.Xaml.FrameworkElement)__p1).CreationComplete();
            }
        }
        
        /// <summary>
        /// Defines the contract for the Bindings class for RdmPane.
        /// </summary>
        private interface IRdmPaneBindings
        {
            void Initialize();
            void Update();
            void UpdateResources();
            void StopTracking();
            void NotifyXLoad(string name);
        }
    }

    internal static class RdmPaneXamlApplyExtensions
    {
        /// <summary>
        /// Receives the style being built. The handlers in this file change it in place and return
        /// nothing.
        /// </summary>
        public delegate void StyleApplyHandler(global::Microsoft.UI.Xaml.Style instance);

        /// <summary>
        /// Lets a Style be configured inside a single expression: the handler runs first, then the
        /// same instance is returned unchanged in identity.
        /// </summary>
        public static global::Microsoft.UI.Xaml.Style XamlApply(this global::Microsoft.UI.Xaml.Style instance, StyleApplyHandler handler)
        {
            // Invoking a null delegate throws NullReferenceException. The Get methods above always
            // pass a handler, either a cached one or one created just before the call.
            handler(instance);
            return instance;
        }
    }
}
