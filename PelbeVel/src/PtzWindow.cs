/*
 * Builds the tile views of the PTZ window in code: camera and preset items become buttons whose
 * style classes and tooltips follow their properties through bindings. CameraTile and PresetTile
 * hold the per-tile data. The three templates render those tiles and a plain display item, and
 * send clicks to OnCameraClick or OnPresetClick. Preset tiles are laid out by a five-column grid
 * panel.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Layout;
using Avalonia.Interactivity;

namespace PelbeVel;

public partial class PtzWindow : Window
{
    /// <summary>
    /// Only IsScaling raises change notifications, so the "virtual" class and the sub-label
    /// visibility update live. The other flags are picked up when the item is bound.
    /// </summary>
    public class CameraTile : INotifyPropertyChanged
    {
        public string Id { get; init; } = "";
        public string Name { get; init; } = "";
        public bool IsActive { get; set; }

        private bool _isScaling;
        /// <summary>
        /// Raises the event only when the value actually changes, so setting the same value twice
        /// notifies nothing.
        /// </summary>
        public bool IsScaling { get => _isScaling; set { if (_isScaling != value) { _isScaling = value; Notify(nameof(IsScaling)); } } }
        public bool IsPreview { get; set; }
        public string Index => SplitLayout.TrailingInt(Id).ToString();
        /// <summary>
        /// Falls back to Id when Name is blank. For Id "cam3" with no name while scaling, this
        /// gives "cam3  •  Virtual PTZ preview".
        /// </summary>
        public string Tooltip => (string.IsNullOrWhiteSpace(Name) ? Id : Name) + (IsScaling ? "  •  Virtual PTZ preview" : "");
        public event PropertyChangedEventHandler? PropertyChanged;
        private void Notify(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }

    public class PresetTile
    {
        public string Name { get; init; } = "";
        public bool IsApplied { get; set; }
        public bool IsSelected { get; set; }
        /// <summary>True while this named slot shows a Vantage saved look that has not been applied here.</summary>
        public bool IsSavedLook { get; set; }
        /// <summary>
        /// A blank name shows a dash, so an empty slot still has a visible label.
        /// </summary>
        public string Label => string.IsNullOrWhiteSpace(Name) ? "—" : Name;
        public bool HasName => !string.IsNullOrWhiteSpace(Name);
        /// <summary>
        /// The checks run in order: a blank name wins over the saved-look state, which wins over
        /// selection. A selected saved look therefore still reads as saved.
        /// </summary>
        public string Tooltip =>
            string.IsNullOrWhiteSpace(Name) ? "(empty slot)"
            : IsSavedLook ? $"{Name}  •  Saved on Vantage (not applied here)"
            : IsSelected ? $"Select: {Name}"
            : $"Move to \"{Name}\"";
    }

    /// <summary>
    /// Each read of this property builds a new template. Each button it makes ties its style
    /// classes to the tile flags and carries the Index string in Tag, and its clicks go to
    /// OnCameraClick.
    /// </summary>
    private FuncDataTemplate<object> CameraTileTemplate => new((_, _) =>
    {
        var button = new Button();
        button.Classes.Add("tile");
        button.BindClass("active", new Binding("IsActive"), null);
        button.BindClass("virtual", new Binding("IsScaling"), null);
        button.BindClass("preview", new Binding("IsPreview"), null);
        button.Bind(Control.TagProperty, new Binding("Index"));
        button.Bind(ToolTip.TipProperty, new Binding("Tooltip"));
        button.Click += OnCameraClick;

        var label = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));

        var subLabel = new TextBlock
        {
            FontSize = 10,
            Opacity = 0.8,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        subLabel.Bind(TextBlock.TextProperty, new Binding("SubLabel"));
        subLabel.Bind(Visual.IsVisibleProperty, new Binding("IsScaling"));

        button.Content = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { label, subLabel }
        };
        return button;
    });

    /// <summary>
    /// Five columns per row, so ten presets fill two rows.
    /// </summary>
    private FuncTemplate<Panel?> PresetGridPanelTemplate => new(() => new UniformGrid { Columns = 5 });

    /// <summary>
    /// Same pattern as the camera template: the saved, preview and applied classes follow the
    /// preset flags, and clicks go to OnPresetClick.
    /// </summary>
    private FuncDataTemplate<object> PresetTileTemplate => new((_, _) =>
    {
        var button = new Button();
        button.Classes.Add("tile");
        button.BindClass("saved", new Binding("IsSavedLook"), null);
        button.BindClass("preview", new Binding("IsSelected"), null);
        button.BindClass("applied", new Binding("IsApplied"), null);
        button.Bind(Control.TagProperty, new Binding("Index"));
        button.Bind(ToolTip.TipProperty, new Binding("Tooltip"));
        button.Click += OnPresetClick;

        var label = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));

        // Names wider than 72 units are cut off with an ellipsis.
        var name = new TextBlock
        {
            FontSize = 10,
            FontWeight = FontWeight.Normal,
            Opacity = 0.8,
            MaxWidth = 72,
            TextTrimming = TextTrimming.CharacterEllipsis,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        // The name line is hidden for blank names, leaving only the dash label.
        name.Bind(Visual.IsVisibleProperty, new Binding("HasName"));

        button.Content = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { label, name }
        };
        return button;
    });

    /// <summary>
    /// Renders any item as a single line of its Display property.
    /// </summary>
    private FuncDataTemplate<object> DisplayItemTemplate => new((_, _) =>
    {
        var text = new TextBlock { FontSize = 13 };
        text.Bind(TextBlock.TextProperty, new Binding("Display"));
        return text;
    });
}
