/*
 * Models the bottom settings bar. BottomBarSettingsItem holds one entry's title and observable
 * shown and available flags. BottomBarItemGroup pairs a title with a collection of those entries,
 * and CreateDefaults builds the starting list. The audio settings window keeps one shared template
 * that builds an audio parameter row for each bound item.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;

namespace PelbeVel
{
    public sealed class BottomBarItemGroup
    {
        /// <summary>
        /// Keeps the collection it is given rather than copying it, so additions or removals made
        /// through either reference show up in the group.
        /// </summary>
        public BottomBarItemGroup(
            string title,
            System.Collections.ObjectModel.ObservableCollection<BottomBarSettingsItem> items)
        {
            Title = title;
            Items = items;
        }

        public string Title { get; }
        public System.Collections.ObjectModel.ObservableCollection<BottomBarSettingsItem> Items { get; }
    }

    public sealed class BottomBarSettingsItem : System.ComponentModel.INotifyPropertyChanged
    {
        private bool _isShown;
        /// <summary>
        /// Entries start available, and the constructor sets only the shown flag.
        /// </summary>
        private bool _isAvailable = true;

        public BottomBarSettingsItem(string title, bool isShown)
        {
            Title = title;
            _isShown = isShown;
        }

        public string Title { get; }

        public bool IsShown
        {
            get => _isShown;
            set
            {
                // Equal values return early, so bindings get no PropertyChanged event when the
                // value does not change.
                if (_isShown == value)
                    return;

                _isShown = value;
                OnPropertyChanged();
            }
        }

        public bool IsAvailable
        {
            get => _isAvailable;
            set
            {
                if (_isAvailable == value)
                    return;

                _isAvailable = value;
                OnPropertyChanged();
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged(
            [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(
                this,
                new System.ComponentModel.PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Returns a new collection on every call, so a caller can edit it without touching another
        /// caller's list. The second argument of each entry is its initial shown state.
        /// </summary>
        public static System.Collections.ObjectModel.ObservableCollection<BottomBarSettingsItem>
            CreateDefaults()
        {
            var items = new System.Collections.ObjectModel.ObservableCollection<
                BottomBarSettingsItem>
            {
                new BottomBarSettingsItem("About", false),
                new BottomBarSettingsItem("Auto Switching", true),
                new BottomBarSettingsItem("Buttons", false),
                new BottomBarSettingsItem("Colors", true),
                new BottomBarSettingsItem("Device", true),
                new BottomBarSettingsItem("I/O Setup", true),
                new BottomBarSettingsItem("Media Player", false),
                new BottomBarSettingsItem("MIDI", false),
                new BottomBarSettingsItem("Multiview", true),
                new BottomBarSettingsItem("NDI", true),
                new BottomBarSettingsItem("Record", false),
                new BottomBarSettingsItem("Remote", false),
                new BottomBarSettingsItem("Stream", false),
                new BottomBarSettingsItem("Transitions", true)
            };

            if (OperatingSystem.IsLinux())
            {
                // Walks from the end so that RemoveAt does not shift entries still to be checked;
                // on Linux the MIDI entry never appears in the list.
                for (var i = items.Count - 1; i >= 0; i--)
                {
                    if (items[i].Title == "MIDI")
                        items.RemoveAt(i);
                }
            }

            return items;
        }
    }
}
