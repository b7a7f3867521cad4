/*
 * Code-behind for the camera-control window: pointer, keyboard and wheel events on its controls
 * are turned into calls on a PtzViewModel, which is also the window's data context and does the
 * actual camera work. ApplyView switches between panel, matrix and classic layouts by toggling
 * visibility and regridding the motion area, while LoadView and SaveView keep the choice in
 * PtzSettingsStore. Motion is hold-to-move: start on press, stop on release or lost capture, and
 * every layout change stops all motion. Preset names are edited in a flyout built on demand, and
 * device messages, connection changes and capability changes each trigger a refresh until the
 * window closes and unsubscribes.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PelbeVel.Controls;

namespace PelbeVel;

public partial class PtzWindow : Window
{
   private readonly MainViewModel _mainViewModel;
   private readonly PtzViewModel _viewModel;
   /// <summary>
   /// Read by the camera and preset click handlers to choose the Control-click behaviour, and reset
   /// to None after each click so a modifier affects only one click.
   /// </summary>
   private KeyModifiers _clickModifiers;

   private const string PanelView = "Panel";
   private const string MatrixView = "Matrix";
   private const string ClassicViewName = "Osee";

   public PtzWindow()
   {
      InitializeComponent();

      // The callback passed to the view model completes at once without doing anything.
      _viewModel = new PtzViewModel(_ => Task.CompletedTask);
      DataContext = _viewModel;
   }

   /// <summary>
   /// The window the main window opens: commands go out through the main view model, device
   /// messages come back through its DeviceMessageReceived event, and the stored view is shown.
   /// </summary>
   public PtzWindow(MainViewModel mainViewModel)
   {
      InitializeComponent();

      _mainViewModel = mainViewModel;
      _viewModel = new PtzViewModel(mainViewModel.SendJsonAsyncFromVm);
      DataContext = _viewModel;

      AttachJoystick(joystick);
      zoomSlider.ValueChanged += (_, _) => DriveZoom(zoomSlider.Direction);
      VuMatrix.ItemTemplate = new FuncDataTemplate<object>((_, _) => PtzTemplates.BuildCameraRow(this));
      ClassicCameras.ItemTemplate = CameraTileTemplate;
      ClassicPresets.ItemTemplate = PresetTileTemplate;
      ClassicPresets.ItemsPanel = PresetGridPanelTemplate;
      FoundCameraBox.ItemTemplate = DisplayItemTemplate;
      // The arrow buttons carry "pan,tilt" in Tag; the home button in the middle has no tag.
      foreach (Button button in ClassicPad.Children.OfType<Button>().Where(b => b.Tag is string))
         AttachHold(button, () => StartPanTilt(button), _viewModel.StopPanTilt);
      AttachHold(ZoomTeleButton, () => _viewModel.StartZoom(true), _viewModel.StopZoom);
      AttachHold(ZoomWideButton, () => _viewModel.StartZoom(false), _viewModel.StopZoom);

      KeyDown += OnWindowKeyDown;
      Closed += OnWindowClosed;
      _mainViewModel.DeviceMessageReceived += OnDeviceMessage;
      _mainViewModel.PropertyChanged += OnMainViewModelChanged;
      DeviceCapabilities.Changed += OnDeviceChanged;

      ApplyView(LoadView());
      if (_mainViewModel.IsConnected) _viewModel.RequestAll();
   }

   /// <summary>Direction the zoom drive slider last asked for: 1 tele, -1 wide, 0 stopped.</summary>
   private int _zoomDirection;

   private void DriveZoom(int direction)
   {
      if (direction == _zoomDirection) return;
      _zoomDirection = direction;
      _viewModel.StopZoom();
      if (direction != 0) _viewModel.StartZoom(direction > 0);
   }

   /// <summary>Picking an entry of the camera list selects that camera on the device.</summary>
   private void OnCamSelected(object? sender, SelectionChangedEventArgs e)
   {
      if (sender is ListBox { SelectedIndex: >= 0 } list) _viewModel?.SwitchCamera(list.SelectedIndex);
   }

   private void AttachJoystick(PtzJoystick joystick)
   {
      joystick.DeadZone = 0.15;
      // Tunnel routing with handledEventsToo lets the wheel zoom even when the joystick or a child
      // has already handled the event.
      joystick.AddHandler(
         InputElement.PointerWheelChangedEvent,
         OnJoystickWheel,
         RoutingStrategies.Tunnel,
         handledEventsToo: true);
      // Holding Control while dragging is passed as the third argument to SetJoystick.
      joystick.Moved += (x, y) => _viewModel.SetJoystick(x, y, joystick.Modifiers.HasFlag(KeyModifiers.Control));
      joystick.Released += _viewModel.StopPanTilt;
   }

   private void ApplyView(string view)
   {
      bool panel  = view == PanelView;
      bool matrix = view == MatrixView;
      // Any name other than Panel or Matrix counts as classic, so an unknown tag still gives a
      // valid layout.
      bool classic = !panel && !matrix;

      ClassicView.IsVisible = classic;
      VuView.IsVisible = !classic;
      VuTools.IsVisible = !classic;

      VuCameraColumn.IsVisible = panel;
      VuPresetPanel.IsVisible  = panel;
      VuMatrix.IsVisible       = matrix;
      // Panel puts the motion area beside the camera column; matrix has no camera column, so
      // motion starts at column 0 and spans both columns.
      Grid.SetColumn(VuMotion, panel ? 1 : 0);
      Grid.SetColumnSpan(VuMotion, panel ? 1 : 2);

      ViewPanelButton.IsChecked   = panel;
      ViewMatrixButton.IsChecked  = matrix;
      ViewClassicButton.IsChecked = classic;

      // Store mode is turned off in classic view, so a later preset click there cannot save a
      // preset by mistake.
      if (classic) _viewModel.IsStoreArmed = false;

      // Stopped because a hidden hold button would never get its release event, and the camera
      // would keep moving.
      StopAllMotion();
   }

   private void OnViewClick(object? sender, RoutedEventArgs e)
   {
      if (sender is not Control { Tag: string view }) return;
      ApplyView(view);
      SaveView(view);
   }

   private void OnSetupClick(object? sender, RoutedEventArgs e)
   {
      ApplyView(ClassicViewName);
      SaveView(ClassicViewName);
   }

   private static string LoadView()
   {
      string value = PtzSettingsStore.View;
      // A missing or unknown stored value falls back to the panel layout.
      return value == PanelView || value == MatrixView || value == ClassicViewName
         ? value : PanelView;
   }

   private static void SaveView(string view)
   {
      PtzSettingsStore.View = view;
      // Saved right away, so the choice survives even if the window is not closed normally.
      PtzSettingsStore.Save();
   }

   private void OnWindowKeyDown(object? sender, KeyEventArgs e)
   {
      // The key is marked handled only when it disarms store mode; otherwise Escape keeps
      // propagating.
      if (e.Key == Key.Escape && _viewModel.IsStoreArmed)
      {
         _viewModel.IsStoreArmed = false;
         e.Handled = true;
      }
   }

   private void OnVuCameraClick(object? sender, RoutedEventArgs e)
   {
      if (sender is Control { Tag: int camera })
         _viewModel.SwitchCamera(camera);
   }

   private void OnVuPresetClick(object? sender, RoutedEventArgs e)
   {
      if (sender is Control { Tag: int preset })
         _viewModel.PresetAction(_viewModel.ActiveCamera, preset);
   }

   private void OnMatrixCellClick(object? sender, RoutedEventArgs e)
   {
      if (sender is Control { DataContext: PtzMatrixCell cell })
         _viewModel.PresetAction(cell.Camera, cell.Preset);
   }

   private void OnPresetRenameRequested(object? sender, ContextRequestedEventArgs e)
   {
      // Marked handled first, so the default context menu never opens, even when the method
      // returns early.
      e.Handled = true;
      if (sender is not Control control) return;

      (int camera, int preset) = control.DataContext switch
      {
         PtzMatrixCell cell  => (cell.Camera, cell.Preset),
         PtzPresetButton one => (_viewModel.ActiveCamera, one.Index),
         _ => (-1, -1)
      };
      // A sender with no matrix cell or preset button gives camera -1 and stops here.
      if (camera < 0 || !_viewModel.IsSupported) return;

      TextBox box = new()
      {
         Text = PtzViewModel.GetPresetName(camera, preset),
         MaxLength = 40,
         Width = 200,
         FontSize = 13
      };
      ToolTip.SetTip(box, "Name of the preset, stored in this application (Enter saves, Esc cancels, an empty name removes it)");
      Button save = new() { Content = "Save", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
      ToolTip.SetTip(save, "Save the name");

      Flyout flyout = new() { Placement = PlacementMode.Bottom };
      flyout.Content = new StackPanel
      {
         Spacing = 8,
         Children =
         {
            new TextBlock
            {
               // Camera and preset are zero-based and shown one-based, for example camera 2,
               // preset 0 gives "Cam 3 - preset 1 name".
               Text = $"Cam {camera + 1} - preset {preset + 1} name",
               FontSize = 13,
               Foreground = Brushes.LightGray
            },
            box,
            save
         }
      };

      save.Click += (_, _) =>
      {
         string text = box.Text?.Trim() ?? "";
         // Text that is empty after trimming (for example "   ") deletes the stored name instead
         // of saving a blank one.
         _viewModel.SetPresetName(camera, preset, text);
         flyout.Hide();
         UserMessage.Show(text.Length == 0 ? "Name removed." : "Preset name saved.");
      };
      box.KeyDown += (_, ke) =>
      {
         if (ke.Key == Key.Enter)
         {
            // Enter raises the save button's Click event, so keyboard and mouse go through the
            // same save logic.
            save.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            ke.Handled = true;
         }
         else if (ke.Key == Key.Escape)
         {
            flyout.Hide();
            ke.Handled = true;
         }
      };
      flyout.Opened += (_, _) =>
      {
         // Focus is set in Opened because the text box joins the visual tree only when the flyout
         // opens.
         box.Focus();
         box.SelectAll();
      };
      flyout.ShowAt(control);
   }

   private static void AttachHold(Button button, Action start, Action stop)
   {
      // handledEventsToo is needed because Button handles the pointer press itself to produce
      // Click. Only a left press starts motion.
      button.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
      {
         if (e.GetCurrentPoint(button).Properties.IsLeftButtonPressed)
            start();
      }, RoutingStrategies.Bubble, handledEventsToo: true);

      // Every release stops motion, whichever button is let go.
      button.AddHandler(InputElement.PointerReleasedEvent, (_, _) => stop(),
         RoutingStrategies.Bubble, handledEventsToo: true);
      // Stopping on lost capture keeps the camera from moving on when the pointer is taken away
      // without a release, for example when the window loses focus.
      button.AddHandler(InputElement.PointerCaptureLostEvent, (_, _) => stop(),
         RoutingStrategies.Bubble, handledEventsToo: true);
   }

   private void StartPanTilt(Button button)
   {
      if (button.Tag is not string tag) return;

      // The tag holds "pan,tilt", so "-1,0" gives pan -1 and tilt 0. Any other shape or a
      // non-integer part is ignored.
      string[] parts = tag.Split(',');
      if (parts.Length == 2 &&
          int.TryParse(parts[0], out int pan) &&
          int.TryParse(parts[1], out int tilt))
      {
         _viewModel.StartPanTilt(pan, tilt);
      }
   }

   private void StopAllMotion()
   {
      _viewModel.StopPanTilt();
      _viewModel.StopZoom();
   }

   private void OnCameraClick(object? sender, RoutedEventArgs e)
   {
      if (sender is not Control { Tag: int camera })
         return;

      _viewModel.SelectCamera(camera);
      if (_clickModifiers.HasFlag(KeyModifiers.Control))
         _viewModel.Connect();

      _clickModifiers = KeyModifiers.None;
   }

   private void OnConnectClick(object? sender, RoutedEventArgs e)
   {
      _viewModel.Connect();
   }

   private void OnPresetClick(object? sender, RoutedEventArgs e)
   {
      if (sender is not Control { Tag: int preset })
         return;

      if (_clickModifiers.HasFlag(KeyModifiers.Control))
         _viewModel.SelectAndRunPreset(preset);
      else
         _viewModel.SelectPreset(preset);

      _clickModifiers = KeyModifiers.None;
   }

   private void OnJoystickWheel(object? sender, PointerWheelEventArgs e)
   {
      if (e.Delta.Y == 0)
         return;

      // Only the direction is used: a positive delta calls WheelZoom(true), however large the
      // delta.
      _viewModel.WheelZoom(e.Delta.Y > 0);
      e.Handled = true;
   }

   private void OnPresetNameKeyDown(object? sender, KeyEventArgs e)
   {
      if (e.Key == Key.Enter)
      {
         _viewModel.CommitPresetName();
         e.Handled = true;
      }
      else if (e.Key == Key.Escape)
      {
         _viewModel.ResetPresetName();
         e.Handled = true;
      }
   }

   private void OnPresetNameLostFocus(object? sender, RoutedEventArgs e)
   {
      _viewModel.CommitPresetName();
   }

   private void OnAddClick(object? sender, RoutedEventArgs e)
   {
      _viewModel.AddPreset();
   }

   private void OnSaveClick(object? sender, RoutedEventArgs e)
   {
      _viewModel.SavePreset();
   }

   private void OnRunClick(object? sender, RoutedEventArgs e)
   {
      _viewModel.RunPreset();
   }

   private void OnHomeClick(object? sender, RoutedEventArgs e)
   {
      _viewModel.Home();
   }

   private void OnInfoKeyDown(object? sender, KeyEventArgs e)
   {
      if (e.Key == Key.Enter)
      {
         _viewModel.CommitInfo();
         e.Handled = true;
      }
      else if (e.Key == Key.Escape)
      {
         // Escape does not commit. It calls SelectCamera again with the camera that is already
         // selected.
         _viewModel.SelectCamera(_viewModel.SelectedCamera);
         e.Handled = true;
      }
   }

   private void OnInfoLostFocus(object? sender, RoutedEventArgs e)
   {
      _viewModel.CommitInfo();
   }

   private void OnScalingKeyDown(object? sender, KeyEventArgs e)
   {
      if (e.Key == Key.Enter)
      {
         _viewModel.CommitScalingText();
         e.Handled = true;
      }
      else if (e.Key == Key.Escape)
      {
         _viewModel.ResetScalingText();
         e.Handled = true;
      }
   }

   private void OnScalingLostFocus(object? sender, RoutedEventArgs e)
   {
      _viewModel.CommitScalingText();
   }

   private void OnScalingWheel(object? sender, PointerWheelEventArgs e)
   {
      // The field is found by the nearest ancestor of the wheel source tagged Size, X or Y. If
      // there is none, the focused TextBox is used when it has the "scaling" class and a string
      // tag.
      string? name = FindScalingField(e.Source as Avalonia.Visual)
                     ?? ((base.FocusManager?.GetFocusedElement() as TextBox) is { Tag: string focused } box
                         && box.Classes.Contains("scaling") ? focused : null);

      // Falls back to the horizontal delta for devices or gestures that scroll sideways.
      double delta = e.Delta.Y != 0 ? e.Delta.Y : e.Delta.X;
      if (name == null || delta == 0) return;

      // Shift wins over Control when both are held, and only the sign of the delta is kept, so a
      // delta of -3 with Control steps -5.
      int step = e.KeyModifiers.HasFlag(KeyModifiers.Shift)   ? 10
               : e.KeyModifiers.HasFlag(KeyModifiers.Control) ? 5
               : 1;

      _viewModel.StepScaling(name, Math.Sign(delta) * step);
      e.Handled = true;
   }

   private void OnSpeedWheel(object? sender, PointerWheelEventArgs e)
   {
      double delta = e.Delta.Y != 0 ? e.Delta.Y : e.Delta.X;
      if (sender is not Slider slider || !slider.IsEffectivelyEnabled || delta == 0) return;

      int step = e.KeyModifiers.HasFlag(KeyModifiers.Shift)   ? 10
               : e.KeyModifiers.HasFlag(KeyModifiers.Control) ? 5
               : 1;

      // The value is rounded before stepping, so fractional values land on whole numbers. For
      // example, 7.4 with Shift up on a slider with maximum 10 gives 7 + 10 = 17, which is clamped
      // to 10.
      slider.Value = Math.Clamp(Math.Round(slider.Value) + Math.Sign(delta) * step,
                                slider.Minimum, slider.Maximum);
      e.Handled = true;
   }

   private static string? FindScalingField(Avalonia.Visual? visual)
   {
      // Walks from the given visual up through its visual parents and returns the first matching
      // tag, or null when the root is passed.
      for (Avalonia.Visual? v = visual; v != null; v = v.GetVisualParent())
         if (v is Control { Tag: string name } && name is "Size" or "X" or "Y") return name;

      return null;
   }

   private void OnDeviceMessage(GoStreamMessage msg) => _viewModel.HandleMessage(msg);

   private void OnMainViewModelChanged(object? sender, PropertyChangedEventArgs e)
   {
      // A refresh is requested only when IsConnected changes to true, not on disconnect.
      if (e.PropertyName == nameof(MainViewModel.IsConnected) && _mainViewModel?.IsConnected == true)
         _viewModel.RequestAll();
   }

   /// <summary>
   /// Posted to the UI thread, so RequestAll runs there whatever thread raises Changed.
   /// </summary>
   private void OnDeviceChanged() => Dispatcher.UIThread.Post(() => _viewModel.RequestAll());

   private void OnWindowClosed(object? sender, EventArgs e)
   {
      if (_mainViewModel != null)
      {
         _mainViewModel.DeviceMessageReceived -= OnDeviceMessage;
         _mainViewModel.PropertyChanged -= OnMainViewModelChanged;
      }

      // Unsubscribing from the event reached through the type stops the closed window from staying
      // referenced and still requesting updates.
      DeviceCapabilities.Changed -= OnDeviceChanged;
      _viewModel.Dispose();
   }
}
