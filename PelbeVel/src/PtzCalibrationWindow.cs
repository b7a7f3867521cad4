/*
 * Keeps the PTZ window's last view and user preset names in memory and mirrors them to a JSON
 * file. Every public accessor first calls EnsureLoaded, so the file is read once on first use.
 * Callers change View or the PresetNames dictionary, then call Save to write everything back. Keys
 * are zero-based in memory and one-based in the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace PelbeVel
{
    /// <summary>
    /// Persisted PTZ-control-window state: which view was last shown and the names given to
    /// individual presets, stored with one-based camera and preset numbers.
    /// </summary>
    public sealed class PtzSettingsFile
    {
        /// <summary>
        /// Stays as the default when the JSON has no View property.
        /// </summary>
        public string View { get; set; } = "Panel";

        public List<PtzPresetNameEntry> PresetNames { get; set; } = new List<PtzPresetNameEntry>();
    }

    public sealed class PtzPresetNameEntry
    {
        public int Camera { get; set; }

        public int Preset { get; set; }

        public string Name { get; set; } = "";
    }

    /// <summary>Process-wide access to <see cref="PtzSettingsFile"/> (lazy load, failed reads and writes are ignored).</summary>
    public static class PtzSettingsStore
    {
        private const string FileName = "PtzSettings.json";
        /// <summary>
        /// Set before the read is attempted, so a missing or unreadable file is never retried and
        /// the defaults stay in effect.
        /// </summary>
        private static bool s_loaded;
        private static string s_view = "Panel";
        private static readonly Dictionary<(int Camera, int Preset), string> s_presetNames = new();

        public static string View
        {
            get { EnsureLoaded(); return s_view; }
            set { EnsureLoaded(); s_view = value; }
        }

        /// <summary>
        /// Returns the live dictionary with zero-based keys; changes reach the file only through
        /// Save.
        /// </summary>
        public static Dictionary<(int Camera, int Preset), string> PresetNames { get { EnsureLoaded(); return s_presetNames; } }

        public static void Save()
        {
            EnsureLoaded();
            try
            {
                // Sorting by camera, then preset, gives a stable file layout. Each key gets 1
                // added, so (0, 2) is written as Camera 1, Preset 3.
                var file = new PtzSettingsFile
                {
                    View = s_view,
                    PresetNames = s_presetNames
                        .OrderBy(p => p.Key.Camera)
                        .ThenBy(p => p.Key.Preset)
                        .Select(p => new PtzPresetNameEntry { Camera = p.Key.Camera + 1, Preset = p.Key.Preset + 1, Name = p.Value })
                        .ToList()
                };
                Directory.CreateDirectory(AppPaths.DataDirectory);
                File.WriteAllText(Path.Combine(AppPaths.DataDirectory, FileName), JsonSerializer.Serialize(file, AppJsonContext.Default.PtzSettingsFile), Encoding.UTF8);
            }
            catch (Exception) { }
        }

        private static void EnsureLoaded()
        {
            if (s_loaded) return;
            s_loaded = true;
            string path = Path.Combine(AppPaths.DataDirectory, FileName);
            try
            {
                if (File.Exists(path))
                {
                    var file = JsonSerializer.Deserialize(File.ReadAllText(path, Encoding.UTF8), AppJsonContext.Default.PtzSettingsFile);
                    if (file != null)
                    {
                        s_view = file.View ?? s_view;
                        // Converts back to zero-based keys. A later entry for the same camera and
                        // preset overwrites the earlier name.
                        foreach (var entry in file.PresetNames ?? new List<PtzPresetNameEntry>()) AddName(entry.Camera - 1, entry.Preset - 1, entry.Name);
                    }
                }
            }
            catch (Exception) { AppPaths.KeepUnreadable(path); }
        }

        private static void AddName(int camera, int preset, string name)
        {
            name = name?.Trim() ?? "";
            // Keeps only cameras and presets 0 to 9 with a non-blank trimmed name. A file entry
            // with Camera 11 (key 10) is dropped, and so is a whitespace-only name.
            if (camera >= 0 && camera < 10 && preset >= 0 && preset < 10 && name.Length > 0)
                s_presetNames[(camera, preset)] = name;
        }
    }
}
