/*
 * Keeps a window of controls and a MultiSourceViewModel in step in both directions. View-model
 * PropertyChanged events push the toggle state, combobox selections and border colours into the
 * controls, and control events write chosen IDs and values back. Each combobox sync raises a
 * suppress flag while it assigns SelectedItem, and both directions compare before writing, so a
 * change never echoes back as a second update. Numeric inputs get wheel handlers whose steps
 * depend on the modifier keys and are clamped to each control's range. Reset buttons put single
 * controls back to fixed values, and border colours are shown as RGB previews built from the view
 * model's hue, saturation and brightness, replaceable through a colour picker dialog.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Media;
using System;
using PelbeVel.Controls;

namespace PelbeVel
{
    public partial class MultiSourceWindowDeck : Window
    {
        /// <summary>
        /// Set only by the constructor that takes a bridge, and null when the window is built with
        /// the parameterless constructor. The bridge is handed the view model once so it can
        /// register its commands.
        /// </summary>
        private readonly GoStreamCommandBridge _commandBridge;
        private readonly MultiSourceViewModel _viewModel;
        /// <summary>
        /// Each flag is true only while the matching Frissit...Valasztast method assigns
        /// SelectedItem. It tells that combobox's SelectionChanged handler to ignore the change the
        /// code caused instead of writing it back to the view model.
        /// </summary>
        private bool _suppressGraphicInputComboboxEvent;
        private bool _suppressLayoutComboboxEvent;
        private bool _suppressWin1ComboboxEvent;
        private bool _suppressWin2ComboboxEvent;

        /// <summary>
        /// Exposes the same instance that is used as DataContext, so outside code and the XAML read
        /// and change one shared state.
        /// </summary>
        public MultiSourceViewModel ViewModel => _viewModel;

        public MultiSourceWindowDeck()
        {
            // Must run first, because the named controls used below exist only after it.
            InitializeComponent();

            _viewModel = new MultiSourceViewModel();
            DataContext = _viewModel;

            // Subscribed before any control handler is attached. From here on every view-model
            // change, whether from the bridge or from these controls, goes through
            // OnViewModelPropertyChanged.
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;

            // Initialize controls after InitializeComponent
            graphicEnableToggle.IsChecked = _viewModel.IsGraphicEnabled;
            // The initial IsChecked is assigned before this handler is attached, so that first
            // assignment cannot write back into the view model.
            graphicEnableToggle.PropertyChanged += OnGraphicEnableTogglePropertyChanged;
            graphicInputCombobox.SelectionChanged += OnGraphicInputComboboxSelectionChanged;
            // The item list can change after startup. Re-matching the selection each time lets a
            // stored ID find its item once that item appears.
            _viewModel.AvailableGraphicInputs.CollectionChanged += (_, _) => FrissitGraphicInputComboboxValasztast();
            layoutCombobox.SelectionChanged += OnLayoutComboboxSelectionChanged;
            // The layout selection is matched once here. The graphic-input and window-source
            // comboboxes are matched only when their lists or selected IDs change.
            FrissitLayoutComboboxValasztast();
            win1Source.SelectionChanged += OnWin1SourceComboboxSelectionChanged;
            win2Source.SelectionChanged += OnWin2SourceComboboxSelectionChanged;
            // One window-source list feeds both windows, so any change to it re-matches both
            // comboboxes.
            _viewModel.AvailableWindowSources.CollectionChanged += (_, _) =>
            {
                FrissitWin1SourceComboboxValasztast();
                FrissitWin2SourceComboboxValasztast();
            };

            // Initialize border color preview
            UpdateBorderColorPreview(0);
            // Draws both previews from the view model's starting values, since
            // OnViewModelPropertyChanged redraws them only on later changes.
            UpdateBorderColorPreview(1);

            // Bind mouse wheel events for uniform controls
            BekotEgereGorgetesTort(yPossitionNumeric);
            // Only the Y position uses fractional wheel steps; every other numeric control below
            // steps in whole units.
            BekotEgereGorgetes(win1cropLeft);
            BekotEgereGorgetes(win1cropRight);
            BekotEgereGorgetes(win1cropTop);
            BekotEgereGorgetes(win1cropBottom);
            BekotEgereGorgetes(win1Width);
            BekotEgereGorgetes(win1Hue);
            BekotEgereGorgetes(win1Saturation);
            BekotEgereGorgetes(win1Brightness);
            BekotEgereGorgetes(win2cropLeft);
            BekotEgereGorgetes(win2cropRight);
            BekotEgereGorgetes(win2cropTop);
            BekotEgereGorgetes(win2cropBottom);
            BekotEgereGorgetes(win2Width);
            BekotEgereGorgetes(win2Hue);
            BekotEgereGorgetes(win2Saturation);
            BekotEgereGorgetes(win2Brightness);
        }

        /// <summary>
        /// Chains to the parameterless constructor, so the view model and all handlers already
        /// exist before the bridge receives the view model. With a null bridge, registration is
        /// skipped.
        /// </summary>
        public MultiSourceWindowDeck(GoStreamCommandBridge commandBridge) : this()
        {
            _commandBridge = commandBridge;
            
            if (_commandBridge != null)
            {
                _commandBridge.RegisterMultiSourceCommands(_viewModel);
            }
        }

        /// <summary>
        /// Routes each changed property to the one control it affects and returns at once. Property
        /// names not tested here cause no action in this handler.
        /// </summary>
        private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MultiSourceViewModel.IsGraphicEnabled))
            {
                // Comparing first avoids assigning IsChecked when the toggle already matches. The
                // toggle handler also compares, so a change stops after one round trip.
                if ((bool?)graphicEnableToggle.IsChecked != _viewModel.IsGraphicEnabled)
                    graphicEnableToggle.IsChecked = _viewModel.IsGraphicEnabled;
                return;
            }

            if (e.PropertyName == nameof(MultiSourceViewModel.SelectedGraphicInputId))
            {
                FrissitGraphicInputComboboxValasztast();
                return;
            }

            if (e.PropertyName == nameof(MultiSourceViewModel.SelectedLayoutStyleId))
            {
                FrissitLayoutComboboxValasztast();
                return;
            }

            if (e.PropertyName == nameof(MultiSourceViewModel.SelectedWin1SourceId))
            {
                FrissitWin1SourceComboboxValasztast();
                return;
            }

            if (e.PropertyName == nameof(MultiSourceViewModel.SelectedWin2SourceId))
            {
                FrissitWin2SourceComboboxValasztast();
                return;
            }

            // A change to any one of the three parts redraws the whole preview for that window.
            // Setting all three in a row therefore redraws it three times.
            if (e.PropertyName == nameof(MultiSourceViewModel.Win1BorderHue) ||
                e.PropertyName == nameof(MultiSourceViewModel.Win1BorderSaturation) ||
                e.PropertyName == nameof(MultiSourceViewModel.Win1BorderBrightness))
            {
                UpdateBorderColorPreview(0);
                return;
            }

            if (e.PropertyName == nameof(MultiSourceViewModel.Win2BorderHue) ||
                e.PropertyName == nameof(MultiSourceViewModel.Win2BorderSaturation) ||
                e.PropertyName == nameof(MultiSourceViewModel.Win2BorderBrightness))
            {
                UpdateBorderColorPreview(1);
                return;
            }
        }

        /// <summary>
        /// Finds the item whose Id equals SelectedGraphicInputId by a linear scan, taking the first
        /// match. If none matches, kivantElem stays null and the combobox is cleared. The reference
        /// check skips the write when that same item object is already selected.
        /// </summary>
        private void FrissitGraphicInputComboboxValasztast()
        {
            var kivantId = _viewModel.SelectedGraphicInputId;
            FillSourceItem? kivantElem = null;
            foreach (var elem in _viewModel.AvailableGraphicInputs)
            {
                if (elem.Id != kivantId) continue;
                kivantElem = elem;
                break;
            }

            if (!ReferenceEquals(graphicInputCombobox.SelectedItem, kivantElem))
            {
                _suppressGraphicInputComboboxEvent = true;
                // The finally clears the flag even if setting SelectedItem throws; otherwise every
                // later user pick would be ignored.
                try { graphicInputCombobox.SelectedItem = kivantElem; }
                finally { _suppressGraphicInputComboboxEvent = false; }
            }
        }

        /// <summary>
        /// Ignores selections the code itself made, and null selections such as the clear done when
        /// no item matches. Otherwise it writes the ID only if it differs, so the view model raises
        /// no needless change.
        /// </summary>
        private void OnGraphicInputComboboxSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (_suppressGraphicInputComboboxEvent) return;
            if (graphicInputCombobox.SelectedItem is not FillSourceItem elem) return;
            if (_viewModel.SelectedGraphicInputId != elem.Id)
                _viewModel.SelectedGraphicInputId = elem.Id;
        }

        /// <summary>
        /// Same matching as for graphic inputs, over AvailableLayoutStyles; an unknown
        /// SelectedLayoutStyleId clears the layout selection.
        /// </summary>
        private void FrissitLayoutComboboxValasztast()
        {
            var kivantId = _viewModel.SelectedLayoutStyleId;
            LayoutStyleItem? kivantElem = null;
            foreach (var elem in _viewModel.AvailableLayoutStyles)
            {
                if (elem.Id != kivantId) continue;
                kivantElem = elem;
                break;
            }

            if (!ReferenceEquals(layoutCombobox.SelectedItem, kivantElem))
            {
                _suppressLayoutComboboxEvent = true;
                try { layoutCombobox.SelectedItem = kivantElem; }
                finally { _suppressLayoutComboboxEvent = false; }
            }
        }

        /// <summary>
        /// Writes the user's chosen layout Id back, skipping programmatic syncs and empty
        /// selections.
        /// </summary>
        private void OnLayoutComboboxSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (_suppressLayoutComboboxEvent) return;
            if (layoutCombobox.SelectedItem is not LayoutStyleItem elem) return;
            if (_viewModel.SelectedLayoutStyleId != elem.Id)
                _viewModel.SelectedLayoutStyleId = elem.Id;
        }

        /// <summary>
        /// Window 1 and window 2 search the same AvailableWindowSources list but keep separate
        /// suppress flags, so syncing one combobox never hides a user change in the other.
        /// </summary>
        private void FrissitWin1SourceComboboxValasztast()
        {
            var kivantId = _viewModel.SelectedWin1SourceId;
            FillSourceItem? kivantElem = null;
            foreach (var elem in _viewModel.AvailableWindowSources)
            {
                if (elem.Id != kivantId) continue;
                kivantElem = elem;
                break;
            }

            if (!ReferenceEquals(win1Source.SelectedItem, kivantElem))
            {
                _suppressWin1ComboboxEvent = true;
                try { win1Source.SelectedItem = kivantElem; }
                finally { _suppressWin1ComboboxEvent = false; }
            }
        }

        private void FrissitWin2SourceComboboxValasztast()
        {
            var kivantId = _viewModel.SelectedWin2SourceId;
            FillSourceItem? kivantElem = null;
            foreach (var elem in _viewModel.AvailableWindowSources)
            {
                if (elem.Id != kivantId) continue;
                kivantElem = elem;
                break;
            }

            if (!ReferenceEquals(win2Source.SelectedItem, kivantElem))
            {
                _suppressWin2ComboboxEvent = true;
                try { win2Source.SelectedItem = kivantElem; }
                finally { _suppressWin2ComboboxEvent = false; }
            }
        }

        /// <summary>
        /// Window 1 counterpart of the graphic-input handler, writing SelectedWin1SourceId.
        /// </summary>
        private void OnWin1SourceComboboxSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (_suppressWin1ComboboxEvent) return;
            if (win1Source.SelectedItem is not FillSourceItem elem) return;
            if (_viewModel.SelectedWin1SourceId != elem.Id)
                _viewModel.SelectedWin1SourceId = elem.Id;
        }

        /// <summary>
        /// Window 2 counterpart, writing SelectedWin2SourceId.
        /// </summary>
        private void OnWin2SourceComboboxSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (_suppressWin2ComboboxEvent) return;
            if (win2Source.SelectedItem is not FillSourceItem elem) return;
            if (_viewModel.SelectedWin2SourceId != elem.Id)
                _viewModel.SelectedWin2SourceId = elem.Id;
        }

        /// <summary>
        /// Of all the toggle's property changes, only CustomToggle.IsCheckedProperty matters here,
        /// and a null or non-bool new value is ignored.
        /// </summary>
        private void OnGraphicEnableTogglePropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property != CustomToggle.IsCheckedProperty)
                return;

            if (e.NewValue is bool newValue && _viewModel.IsGraphicEnabled != newValue)
            {
                _viewModel.IsGraphicEnabled = newValue;
            }
        }


        /// <summary>
        /// Bind mouse wheel events for uniform numeric controls
        /// </summary>
        private void BekotEgereGorgetes(NumericUpDown numeric)
        {
            // A null control is skipped rather than causing an exception.
            if (numeric == null) return;

            // Registering for the tunnel phase lets this handler run before elements inside the
            // NumericUpDown get the wheel event. Marking it handled then keeps handlers that skip
            // handled events from applying a second change.
            numeric.AddHandler(InputElement.PointerWheelChangedEvent, OnNumericPointerWheelChanged, RoutingStrategies.Tunnel);
        }

        /// <summary>
        /// Bind mouse wheel events for the Y position numeric control (fractional steps)
        /// </summary>
        private void BekotEgereGorgetesTort(NumericUpDown numeric)
        {
            if (numeric == null) return;

            numeric.AddHandler(InputElement.PointerWheelChangedEvent, OnNumericPointerWheelChangedTort, RoutingStrategies.Tunnel);
        }

        /// <summary>
        /// Shift wins over Ctrl: Shift gives a step of 10, Ctrl alone 5, and neither 1. An empty
        /// value counts as 0. For example, with Maximum 100, a Shift wheel-up at 95 gives 105,
        /// which is clamped to 100.
        /// </summary>
        private void OnNumericPointerWheelChanged(object? sender, PointerWheelEventArgs e)
        {
            if (sender is not NumericUpDown num) return;

            bool ctrlDown = e.KeyModifiers.HasFlag(KeyModifiers.Control);
            decimal step = e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? 10 :
                          ctrlDown ? 5 : 1;

            decimal current = num.Value ?? 0;
            // Wheel up (positive delta) increases the value, wheel down decreases it.
            if (e.Delta.Y > 0)
            {
                decimal newValue = current + step;
                newValue = Math.Min(newValue, num.Maximum);
                num.Value = newValue;
            }
            else if (e.Delta.Y < 0)
            {
                decimal newValue = current - step;
                newValue = Math.Max(newValue, num.Minimum);
                num.Value = newValue;
            }
            // Set even when Delta.Y is 0, as in a horizontal-only scroll, so that event is
            // consumed without changing the value.
            e.Handled = true;
        }

        /// <summary>
        /// Same clamping as the whole-step handler, with steps of 1.0 (Shift), 0.1 (Ctrl) or 0.01.
        /// Decimal keeps these exact, so from 0.25 one Ctrl wheel-up gives exactly 0.35.
        /// </summary>
        private void OnNumericPointerWheelChangedTort(object? sender, PointerWheelEventArgs e)
        {
            if (sender is not NumericUpDown num) return;

            bool ctrlDown = e.KeyModifiers.HasFlag(KeyModifiers.Control);
            decimal step = e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? 1.0m :
                          ctrlDown ? 0.1m : 0.01m;

            decimal current = num.Value ?? 0;
            // Wheel up (positive delta) increases the value, wheel down decreases it.
            if (e.Delta.Y > 0)
            {
                decimal newValue = current + step;
                newValue = Math.Min(newValue, num.Maximum);
                num.Value = newValue;
            }
            else if (e.Delta.Y < 0)
            {
                decimal newValue = current - step;
                newValue = Math.Max(newValue, num.Minimum);
                num.Value = newValue;
            }
            e.Handled = true;
        }

        /// <summary>
        /// Update border color preview for specific window
        /// </summary>
        private void UpdateBorderColorPreview(int windowIndex)
        {
            // Index 0 is window 1 and 1 is window 2; any other index changes nothing. Each call
            // assigns a new brush.
            if (windowIndex == 0)
            {
                var color = HsvToRgb(_viewModel.Win1BorderHue, _viewModel.Win1BorderSaturation, _viewModel.Win1BorderBrightness);
                win1BorderColorPreview.Background = new SolidColorBrush(color);
            }
            else if (windowIndex == 1)
            {
                var color = HsvToRgb(_viewModel.Win2BorderHue, _viewModel.Win2BorderSaturation, _viewModel.Win2BorderBrightness);
                win2BorderColorPreview.Background = new SolidColorBrush(color);
            }
        }

        /// <summary>
        /// Handle Win1 color preview click
        /// </summary>
        private async void OnWin1BorderColorPreviewClick(object? sender, PointerPressedEventArgs e)
        {
            // Index 0 makes OpenBorderColorPicker read and write window 1's border values.
            await OpenBorderColorPicker(0);
        }

        /// <summary>
        /// Handle Win2 color preview click
        /// </summary>
        private async void OnWin2BorderColorPreviewClick(object? sender, PointerPressedEventArgs e)
        {
            // Index 1 makes OpenBorderColorPicker read and write window 2's border values.
            await OpenBorderColorPicker(1);
        }

        /// <summary>
        /// Open color picker dialog for border color
        /// </summary>
        private System.Threading.Tasks.Task OpenBorderColorPicker(int windowIndex)
        {
            // The current values are captured here, and the callback below reuses currentHue. A
            // hue kept for a pick without saturation is therefore the one in effect when the
            // dialog opened.
            var currentHue = windowIndex == 0 ? _viewModel.Win1BorderHue : _viewModel.Win2BorderHue;
            var currentSaturation = windowIndex == 0 ? _viewModel.Win1BorderSaturation : _viewModel.Win2BorderSaturation;
            var currentBrightness = windowIndex == 0 ? _viewModel.Win1BorderBrightness : _viewModel.Win2BorderBrightness;

            var currentColor = HsvToRgb(currentHue, currentSaturation, currentBrightness);

            ColorPickerDialog.Show(this, currentColor, newColor =>
            {
                // The components returned here are truncated by the int casts below, not rounded.
                var (h, s, v) = KeyColors.ToHsb(newColor);
                // Without saturation the hue is undefined, so the current hue is kept.
                var hueUsed = s > 0 ? (int)h : currentHue;
                // Saturation and brightness never go below 1. A pick with zero saturation, such as
                // white, therefore stores saturation 1 with the previous hue.
                var satUsed = Math.Max(1, (int)s);
                var brightnessUsed = Math.Max(1, (int)v);

                // Any index other than 0 writes window 2's values, unlike
                // UpdateBorderColorPreview, which ignores unknown indices. Each setter raises its
                // own change, which redraws the preview through OnViewModelPropertyChanged.
                if (windowIndex == 0)
                {
                    _viewModel.Win1BorderHue = hueUsed;
                    _viewModel.Win1BorderSaturation = satUsed;
                    _viewModel.Win1BorderBrightness = brightnessUsed;
                }
                else
                {
                    _viewModel.Win2BorderHue = hueUsed;
                    _viewModel.Win2BorderSaturation = satUsed;
                    _viewModel.Win2BorderBrightness = brightnessUsed;
                }
            });
            
            // Returns an already completed task; the chosen colour arrives later through the
            // callback.
            return System.Threading.Tasks.Task.CompletedTask;
        }

        /// <summary>
        /// Convert HSV to RGB color
        /// </summary>
        private Color HsvToRgb(int hue, int saturation, int brightness)
        {
            // Convert hue to 0-1 range
            double h = hue / 360.0;
            // Hue is read as degrees from 0 to 360, and saturation and brightness as percentages
            // from 0 to 100.
            double s = saturation / 100.0;
            double v = brightness / 100.0;

            // Convert to RGB
            double r, g, b;

            // With no saturation every channel equals brightness, so saturation 0 with brightness
            // 50 gives grey 127,127,127 after truncation.
            if (s == 0)
            {
                r = g = b = v;
            }
            else
            {
                // Scaling by 6 picks one of six 60-degree sectors. Example: hue 120 at full
                // saturation and brightness gives h 2, i 2, f 0, p 0, q 1 and t 0. Case 2 then
                // yields r 0, g 1, b 0, which is green 0,255,0.
                h *= 6;
                var i = (int)Math.Floor(h);
                var f = h - i;
                var p = v * (1 - s);
                var q = v * (1 - s * f);
                var t = v * (1 - s * (1 - f));

                // Hue 360 makes h exactly 6, and i % 6 folds that back into sector 0, so 360 gives
                // the same red as 0.
                switch (i % 6)
                {
                    case 0: r = v; g = t; b = p; break;
                    case 1: r = q; g = v; b = p; break;
                    case 2: r = p; g = v; b = t; break;
                    case 3: r = p; g = q; b = v; break;
                    case 4: r = t; g = p; b = v; break;
                    default: r = v; g = p; b = q; break;
                }
            }

            // Multiplying by 255 and casting truncates fractional channels downward. For inputs
            // within their ranges, each channel stays between 0 and 255.
            int R = (int)(r * 255);
            int G = (int)(g * 255);
            int B = (int)(b * 255);

            return Color.FromRgb((byte)R, (byte)G, (byte)B);
        }

        // ============================================
        // Reset Button Click Handlers
        // ============================================

        // Reset handler for the Y position
        private void OnResetYPosition(object sender, RoutedEventArgs e)
        {
            // Reset handlers set the control's Value directly, the same way the wheel handlers do.
            yPossitionNumeric.Value = 0.00m;
        }

        // Window 1 reset handlers
        private void OnResetWin1CropLeft(object sender, RoutedEventArgs e)
        {
            // Window 1's crop, width, hue and saturation controls all reset to 0.
            win1cropLeft.Value = 0;
        }

        private void OnResetWin1CropRight(object sender, RoutedEventArgs e)
        {
            win1cropRight.Value = 0;
        }

        private void OnResetWin1CropTop(object sender, RoutedEventArgs e)
        {
            win1cropTop.Value = 0;
        }

        private void OnResetWin1CropBottom(object sender, RoutedEventArgs e)
        {
            win1cropBottom.Value = 0;
        }

        private void OnResetWin1Width(object sender, RoutedEventArgs e)
        {
            win1Width.Value = 0;
        }

        private void OnResetWin1Hue(object sender, RoutedEventArgs e)
        {
            win1Hue.Value = 0;
        }

        private void OnResetWin1Saturation(object sender, RoutedEventArgs e)
        {
            win1Saturation.Value = 0;
        }

        private void OnResetWin1Brightness(object sender, RoutedEventArgs e)
        {
            // Brightness resets to 100 rather than 0, the only window control whose reset value is
            // not zero.
            win1Brightness.Value = 100;
        }

        // Window 2 reset handlers
        private void OnResetWin2CropLeft(object sender, RoutedEventArgs e)
        {
            // Window 2's reset handlers mirror window 1's, with the same reset values.
            win2cropLeft.Value = 0;
        }

        private void OnResetWin2CropRight(object sender, RoutedEventArgs e)
        {
            win2cropRight.Value = 0;
        }

        private void OnResetWin2CropTop(object sender, RoutedEventArgs e)
        {
            win2cropTop.Value = 0;
        }

        private void OnResetWin2CropBottom(object sender, RoutedEventArgs e)
        {
            win2cropBottom.Value = 0;
        }

        private void OnResetWin2Width(object sender, RoutedEventArgs e)
        {
            win2Width.Value = 0;
        }

        private void OnResetWin2Hue(object sender, RoutedEventArgs e)
        {
            win2Hue.Value = 0;
        }

        private void OnResetWin2Saturation(object sender, RoutedEventArgs e)
        {
            win2Saturation.Value = 0;
        }

        private void OnResetWin2Brightness(object sender, RoutedEventArgs e)
        {
            // Window 2 brightness likewise resets to 100, matching window 1.
            win2Brightness.Value = 100;
        }
    }
}
