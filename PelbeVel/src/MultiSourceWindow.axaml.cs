/*
 * Drives a canvas editor for four video inputs: every property change on an input redraws its
 * rectangle, and changes on the primary selected input are copied as deltas to the other selected
 * inputs. Each input keeps its own undo and redo lists of full snapshots. A handler that runs
 * before each value change records these snapshots, and it merges runs of edits to the same
 * property on the same input into one step. The flags _isApplyingSnapshot, _isPropagatingChange
 * and _isDraggingRect let programmatic writes pass through the same change events without
 * recording undo or propagating again. Video sources that arrive before device enumeration are
 * parked per input and applied once sources are known, and the toolbar handlers copy, paste,
 * reset, undo and redo only the selected input.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Threading;

namespace PelbeVel
{
    /// <summary>
    /// Window with canvas editor for multi-source video compositing
    /// </summary>
    public partial class MultiSourceWindow : Window
    {
        /// <summary>
        /// Owns the four VideoInputs; its SelectedWindowIndex decides which input the toolbar and
        /// undo buttons act on, and which input is the primary for multi-select propagation.
        /// </summary>
        private readonly MultiSourceViewModel _viewModel;
        /// <summary>
        /// Null when only the parameterless constructor runs; in that case no multi-source commands
        /// are registered with a bridge.
        /// </summary>
        private readonly GoStreamCommandBridge? _commandBridge;
        // Canvas dimensions
        private const double CANVAS_WIDTH = 1920.0;
        private const double CANVAS_HEIGHT = 1080.0;
        
        // Rectangle references for easy access
        private readonly Rectangle[] _videoRectangles = new Rectangle[4];
        /// <summary>
        /// Index i in both arrays belongs to VideoInputs[i]; the constructor fills them from
        /// VideoRect1–4 and VideoRectNumber1–4.
        /// </summary>
        private readonly TextBlock[] _videoRectNumbers = new TextBlock[4];
        
        // Position controls (NumericUpDown)
        private NumericUpDown _positionXControl;
        private NumericUpDown _positionYControl;
        // Hue control for color preview
        private NumericUpDown _hueControl;
        
        // Clipboard for window copy/paste
        private VideoInputSnapshot? _clipboard = null;
        
        // Undo/redo stacks (per-window)
        private readonly List<VideoInputSnapshot>[] _undoStacks = new List<VideoInputSnapshot>[4];
        /// <summary>
        /// Both arrays hold one list per input, used as a stack with the newest snapshot at the
        /// end, so pops take the last element and trimming removes index 0.
        /// </summary>
        private readonly List<VideoInputSnapshot>[] _redoStacks = new List<VideoInputSnapshot>[4];
        /// <summary>
        /// SaveUndoSnapshot drops the oldest entry once a list reaches 101 items, so at most 100
        /// undo steps survive per input.
        /// </summary>
        private const int MAX_UNDO_STEPS = 100;
        
        // Merge window state (for consecutive changes to same property)
        private string? _lastModifiedProperty = null;
        /// <summary>
        /// Together with _lastModifiedProperty, identifies the last edited input and property; -1
        /// and null mean no run is open, so the next edit always records a new snapshot.
        /// </summary>
        private int _lastModifiedWindowIndex = -1;
        
        // Flag to prevent property change handler while applying snapshots
        private bool _isApplyingSnapshot = false;
        
        // Flag to prevent infinite recursion in multi-select propagation
        private bool _isPropagatingChange = false;
        
        // Track pending video sources before device enumeration completes
        private readonly string?[] _pendingVideoSources = new string?[4];
        
        // Dictionary to track previous values for delta calculation in multi-select
        private Dictionary<string, double> _previousValues = new Dictionary<string, double>();
        
        // Mouse drag state
        private bool _isDragging = false;
        private Point _dragStartPoint = new Point(0, 0);
        private double _dragStartLeft = 0;
        private double _dragStartTop = 0;
        private int _draggedRectIndex = -1;
        private bool _axisLocked = false;
        private bool _lockedToXAxis = false;  // true = X locked, false = Y locked

        // Multi-select state
        private HashSet<int> _selectedIndices = new HashSet<int>();
        /// <summary>
        /// While true, OnVideoInputBeforeValueChanged records neither an undo snapshot nor a
        /// baseline value, so a drag does not produce one undo step per movement.
        /// </summary>
        private bool _isDraggingRect = false;
        private Dictionary<int, (double left, double top)> _multiDragStartPositions = new();

        // Snapping settings
        private const double SNAP_THRESHOLD = 10.0;  // pixels in canvas space
        private Line? _snapLineVertical;
        private Line? _snapLineHorizontal;
        private bool _isSnappingEnabled;
        
        // Resize state
        private bool _isResizing = false;
        private string _resizeHandle = "";  // "TL", "TR", "BL", "BR", "T", "B", "L", "R"
        private int _resizingIndex = -1;
        private Point _resizeStartPoint = new Point(0, 0);
        private double _resizeStartScale;
        private double _resizeStartCropLeft = 0;
        private double _resizeStartCropRight = 0;
        private double _resizeStartCropTop = 0;
        private double _resizeStartCropBottom = 0;
        private double _resizeStartPositionX = 0;
        private double _resizeStartPositionY = 0;
        private VideoInputSnapshot? _resizeStartSnapshot = null;
        
        // Numeric controls with fast mouse wheel and Ctrl+arrow stepping
        private NumericUpDown[] _fastWheelNumerics = Array.Empty<NumericUpDown>();
        private NumericUpDown[] _ctrlArrowNumerics = Array.Empty<NumericUpDown>();
        
        /// <summary>
        /// InitializeComponent must come first because the named controls such as VideoRect1 and
        /// WindowUndo are only assigned once it has run.
        /// </summary>
        public MultiSourceWindow()
        {
            InitializeComponent();
            
            // Create the ViewModel instance for this window
            _viewModel = new MultiSourceViewModel();
            this.DataContext = _viewModel;
            
            // Initialize rectangle references
            _videoRectangles[0] = VideoRect1;
            _videoRectangles[1] = VideoRect2;
            _videoRectangles[2] = VideoRect3;
            _videoRectangles[3] = VideoRect4;
            _videoRectNumbers[0] = VideoRectNumber1;
            _videoRectNumbers[1] = VideoRectNumber2;
            _videoRectNumbers[2] = VideoRectNumber3;
            _videoRectNumbers[3] = VideoRectNumber4;
            
            // Initialize undo/redo stacks
            for (int i = 0; i < 4; i++)
            {
                _undoStacks[i] = new List<VideoInputSnapshot>();
                _redoStacks[i] = new List<VideoInputSnapshot>();
            }
            
            // Subscribe to property changes for the 4 VideoInputs
            foreach (var videoInput in _viewModel.VideoInputs)
            {
                // Each input gets both handlers: the before-change handler records undo and the
                // baseline value, then the change handler redraws and propagates, and delta
                // propagation relies on that order.
                videoInput.PropertyChanged += OnVideoInputPropertyChanged;
                // Subscribe to BEFORE value changes for undo/redo snapshots
                videoInput.OnBeforeValueChanged += OnVideoInputBeforeValueChanged;
            }
            
            // Subscribe to available sources to retry pending sources
            _viewModel.AvailableSourcesUpdated += OnAvailableSourcesUpdated;
            
            
            // Subscribe to Loaded event to enumerate video sources first
            this.Loaded += OnWindowLoaded;
            // Initialize rectangles
            UpdateAllVideoRectangles();
            // Initialize selection highlight
            UpdateSelectedRectangleHighlight();

            // Window corner radius UI reflects capability
            ApplyCornerRadiusSupport();
            // Changed is reached through the type rather than an instance, so the window
            // unsubscribes on Closed; otherwise the event would keep a reference to the closed
            // window.
            DeviceCapabilities.Changed += OnDeviceCapabilitiesChangedForCorner;
            this.Closed += (_, _) => DeviceCapabilities.Changed -= OnDeviceCapabilitiesChangedForCorner;
        }

        private void OnDeviceCapabilitiesChangedForCorner()
        {
            // Posting queues the update on the UI thread, so the visibility changes work whichever
            // thread raises Changed.
            Dispatcher.UIThread.Post(ApplyCornerRadiusSupport);
        }

        private void ApplyCornerRadiusSupport()
        {
            // Label, numeric box and reset button are hidden together, so when unsupported there
            // is no control here for CornerRadius; the stored value is left untouched.
            bool supported = DeviceCapabilities.Current.SupportsWindowCornerRadius;
            CornerLabel.IsVisible = supported;
            CornerRadiusNumeric.IsVisible = supported;
            CornerResetButton.IsVisible = supported;
        }
        
        /// <summary>
        /// Constructor with commandBridge for proper PostStatus wiring
        /// </summary>
        public MultiSourceWindow(GoStreamCommandBridge commandBridge) : this()
        {
            // Runs after this() has built the view model and hooked all events, so the bridge
            // receives a fully wired view model.
            _commandBridge = commandBridge;
            if (_commandBridge != null)
            {
                _commandBridge.RegisterMultiSourceCommands(_viewModel);
            }
        }
        
        /// <summary>
        /// Handles property changes on individual VideoInput objects
        /// </summary>
        private void OnVideoInputPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (sender is VideoInputData videoInput)
            {
                // IndexOf maps the sender back to its slot; an input that is not in the list gives
                // -1 and is ignored.
                int index = _viewModel.VideoInputs.IndexOf(videoInput);
                if (index >= 0 && index < 4)
                {
                    // Update the rectangle for the changed window
                    UpdateVideoRectangle(index);
                    // Runs for every change, including those made by undo, paste and propagation,
                    // so the rectangle and buttons always follow the data.
                    UpdateUndoRedoButtons();
                    
                    // Update color preview if it's the selected window and color/border properties changed
                    if (index == _viewModel.SelectedWindowIndex)
                    {
                        if (e.PropertyName == nameof(VideoInputData.BorderHue) ||
                            e.PropertyName == nameof(VideoInputData.BorderSaturation) ||
                            e.PropertyName == nameof(VideoInputData.BorderBrightness))
                        {
                            UpdateBorderColorPreview();
                        }
                    }
                    
                    // Propagate changes to other selected windows
                    if (!_isApplyingSnapshot && !_isPropagatingChange && 
                        index == _viewModel.SelectedWindowIndex && 
                        _selectedIndices.Count > 1 &&
                        e.PropertyName != null)
                    {
                        // Only the primary selected input drives propagation. Writes it causes on
                        // the other inputs arrive here with _isPropagatingChange set and stop, so
                        // no target echoes back. Snapshot writes are excluded too, so undoing one
                        // input does not move the others.
                        PropagatePropertyChange(index, e.PropertyName);
                    }
                }
            }
        }
        
        /// <summary>
        /// Save current values before any changes
        /// </summary>
        private void SaveCurrentValuesForDelta(int index)
        {
            // Seeds every propagatable key from one input at once, giving PropagatePropertyChange
            // a baseline for each property even before a before-change event has stored one.
            VideoInputData source = _viewModel.VideoInputs[index];
            _previousValues["PositionX"] = source.PositionX;
            _previousValues["PositionY"] = source.PositionY;
            _previousValues["Scale"] = source.Scale;
            _previousValues["CropLeft"] = source.CropLeft;
            _previousValues["CropRight"] = source.CropRight;
            _previousValues["CropTop"] = source.CropTop;
            _previousValues["CropBottom"] = source.CropBottom;
            _previousValues["CornerRadius"] = source.CornerRadius;
            _previousValues["BorderWidth"] = source.BorderWidth;
            _previousValues["BorderHue"] = source.BorderHue;
            _previousValues["BorderSaturation"] = source.BorderSaturation;
            _previousValues["BorderBrightness"] = source.BorderBrightness;
        }
        
        /// <summary>
        /// Calculate delta and propagate to the other selected windows
        /// </summary>
        private void PropagatePropertyChange(int sourceIndex, string propertyName)
        {
            // Works from a stored baseline rather than from each target's own value, so every
            // selected input moves by the same amount: if the primary's PositionX goes from 4 to
            // 10, delta is 6, and a target at -2 goes to 4.
            VideoInputData source = _viewModel.VideoInputs[sourceIndex];
            
            // Get previous value we saved
            if (!_previousValues.ContainsKey(propertyName))
                return;
                
            double prev = _previousValues[propertyName];
            double current = GetPropertyValue(source, propertyName);
            // Names without a numeric mapping, such as IsEnabled or VideoSource, read 0 both
            // before and after, so their delta is 0 and they are never copied.
            double delta = current - prev;
            
            // Update stored previous value for next change
            _previousValues[propertyName] = current;
            
            // Only propagate if there's actually a change
            if (Math.Abs(delta) < 0.0001)
                return;
            
            // Apply delta to the other selected windows
            _isPropagatingChange = true;
            // The flag is held across the loop so target writes skip undo recording, because their
            // snapshots were taken when the run began, and do not re-enter this method; finally
            // clears it even if a setter throws.
            try
            {
                foreach (int idx in _selectedIndices)
                {
                    if (idx != sourceIndex)
                    {
                        VideoInputData target = _viewModel.VideoInputs[idx];
                        double targetPrev = GetPropertyValue(target, propertyName);
                        double newValue = targetPrev + delta;
                        // SetPropertyValue clamps, so a target near a limit stops there while the
                        // others keep moving: with delta 6, a target at PositionX 30 ends at 32,
                        // and its old offset from the primary is not regained when the primary
                        // moves back.
                        SetPropertyValue(target, propertyName, newValue);
                        UpdateVideoRectangle(idx);
                    }
                }
            }
            finally
            {
                _isPropagatingChange = false;
            }
        }
        
        /// <summary>
        /// Get property value by name
        /// </summary>
        private double GetPropertyValue(VideoInputData input, string propertyName)
        {
            // Unknown names map to 0 rather than throwing, which keeps non-numeric properties out
            // of delta propagation.
            return propertyName switch
            {
                "PositionX" => input.PositionX,
                "PositionY" => input.PositionY,
                "Scale" => input.Scale,
                "CropLeft" => input.CropLeft,
                "CropRight" => input.CropRight,
                "CropTop" => input.CropTop,
                "CropBottom" => input.CropBottom,
                "CornerRadius" => input.CornerRadius,
                "BorderWidth" => input.BorderWidth,
                "BorderHue" => input.BorderHue,
                "BorderSaturation" => input.BorderSaturation,
                "BorderBrightness" => input.BorderBrightness,
                _ => 0
            };
        }
        
        /// <summary>
        /// Set property value by name
        /// </summary>
        private void SetPropertyValue(VideoInputData input, string propertyName, double value)
        {
            // Each case clamps to that property's range before writing, and integer properties are
            // then truncated toward zero, so a BorderWidth of 12.9 becomes 12. Names not listed
            // here are ignored.
            switch (propertyName)
            {
                case "PositionX":
                    // PositionX: -32 to +32
                    input.PositionX = Math.Clamp(value, -32.0, 32.0);
                    break;
                case "PositionY":
                    // PositionY: -18 to +18
                    input.PositionY = Math.Clamp(value, -18.0, 18.0);
                    break;
                case "Scale":
                    input.Scale = Math.Clamp(value, 10.0, 400.0);
                    break;
                case "CropLeft":
                    input.CropLeft = Math.Clamp(value, 0.0, 100.0);
                    break;
                case "CropRight":
                    input.CropRight = Math.Clamp(value, 0.0, 100.0);
                    break;
                case "CropTop":
                    input.CropTop = Math.Clamp(value, 0.0, 100.0);
                    break;
                case "CropBottom":
                    input.CropBottom = Math.Clamp(value, 0.0, 100.0);
                    break;
                case "CornerRadius":
                    input.CornerRadius = (int)Math.Clamp(value, 0, 500);
                    break;
                case "BorderWidth":
                    input.BorderWidth = (int)Math.Clamp(value, 0, 100);
                    break;
                case "BorderHue":
                    // Hue stops at 359 rather than wrapping, so propagating +20 to a target at 350
                    // gives 359, not 10.
                    input.BorderHue = (int)Math.Clamp(value, 0, 359);
                    break;
                case "BorderSaturation":
                    input.BorderSaturation = (int)Math.Clamp(value, 0, 100);
                    break;
                case "BorderBrightness":
                    input.BorderBrightness = (int)Math.Clamp(value, 0, 100);
                    break;
            }
        }
        
        /// <summary>
        /// Handles property changes BEFORE value is applied (for undo/redo snapshots)
        /// </summary>
        private void OnVideoInputBeforeValueChanged(VideoInputData videoInput, string propertyName)
        {
            // Skip if we're applying snapshots (undo/redo in progress)
            if (_isApplyingSnapshot)
            {
                // Undo, redo, paste, reset and pending-source writes touch many properties, and
                // each records its own snapshot if it needs one, so no individual write may add
                // another here.
                return;
            }
            
            // Skip undo recording if propagating change to other selected windows
            if (_isPropagatingChange)
            {
                // Target writes during propagation are already covered by the snapshots saved
                // below when the primary's run began.
                return;
            }
            
            // Skip undo recording during drag
            if (_isDraggingRect)
            {
                return;
            }
            
            int index = _viewModel.VideoInputs.IndexOf(videoInput);
            if (index >= 0 && index < 4)
            {
                // Save current value BEFORE change for multi-select delta calculation
                if (index == _viewModel.SelectedWindowIndex && _selectedIndices.Count > 1)
                {
                    // Stores the value that is about to be replaced; PropagatePropertyChange
                    // subtracts this baseline once the change arrives.
                    _previousValues[propertyName] = GetPropertyValue(videoInput, propertyName);
                }
                
                // Check merge window logic: consecutive changes to same property on same window
                // Save snapshot for all selected windows (multi-select propagation)
                if (_lastModifiedProperty != propertyName || _lastModifiedWindowIndex != index)
                {
                    // A new snapshot is taken only when the property or the input differs from the
                    // previous edit: spinning Scale through 100, 101 and 102 records one snapshot
                    // holding 100, so a single undo returns to 100.
                    SaveUndoSnapshot(index);
                    
                    // Also save undo for other selected windows if multi-selected
                    if (_selectedIndices.Count > 1 && index == _viewModel.SelectedWindowIndex)
                    {
                        foreach (int idx in _selectedIndices)
                        {
                            if (idx != index)
                            {
                                // Every other selected input gets its snapshot in the same run, so
                                // undo on any of them reverts the propagated change; their redo
                                // lists are cleared because this is a new edit for them too.
                                SaveUndoSnapshot(idx);
                                _redoStacks[idx].Clear();
                            }
                        }
                    }
                    
                    _lastModifiedProperty = propertyName;
                    _lastModifiedWindowIndex = index;
                }
                
                // Clear redo stack on new changes
                _redoStacks[index].Clear();
            }
        }
        
        /// <summary>
        /// Saves current state for undo
        /// </summary>
        private void SaveUndoSnapshot(int windowIndex)
        {
            // Captures the whole input, not just the changed property, so one undo restores every
            // field at once.
            VideoInputSnapshot snapshot = CreateSnapshot(_viewModel.VideoInputs[windowIndex]);
            _undoStacks[windowIndex].Add(snapshot);
            
            // Limit undo stack to MAX_UNDO_STEPS
            if (_undoStacks[windowIndex].Count > MAX_UNDO_STEPS)
            {
                // Removing index 0 drops the oldest step, while the newest stays at the end where
                // undo pops it.
                _undoStacks[windowIndex].RemoveAt(0);
            }
        }
        
        /// <summary>
        /// Saves current state for undo (overload for dragging)
        /// </summary>
        private void SaveUndoSnapshot(int windowIndex, VideoInputData videoInput)
        {
            // Unlike the single-argument overload, this one takes the input to capture from the
            // caller and clears that slot's redo list itself.
            VideoInputSnapshot snapshot = CreateSnapshot(videoInput);
            _undoStacks[windowIndex].Add(snapshot);
            
            // Limit undo stack to MAX_UNDO_STEPS
            if (_undoStacks[windowIndex].Count > MAX_UNDO_STEPS)
            {
                _undoStacks[windowIndex].RemoveAt(0);
            }
            
            // Clear redo stack on new change
            _redoStacks[windowIndex].Clear();
        }
        
        private VideoInputSnapshot CreateSnapshot(VideoInputData input)
        {
            // Includes IsEnabled and VideoSource, so copy, paste and undo also carry the input's
            // enabled state and its source.
            return new VideoInputSnapshot
            {
                IsEnabled = input.IsEnabled,
                VideoSource = input.VideoSource,
                PositionX = input.PositionX,
                PositionY = input.PositionY,
                Scale = input.Scale,
                CropLeft = input.CropLeft,
                CropRight = input.CropRight,
                CropTop = input.CropTop,
                CropBottom = input.CropBottom,
                CornerRadius = input.CornerRadius,
                BorderWidth = input.BorderWidth,
                BorderHue = input.BorderHue,
                BorderSaturation = input.BorderSaturation,
                BorderBrightness = input.BorderBrightness
            };
        }
        
        /// <summary>
        /// Applies a snapshot to restore state (for undo/redo)
        /// </summary>
        private void ApplySnapshot(VideoInputData input, VideoInputSnapshot snapshot)
        {
            // Callers set _isApplyingSnapshot around this call, so each write still raises change
            // events for redrawing but records no undo and propagates nothing.
            input.IsEnabled = snapshot.IsEnabled;
            // The source goes through ApplyVideoSource, so a source restored before devices are
            // listed is parked rather than written.
            ApplyVideoSource(input, snapshot.VideoSource);
            input.PositionX = snapshot.PositionX;
            input.PositionY = snapshot.PositionY;
            input.Scale = snapshot.Scale;
            input.CropLeft = snapshot.CropLeft;
            input.CropRight = snapshot.CropRight;
            input.CropTop = snapshot.CropTop;
            input.CropBottom = snapshot.CropBottom;
            input.CornerRadius = snapshot.CornerRadius;
            input.BorderWidth = snapshot.BorderWidth;
            input.BorderHue = snapshot.BorderHue;
            input.BorderSaturation = snapshot.BorderSaturation;
            input.BorderBrightness = snapshot.BorderBrightness;
        }
        
        /// <summary>
        /// Applies video source with pending support
        /// </summary>
        private void ApplyVideoSource(VideoInputData input, string rawSource)
        {
            int index = _viewModel.VideoInputs.IndexOf(input);
            
            // With no sources listed yet, the raw value is parked for this slot and the input
            // keeps its current VideoSource until OnAvailableSourcesUpdated writes it.
            if (_viewModel.AvailableSources.Count == 0)
            {
                if (index >= 0 && index < 4)
                    _pendingVideoSources[index] = rawSource;
                return;
            }
            
            // Clearing the parked value stops a later enumeration from overwriting this newer
            // source with an older one.
            if (index >= 0 && index < 4)
                _pendingVideoSources[index] = null;
            
            input.VideoSource = _viewModel.NormalizeVideoSource(rawSource);
        }
        
        /// <summary>
        /// Handles late device enumeration - applies pending video sources
        /// </summary>
        private void OnAvailableSourcesUpdated()
        {
            // Returns early while the list is still empty, leaving parked values for a later
            // update.
            if (_viewModel.AvailableSources.Count == 0)
                return;
            
            // Check if any pending sources exist
            bool hasPending = false;
            for (int i = 0; i < 4; i++)
            {
                if (_pendingVideoSources[i] != null)
                {
                    hasPending = true;
                    break;
                }
            }
            
            if (!hasPending)
                return;
            
            // Apply pending sources
            _isApplyingSnapshot = true;
            // The flag makes these source writes record no undo step and stops them from spreading
            // to other selected inputs.
            try
            {
                for (int i = 0; i < 4; i++)
                {
                    if (_pendingVideoSources[i] != null)
                    {
                        _viewModel.VideoInputs[i].VideoSource = _viewModel.NormalizeVideoSource(_pendingVideoSources[i]);
                        // Each slot is cleared once applied, so repeated updates apply a parked
                        // source only once.
                        _pendingVideoSources[i] = null;
                    }
                }
            }
            finally
            {
                _isApplyingSnapshot = false;
            }
        }
        
        /// <summary>
        /// Applies snapshot values silently (without triggering OnBeforeValueChanged)
        /// </summary>
        private void ApplySnapshotSilent(VideoInputData input, VideoInputSnapshot snapshot)
        {
            // Writes VideoSource directly inside the input's SetValueWithoutEvents, without the
            // pending handling that ApplySnapshot uses.
            input.SetValueWithoutEvents(() =>
            {
                input.IsEnabled = snapshot.IsEnabled;
                input.VideoSource = snapshot.VideoSource;
                input.PositionX = snapshot.PositionX;
                input.PositionY = snapshot.PositionY;
                input.Scale = snapshot.Scale;
                input.CropLeft = snapshot.CropLeft;
                input.CropRight = snapshot.CropRight;
                input.CropTop = snapshot.CropTop;
                input.CropBottom = snapshot.CropBottom;
                input.CornerRadius = snapshot.CornerRadius;
                input.BorderWidth = snapshot.BorderWidth;
                input.BorderHue = snapshot.BorderHue;
                input.BorderSaturation = snapshot.BorderSaturation;
                input.BorderBrightness = snapshot.BorderBrightness;
            });
        }
        
        private void UpdateUndoRedoButtons()
        {
            // Both buttons reflect only the lists of SelectedWindowIndex, not those of other
            // selected inputs.
            int idx = _viewModel.SelectedWindowIndex;
            WindowUndo.IsEnabled = _undoStacks[idx].Count > 0;
            WindowRedo.IsEnabled = _redoStacks[idx].Count > 0;
        }
        
        // === WINDOW TOOLBAR EVENT HANDLERS ===
        
        private void OnWindowCopyClick(object? sender, RoutedEventArgs e)
        {
            var videoInput = _viewModel.SelectedVideoInput;
            // The clipboard holds a separate snapshot object, so later edits to the input do not
            // change what paste applies.
            _clipboard = CreateSnapshot(videoInput);
        }
        
        private void OnWindowPasteClick(object? sender, RoutedEventArgs e)
        {
            // Paste does nothing until something has been copied.
            if (_clipboard == null) return;
            
            int idx = _viewModel.SelectedWindowIndex;
            
            // Save undo before paste
            SaveUndoSnapshot(idx);
            // Clearing redo is needed because paste starts a new branch of history for this input.
            _redoStacks[idx].Clear();
            
            _isApplyingSnapshot = true;
            try
            {
                // Only the selected input receives the clipboard; _isApplyingSnapshot also keeps
                // the paste from spreading to other selected inputs.
                ApplySnapshot(_viewModel.VideoInputs[idx], _clipboard);
            }
            finally
            {
                _isApplyingSnapshot = false;
            }
            
            UpdateVideoRectangle(idx);
            UpdateUndoRedoButtons();
            // Closes the merge run, so the next edit records a fresh snapshot instead of merging
            // into the state captured before the paste.
            _lastModifiedProperty = null;
            _lastModifiedWindowIndex = -1;
        }
        
        private void OnWindowResetClick(object? sender, RoutedEventArgs e)
        {
            int idx = _viewModel.SelectedWindowIndex;
            
            // Save undo before reset
            SaveUndoSnapshot(idx);
            _redoStacks[idx].Clear();
            
            _isApplyingSnapshot = true;
            try
            {
                // Restores defaults: enabled, the display name of source 1, centred at 0,0, scale
                // 100, no crop, corner or border, and border brightness 100.
                var input = _viewModel.VideoInputs[idx];
                input.IsEnabled = true;
                // Written directly rather than through ApplyVideoSource, so a reset never parks
                // the source, even when no sources are listed yet.
                input.VideoSource = MultiSourceViewModel.GetSourceDisplayName(1); // Default Input 1
                input.PositionX = 0;
                input.PositionY = 0;
                input.Scale = 100;
                input.CropLeft = 0;
                input.CropRight = 0;
                input.CropTop = 0;
                input.CropBottom = 0;
                input.CornerRadius = 0;
                input.BorderWidth = 0;
                input.BorderHue = 0;
                input.BorderSaturation = 0;
                input.BorderBrightness = 100;
            }
            finally
            {
                _isApplyingSnapshot = false;
            }
            
            UpdateVideoRectangle(idx);
            UpdateUndoRedoButtons();
            _lastModifiedProperty = null;
            _lastModifiedWindowIndex = -1;
        }
        
        private void OnWindowUndoClick(object? sender, RoutedEventArgs e)
        {
            int idx = _viewModel.SelectedWindowIndex;
            // Nothing happens when the selected input has no undo history.
            if (_undoStacks[idx].Count == 0) return;
            
            // Save current state to redo stack
            VideoInputSnapshot currentState = CreateSnapshot(_viewModel.VideoInputs[idx]);
            // The current state goes onto redo before the older state is applied, so redo can
            // return to exactly this point.
            _redoStacks[idx].Add(currentState);
            
            // Apply previous state
            VideoInputSnapshot snapshot = _undoStacks[idx][_undoStacks[idx].Count - 1];
            // Pops the newest entry; after one merged run of Scale edits from 100 to 102 this is
            // the snapshot holding 100.
            _undoStacks[idx].RemoveAt(_undoStacks[idx].Count - 1);
            
            _isApplyingSnapshot = true;
            try
            {
                ApplySnapshot(_viewModel.VideoInputs[idx], snapshot);
            }
            finally
            {
                _isApplyingSnapshot = false;
            }
            
            UpdateVideoRectangle(idx);
            UpdateUndoRedoButtons();
            // Without this reset, an edit right after undo to the same property as before would
            // count as a merge and save no snapshot of the restored state.
            _lastModifiedProperty = null;
            _lastModifiedWindowIndex = -1;
        }
        
        private void OnWindowRedoClick(object? sender, RoutedEventArgs e)
        {
            int idx = _viewModel.SelectedWindowIndex;
            if (_redoStacks[idx].Count == 0) return;
            
            // Save current state to undo stack
            VideoInputSnapshot currentState = CreateSnapshot(_viewModel.VideoInputs[idx]);
            // Mirrors undo: the current state goes back onto the undo list, so undo and redo can
            // alternate without losing a step.
            _undoStacks[idx].Add(currentState);
            
            // Apply next state
            VideoInputSnapshot snapshot = _redoStacks[idx][_redoStacks[idx].Count - 1];
            _redoStacks[idx].RemoveAt(_redoStacks[idx].Count - 1);
            
            _isApplyingSnapshot = true;
            try
            {
                ApplySnapshot(_viewModel.VideoInputs[idx], snapshot);
            }
            finally
            {
                _isApplyingSnapshot = false;
            }
            
            UpdateVideoRectangle(idx);
            UpdateUndoRedoButtons();
            // Redo also closes the merge run, so the next edit records its own snapshot.
            _lastModifiedProperty = null;
            _lastModifiedWindowIndex = -1;
        }
    }
}
