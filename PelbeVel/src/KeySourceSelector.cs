/*
 * Keeps the settings-screen list selectors in step with the device while telling user picks apart
 * from programmatic ones. ListUpdateGuard marks a collection as being rebuilt, and both selectors'
 * setters ignore writes while their Options collection is marked, so selection churn from Clear
 * and Add is dropped. Each selector also raises a suppression flag around its own notifications,
 * so a binding that writes back during Refresh or a remote SetIndex updates state without raising
 * UserChanged. Rebuilding Options inside ListUpdateGuard.Update and then calling Refresh, SetIndex
 * or SetSource shows the stored choice again without a user event.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace PelbeVel
{
    /// <summary>
    /// Guard the UI checks before rebuilding an ObservableCollection in
    /// response to remote device updates. Selection changes fire
    /// inside ObservableCollection.Clear() and Add(), and our SelectedIndex setter
    /// fires UserChanged whenever the index moves into a different neighbour
    /// (Clear drops to -1, Add #0 climbs to 0) - so every device refresh raced
    /// the user into issuing a self-induced update.
    /// </summary>
    public static class ListUpdateGuard
    {
        /// <summary>
        /// True only while an Update call for this same collection instance is running.
        /// </summary>
        public static bool IsUpdating(object list) => updating.Contains(list);
        public static void Update(object list, Action update)
        {
            updating.Add(list);
            try
            {
                update();
            }
            finally
            {
                // Runs in finally so a throwing rebuild does not leave the list ignored forever.
                updating.Remove(list);
            }
        }
        /// <summary>
        /// Reference equality tracks each collection instance separately, even when two lists hold
        /// equal contents.
        /// </summary>
        private static readonly HashSet<object> updating = new(ReferenceEqualityComparer.Instance);
    }

    /// <summary>
    /// Selector over the key source options. Raises <see cref="UserChanged"/>
    /// only for selections that did not come from a programmatic refresh.
    /// </summary>
    public sealed class KeySourceSelector : INotifyPropertyChanged
    {
        /// <summary>
        /// Null means no source is chosen, and SelectedOption then returns null.
        /// </summary>
        private int? _sourceId;
        /// <summary>
        /// True only during Refresh, so bindings that write back while reacting to that
        /// notification are not reported as user changes.
        /// </summary>
        private bool _suppressUserEvent;

        public KeySourceSelector(ObservableCollection<DskSourceOption> options)
        {
            Options = options;
        }

        public ObservableCollection<DskSourceOption> Options { get; }

        public int? SourceId => _sourceId;

        public event Action? UserChanged;
        public event PropertyChangedEventHandler? PropertyChanged;

        public DskSourceOption? SelectedOption
        {
            // Matches by Id, so the same id still resolves after Options is refilled with new
            // objects, and gives null when no option has that id.
            get => Options.FirstOrDefault(o => o.Id == _sourceId);
            set
            {
                // Null writes, such as a cleared selection, are ignored so the stored id survives.
                if (value is null || value.Id == _sourceId || ListUpdateGuard.IsUpdating(Options))
                    return;
                _sourceId = value.Id;
                OnPropertyChanged();
                if (!_suppressUserEvent)
                    UserChanged?.Invoke();
            }
        }

        /// <summary>Set the programmatic source id and rebind.</summary>
        public void SetSource(int sourceId, bool fromRemote)
        {
            // Written to the field directly, which skips the setter's guard check and its
            // equal-value early return.
            _sourceId = sourceId;
            Refresh();
            // A local call reports the change once, after the display has been rebound.
            if (!fromRemote)
                UserChanged?.Invoke();
        }

        /// <summary>
        /// Fire <see cref="PropertyChanged"/> so bindings refresh the displayed
        /// selection after external changes without
        /// triggering <see cref="UserChanged"/>.
        /// </summary>
        public void Refresh()
        {
            _suppressUserEvent = true;
            try
            {
                OnPropertyChanged(nameof(SelectedOption));
            }
            finally
            {
                _suppressUserEvent = false;
            }
        }

        private void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>Single <see cref="ObservableCollection{T}"/>-backed selector. Lighter than <see cref="KeySourceSelector"/> because it doesn't carry source-tag ids; only an int index + a label per option.</summary>
    public sealed class KeyChoiceSelector : INotifyPropertyChanged
    {
        /// <summary>
        /// Minus one means nothing is selected, and the setter never stores a negative value
        /// itself.
        /// </summary>
        private int _index = -1;
        private bool _suppressUserEvent;

        public KeyChoiceSelector(ObservableCollection<string> options)
        {
            Options = options;
        }

        public ObservableCollection<string> Options { get; }

        public event Action? UserChanged;
        public event PropertyChangedEventHandler? PropertyChanged;

        public int SelectedIndex
        {
            get => _index;
            set
            {
                if (value < 0 || value == _index || ListUpdateGuard.IsUpdating(Options))
                    return;
                _index = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(SelectedItem));
                if (!_suppressUserEvent)
                    UserChanged?.Invoke();
            }
        }

        public string? SelectedItem
        {
            // The bounds check covers an index left over after Options shrank, giving null instead
            // of throwing.
            get => _index is >= 0 && _index < Options.Count ? Options[_index] : null;
            set
            {
                if (value is null) return;
                // IndexOf takes the first equal string, so duplicate labels always resolve to the
                // earliest one, and unknown labels are ignored.
                int idx = Options.IndexOf(value);
                if (idx >= 0)
                    SelectedIndex = idx;
            }
        }

        public void SetIndex(int index, bool fromRemote)
        {
            _suppressUserEvent = fromRemote;
            try
            {
                // Force-apply remote index even when equal to current — rebuilt
                // Options collections still need SelectedItem refresh.
                _index = -1;
                // Example: with _index at 2, SetIndex(2, true) resets it to -1, so the setter sees
                // 2 as new, stores it and raises both notifications without UserChanged. A
                // negative index is rejected by the setter and leaves the selection at -1.
                SelectedIndex = index;
            }
            finally
            {
                _suppressUserEvent = false;
            }
        }

        public void Refresh()
        {
            _suppressUserEvent = true;
            try
            {
                OnPropertyChanged(nameof(SelectedIndex));
                OnPropertyChanged(nameof(SelectedItem));
            }
            finally
            {
                _suppressUserEvent = false;
            }
        }

        private void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
