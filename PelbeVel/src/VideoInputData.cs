/*
 * Holds one video input's layout settings: whether it is on, its source file, its position, scale,
 * crops on four sides, corner radius and border colour. Every setter clamps its value first and
 * does nothing if the stored value would not change. A real change runs in this order:
 * OnBeforeValueChanged fires, the field is written, then PropertyChanged and OnValueChanged fire.
 * SetValueWithoutEvents silences only the two undo events, so bindings still refresh. Each crop
 * setter caps its value against the opposite side and also reports the opposite side's slider
 * maximum.
 */
using System;
using System.Text.Json.Serialization;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PelbeVel
{
    /// <summary>
    /// Represents a single video input with crop, position, scale, and border properties
    /// </summary>
    public class VideoInputData : INotifyPropertyChanged
    {
        // Field declarations
        private bool _isEnabled = true;
        /// <summary>
        /// While true, NotifyBeforeChange and OnPropertyChanged skip the undo events, but
        /// PropertyChanged still fires.
        /// </summary>
        private bool _suppressEvents = false;
        private string _videoSource = "";
        private double _positionX = 0.0;
        private double _positionY = 0.0;
        private double _scale = 100.0;
        private double _cropLeft = 0.0;
        private double _cropRight = 0.0;
        private double _cropTop = 0.0;
        private double _cropBottom = 0.0;
        private int _cornerRadius = 0;
        private int _borderWidth = 0;
        private int _borderHue = 0;
        private int _borderSaturation = 0;
        private int _borderBrightness = 100;
        /// <summary>
        /// One flag is shared by all four crop setters, so setting any crop from inside another
        /// crop setter's notifications is dropped.
        /// </summary>
        private bool _isUpdatingCrop = false;
        
        // Event to notify when property changes
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Event fired AFTER a property value changes (for undo recording)
        /// </summary>
        public event Action<VideoInputData, string>? OnValueChanged;

        /// <summary>
        /// Event fired BEFORE a property value changes (for undo recording)
        /// </summary>
        public event Action<VideoInputData, string>? OnBeforeValueChanged;
        
        /// <summary>
        /// Whether events are currently suppressed (for undo operations)
        /// </summary>
        public bool IsSuppressed => _suppressEvents;
        
        /// <summary>
        /// Execute an action with events suppressed (for undo operations)
        /// </summary>
        public void SetValueWithoutEvents(Action setter)
        {
            // The finally clears the flag even if the setter throws, so later edits are recorded
            // again. Setters that run here still refresh bindings, because only the undo events
            // are skipped.
            try
            {
                _suppressEvents = true;
                setter();
            }
            finally
            {
                _suppressEvents = false;
            }
        }
        
        /// <summary>
        /// Force refresh VideoSource binding (for fixing ComboBox issues)
        /// </summary>
        public void RefreshVideoSourceBinding()
        {
            // Raises only PropertyChanged and never OnValueChanged, so a refresh creates no undo
            // entry and works whether or not events are suppressed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VideoSource)));
        }

        
        /// <summary>
        /// Notify that property value is about to change (for undo recording)
        /// </summary>
        protected void NotifyBeforeChange([CallerMemberName] string? propertyName = null)
        {
            // The property name comes from CallerMemberName, so a setter that calls this with no
            // argument reports its own name, such as "Scale".
            if (propertyName != null && !_suppressEvents)
            {
                OnBeforeValueChanged?.Invoke(this, propertyName);
            }
        }
        
        /// <summary>
        /// Trigger property change notification (also triggers undo event if not suppressed)
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            // PropertyChanged fires whether or not events are suppressed, so the interface stays
            // in step during undo.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

            // Also trigger undo event if not suppressed
            if (propertyName != null && !_suppressEvents)
            {
                // This fires for every name passed in, including the extra string and maximum
                // notifications. A PositionX change therefore sends one before event and two after
                // events: "PositionX" and "PositionXString".
                OnValueChanged?.Invoke(this, propertyName);
            }
        }

        /// <summary>
        /// Which window this input is connected to
        /// </summary>
        public int WindowNumber { get; set; } = 0;


        
        /// <summary>
        /// Whether this input is enabled
        /// </summary>
        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                // Setting the current value again raises no events, so listeners see no change and
                // no undo entry is made.
                if (_isEnabled != value)
                {
                    NotifyBeforeChange();
                    _isEnabled = value;
                    OnPropertyChanged();
                }
            }
        }
        
        /// <summary>
        /// Video source filename from media directory
        /// </summary>
        public string VideoSource
        {
            get => _videoSource;
            set
            {
                // Uses string equality, so assigning the same text raises no events.
                if (_videoSource != value)
                {
                    NotifyBeforeChange();
                    _videoSource = value;
                    OnPropertyChanged();
                }
            }
        }
        
        /// <summary>
        /// Horizontal position offset in video panels (-32 to 32)
        /// </summary>
        public double PositionX
        {
            get => _positionX;
            set
            {
                // The value is clamped before the comparison, so setting 40 when the stored value
                // is already 32 changes nothing and raises no events.
                var clampedValue = Math.Clamp(value, -32.0, 32.0);
                // Changes of 0.001 or less are ignored; for example, going from 1.0 to 1.0005
                // leaves the value as it is and raises no events.
                if (Math.Abs(_positionX - clampedValue) > 0.001)
                {
                    NotifyBeforeChange();
                    _positionX = clampedValue;
                    OnPropertyChanged();
                    // The text form is read from the same field, so this tells a text box bound to
                    // PositionXString to show the new value.
                    OnPropertyChanged(nameof(PositionXString));
                }
            }
        }
        
        /// <summary>
        /// PositionX as string for text input
        /// </summary>
        public string PositionXString
        {
            // Formats with two decimals and invariant culture, so 3.14159 shows as "3.14" with a
            // dot on every system locale.
            get => _positionX.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
            set
            {
                // Text that cannot be parsed is ignored, with no change and no events. Parsed text
                // goes through the PositionX setter, so "40" becomes 32.
                if (double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var result))
                {
                    PositionX = result;
                }
            }
        }
        
        /// <summary>
        /// Vertical position offset in video panels (-18 to 18)
        /// </summary>
        public double PositionY
        {
            get => _positionY;
            set
            {
                // Same rule as PositionX but with a range of -18 to 18; any change also refreshes
                // PositionYString.
                var clampedValue = Math.Clamp(value, -18.0, 18.0);
                if (Math.Abs(_positionY - clampedValue) > 0.001)
                {
                    NotifyBeforeChange();
                    _positionY = clampedValue;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(PositionYString));
                }
            }
        }
        
        /// <summary>
        /// PositionY as string for text input
        /// </summary>
        public string PositionYString
        {
            get => _positionY.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
            set
            {
                if (double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var result))
                {
                    PositionY = result;
                }
            }
        }
        
        /// <summary>
        /// Scale value for the video (15-100)
        /// </summary>
        public double Scale
        {
            get => _scale;
            set
            {
                // Out-of-range input is clamped rather than rejected: 5 becomes 15 and 250 becomes
                // 100.
                var clampedValue = Math.Clamp(value, 15.0, 100.0);
                if (Math.Abs(_scale - clampedValue) > 0.001)
                {
                    NotifyBeforeChange();
                    _scale = clampedValue;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Left crop amount (0-100)
        /// </summary>
        public double CropLeft 
        { 
            get => _cropLeft;
            set
            {
                // Prevent re-entrancy
                if (_isUpdatingCrop) return;
                
                try
                {
                    // The flag stays set while the change notifications run, so a handler that
                    // changes another crop in response is ignored.
                    _isUpdatingCrop = true;
                    
                    var clampedValue = Math.Clamp(value, 0.0, 100.0);
                    // Left crop cannot exceed what's left after right crop
                    var actualMax = 100.0 - _cropRight;
                    // Left plus right never goes above 100. For example, with CropRight at 30,
                    // setting CropLeft to 90 clamps to 90, is capped at 70, and stores 70.
                    var finalValue = Math.Min(clampedValue, actualMax);
                    
                    if (Math.Abs(_cropLeft - finalValue) > 0.001)
                    {
                        NotifyBeforeChange();
                        _cropLeft = finalValue;
                        OnPropertyChanged();
                        // A left crop narrows only the right slider's range. In the example above,
                        // MaxCropRight drops to 30.
                        OnPropertyChanged(nameof(MaxCropRight));
                    }
                }
                catch
                {
                    // Ignore validation errors
                }
                finally
                {
                    // Clearing the flag in finally means a failed update does not lock out later
                    // crop changes.
                    _isUpdatingCrop = false;
                }
            }
        }
        
        /// <summary>
        /// Right crop amount (0-100)
        /// </summary>
        public double CropRight 
        { 
            get => _cropRight;
            set
            {
                // Prevent re-entrancy
                if (_isUpdatingCrop) return;
                
                try
                {
                    _isUpdatingCrop = true;
                    
                    var clampedValue = Math.Clamp(value, 0.0, 100.0);
                    // Right crop cannot exceed what's left after left crop
                    var actualMax = 100.0 - _cropLeft;
                    // Mirrors CropLeft: with CropLeft at 25, asking for 80 stores 75.
                    var finalValue = Math.Min(clampedValue, actualMax);
                    
                    if (Math.Abs(_cropRight - finalValue) > 0.001)
                    {
                        NotifyBeforeChange();
                        _cropRight = finalValue;
                        OnPropertyChanged();
                        // Only the left maximum depends on this value, so only MaxCropLeft is
                        // reported.
                        OnPropertyChanged(nameof(MaxCropLeft));
                    }
                }
                catch
                {
                    // Ignore validation errors
                }
                finally
                {
                    _isUpdatingCrop = false;
                }
            }
        }
        
        /// <summary>
        /// Top crop amount (0-100)
        /// </summary>
        public double CropTop 
        { 
            get => _cropTop;
            set
            {
                // Prevent re-entrancy
                if (_isUpdatingCrop) return;
                
                try
                {
                    _isUpdatingCrop = true;
                    
                    var clampedValue = Math.Clamp(value, 0.0, 100.0);
                    // Top crop cannot exceed what's left after bottom crop
                    var actualMax = 100.0 - _cropBottom;
                    // With CropBottom at 60, setting CropTop to 50 stores 40, so top and bottom
                    // together reach at most 100.
                    var finalValue = Math.Min(clampedValue, actualMax);
                    
                    if (Math.Abs(_cropTop - finalValue) > 0.001)
                    {
                        NotifyBeforeChange();
                        _cropTop = finalValue;
                        OnPropertyChanged();
                        OnPropertyChanged(nameof(MaxCropBottom));
                    }
                }
                catch
                {
                    // Ignore validation errors
                }
                finally
                {
                    _isUpdatingCrop = false;
                }
            }
        }
        
        /// <summary>
        /// Bottom crop amount (0-100)
        /// </summary>
        public double CropBottom 
        { 
            get => _cropBottom;
            set
            {
                // Prevent re-entrancy
                if (_isUpdatingCrop) return;
                
                try
                {
                    _isUpdatingCrop = true;
                    
                    var clampedValue = Math.Clamp(value, 0.0, 100.0);
                    // Bottom crop cannot exceed what's left after top crop
                    var actualMax = 100.0 - _cropTop;
                    // Same cap in the other direction: the bottom crop is limited to 100 minus the
                    // current top crop.
                    var finalValue = Math.Min(clampedValue, actualMax);
                    
                    if (Math.Abs(_cropBottom - finalValue) > 0.001)
                    {
                        NotifyBeforeChange();
                        _cropBottom = finalValue;
                        OnPropertyChanged();
                        // The top slider's maximum is reported so its range shrinks or grows with
                        // this value.
                        OnPropertyChanged(nameof(MaxCropTop));
                    }
                }
                catch
                {
                    // Ignore validation errors
                }
                finally
                {
                    _isUpdatingCrop = false;
                }
            }
        }

        // Dynamic slider maximums based on opposite crop values (read-only)
        public double MaxCropLeft => 100.0 - _cropRight;
        /// <summary>
        /// These maximums are computed on every read and have no backing field. They update only
        /// through the notifications the crop setters send, for example CropLeft 25 gives
        /// MaxCropRight 75.
        /// </summary>
        public double MaxCropRight => 100.0 - _cropLeft;
        public double MaxCropTop => 100.0 - _cropBottom;
        public double MaxCropBottom => 100.0 - _cropTop;
        
        /// <summary>
        /// Corner radius for rounded corners (0-480px)
        /// </summary>
        public int CornerRadius 
        { 
            get => _cornerRadius;
            set
            {
                // Integer properties compare after clamping, so setting 600 while the value is
                // already 480 raises no events.
                var clampedValue = Math.Clamp(value, 0, 480);
                if (_cornerRadius != clampedValue)
                {
                    NotifyBeforeChange();
                    _cornerRadius = clampedValue;
                    OnPropertyChanged();
                }
            }
        }
        
        /// <summary>
        /// Border width in pixels (0-10px)
        /// </summary>
        public int BorderWidth 
        { 
            get => _borderWidth;
            set
            {
                // Limits the border to 0 through 10; negative input becomes 0.
                var clampedValue = Math.Clamp(value, 0, 10);
                if (_borderWidth != clampedValue)
                {
                    NotifyBeforeChange();
                    _borderWidth = clampedValue;
                    OnPropertyChanged();
                }
            }
        }
        
        /// <summary>
        /// Border color hue (0-359)
        /// </summary>
        public int BorderHue 
        { 
            get => _borderHue;
            set
            {
                // Hue is clamped, not wrapped, so 360 becomes 359 and -10 becomes 0.
                var clampedValue = Math.Clamp(value, 0, 359);
                if (_borderHue != clampedValue)
                {
                    NotifyBeforeChange();
                    _borderHue = clampedValue;
                    OnPropertyChanged();
                }
            }
        }
        
        /// <summary>
        /// Border color saturation (0-100)
        /// </summary>
        public int BorderSaturation 
        { 
            get => _borderSaturation;
            set
            {
                // Saturation runs from 0 to 100; together with the default brightness of 100 and
                // saturation of 0, a new border starts white.
                var clampedValue = Math.Clamp(value, 0, 100);
                if (_borderSaturation != clampedValue)
                {
                    NotifyBeforeChange();
                    _borderSaturation = clampedValue;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Border color brightness (0-100)
        /// </summary>
        public int BorderBrightness
        {
            get => _borderBrightness;
            set
            {
                // Like the other border values, it clamps to 0 through 100 before comparing.
                var clampedValue = Math.Clamp(value, 0, 100);
                if (_borderBrightness != clampedValue)
                {
                    NotifyBeforeChange();
                    _borderBrightness = clampedValue;
                    OnPropertyChanged();
                }
            }
        }
    }

    /// <summary>
    /// An immutable choice item that pairs a numeric Id with a label. ToString returns the label,
    /// so a control that shows items as strings displays the name.
    /// </summary>
    public class FillSourceItem
    {
        public int Id { get; }
        public string DisplayName { get; }
        public FillSourceItem(int id, string displayName) { Id = id; DisplayName = displayName; }
        public override string ToString() => DisplayName;
    }

    /// <summary>
    /// Same shape as FillSourceItem, used for the list of layout styles; Id and DisplayName are
    /// fixed when the item is built.
    /// </summary>
    public class LayoutStyleItem
    {
        public int Id { get; }
        public string DisplayName { get; }
        public LayoutStyleItem(int id, string displayName) { Id = id; DisplayName = displayName; }
        public override string ToString() => DisplayName;
    }
}
