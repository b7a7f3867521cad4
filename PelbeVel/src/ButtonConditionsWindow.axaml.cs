/*
 * Edits the list of conditions that gate one button-action step, and whether all or any of them
 * must hold. The dialog works on clones of the entry's conditions and writes to the entry only
 * when the user saves, so Cancel leaves the entry as it was. Input-type conditions are built from
 * the combo boxes. GoStream-value conditions come from device capture instead: Listen arms the
 * capture, the first usable event becomes a pending condition, and Add moves that condition into
 * the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace PelbeVel
{
    public partial class ButtonConditionsWindow : Window
    {
        private readonly ButtonActionEntry _entry;
        private readonly MainViewModel _vm;
        private readonly ObservableCollection<ButtonActionCondition> _conditions = new ObservableCollection<ButtonActionCondition>();
        /// <summary>
        /// Pending GoStream condition from the last capture; it waits here until Add uses it, or
        /// until Listen or Add clears it.
        /// </summary>
        private ButtonActionCondition _captured;
        /// <summary>
        /// True from a Listen click until the first event arrives, and checked again when the
        /// window closes.
        /// </summary>
        private bool _listening;

        private const string MatchAllText = "all conditions are true";
        private const string MatchAnyText = "any condition is true";

        /// <summary>
        /// With no entry, the dialog starts empty with "all" selected, and Save writes nothing.
        /// </summary>
        public ButtonConditionsWindow() : this(null, null)
        {
        }

        public ButtonConditionsWindow(ButtonActionEntry entry, MainViewModel vm)
        {
            _entry = entry;
            _vm = vm;
            InitializeComponent();

            if (entry != null)
            {
                foreach (var c in entry.Conditions) _conditions.Add(c.Clone());
            }

            ConditionList.ItemsSource = _conditions;

            ComboBox_Match.ItemsSource = new[] { MatchAllText, MatchAnyText };
            // Index 0 means all and index 1 means any; without an entry the dialog defaults to
            // all.
            ComboBox_Match.SelectedIndex = entry == null || entry.MatchAll ? 0 : 1;

            ComboBox_Kind.ItemsSource = ButtonConditionUi.KindOptions(includeAlways: false, includeGoStream: true);
            ComboBox_Input.ItemsSource = ButtonInputOption.Build(_vm, includeAny: false);
            ComboBox_Input.SelectedIndex = 0;
            // The kind is selected last so that OnKindChanged, which this selection fires, finds
            // the input list already filled.
            ComboBox_Kind.SelectedIndex = 0;

            StatusText.Text = entry == null
                ? ""
                : $"Step: {entry.TriggerLabel} · {entry.PhaseLabel} → {entry.FunctionLabel}\n" +
                  $"The step runs only when its conditions are true at the moment the step comes.";

            GoStreamEventCapture.EventCaptured += OnGoStreamEventCaptured;
            GoStreamEventCapture.EventRejected += OnGoStreamEventRejected;
            // Handlers are detached when the window closes, so later captures no longer reach it,
            // and an unfinished listen is stopped.
            Closed += (_, _) =>
            {
                GoStreamEventCapture.EventCaptured -= OnGoStreamEventCaptured;
                GoStreamEventCapture.EventRejected -= OnGoStreamEventRejected;
                if (_listening) GoStreamEventCapture.StopCapture();
            };
        }

        /// <summary>
        /// Null while no kind option is selected, which makes Add do nothing.
        /// </summary>
        private ButtonConditionKind? SelectedKind =>
            (ComboBox_Kind.SelectedItem as ButtonConditionKindOption)?.Kind;

        private void OnKindChanged(object sender, SelectionChangedEventArgs e)
        {
            ButtonConditionKind? kind = SelectedKind;
            ComboBox_Operator.ItemsSource = ButtonConditionUi.Operators(kind);
            ComboBox_Operator.SelectedIndex = 0;
            ComboBox_Input.IsVisible = ButtonConditionUi.NeedsInput(kind);
            GoStreamPanel.IsVisible = kind == ButtonConditionKind.GoStreamValue;
            // Listening needs the loaded protocol interfaces, so the button is disabled and the
            // reason is shown.
            if (kind == ButtonConditionKind.GoStreamValue && GoStreamProtocol.Interfaces.Count == 0)
            {
                Button_Listen.IsEnabled = false;
                CapturedText.Text = "Protocol description is not loaded. Connect to a GoStream device first.";
            }
        }

        private void OnListenClick(object sender, RoutedEventArgs e)
        {
            // Any earlier capture is dropped, so Add can only use the result of this listen.
            _captured = null;
            _listening = true;
            GoStreamEventCapture.StartCapture();
            CapturedText.Text = "Listening… Set the GoStream setting to the value the condition should check.";
        }

        private void OnGoStreamEventCaptured(ResolvedGoStreamEvent ev)
        {
            // Device events are marshalled onto the UI thread, and the check of _listening happens
            // there.
            Dispatcher.UIThread.Post(() =>
            {
                if (!_listening) return;
                // Only the first event after Listen is taken; later events are ignored until
                // Listen is pressed again.
                _listening = false;

                int index = ev.TargetIndex;
                // TargetIndex must point into Values; for example, -1, or 3 with three values,
                // rejects the setting and ends this listen.
                if (index < 0 || index >= ev.Values.Count)
                {
                    CapturedText.Text = $"'{ev.DisplayName}' has no value that a condition could check. Try another setting.";
                    return;
                }

                // Raw text at the same index is preferred; the formatted value is used when
                // RawValues is shorter.
                string expectedRaw = index < ev.RawValues.Count
                    ? ev.RawValues[index]
                    : ButtonActionsWindow.FormatValue(ev.Values[index], ev.IsInteger);

                // The i-th context name is paired with Values[i], so Values needs at least as many
                // entries as there are names; names ["ME","Key"] with values [1,2,…] give "ME 1,
                // Key 2".
                string context = ev.ContextNames.Count == 0
                    ? ""
                    : string.Join(", ", ev.ContextNames.Select(
                        (n, i) => $"{n} {ButtonActionsWindow.FormatValue(ev.Values[i], true)}"));

                _captured = new ButtonActionCondition
                {
                    Kind = ButtonConditionKind.GoStreamValue,
                    InterfaceId = ev.InterfaceId,
                    DisplayName = ev.DisplayName,
                    ContextLabel = context,
                    Values = ev.Values.ToList(),
                    TargetIndex = index,
                    ExpectedRaw = expectedRaw,
                };
                CapturedText.Text = "Captured: " + _captured.Label + "  — press 'Add condition'.";
            });
        }

        private void OnGoStreamEventRejected(CaptureRejection rejection)
        {
            Dispatcher.UIThread.Post(() =>
            {
                // Rejections are reported only while still listening, and the prefix shows that
                // the listen goes on.
                if (_listening) CapturedText.Text = "Listening… " + rejection.Message;
            });
        }

        private void OnAddClick(object sender, RoutedEventArgs e)
        {
            ButtonConditionKind? kind = SelectedKind;
            if (kind == null) return;
            // Operator index 1 sets Negate; any other index gives a plain condition.
            bool negate = ComboBox_Operator.SelectedIndex == 1;

            if (kind == ButtonConditionKind.GoStreamValue)
            {
                if (_captured == null)
                {
                    CapturedText.Text = "Press 'Listen for GoStream setting' and change the setting first.";
                    return;
                }
                // A clone is added with the chosen negation and the capture is cleared, so each
                // capture is added only once.
                ButtonActionCondition captured = _captured.Clone();
                captured.Negate = negate;
                _conditions.Add(captured);
                _captured = null;
                CapturedText.Text = "No setting captured.";
                return;
            }

            var input = ComboBox_Input.SelectedItem as ButtonInputOption;
            if (!ButtonConditionUi.TryBuild(kind.Value, negate, input, out ButtonActionCondition newCondition) || newCondition == null)
            {
                StatusText.Text = "This condition needs an input. Connect to the GoStream device so the inputs are known.";
                return;
            }
            _conditions.Add(newCondition);
        }

        private void OnDeleteClick(object sender, RoutedEventArgs e)
        {
            // The selection is copied first, because removing items from _conditions changes the
            // ListBox selection.
            var selected = ConditionList.SelectedItems?.OfType<ButtonActionCondition>().ToList() ?? new List<ButtonActionCondition>();
            foreach (var c in selected) _conditions.Remove(c);
        }

        private void OnDeleteAllClick(object sender, RoutedEventArgs e) => _conditions.Clear();

        private void OnSaveClick(object sender, RoutedEventArgs e)
        {
            if (_entry != null)
            {
                _entry.Conditions = _conditions.ToList();
                // Only index 1 means any, so no selection (-1) is saved as all.
                _entry.MatchAll = ComboBox_Match.SelectedIndex != 1;
            }
            // The dialog result is true on Save and false on Cancel.
            Close(true);
        }

        private void OnCancelClick(object sender, RoutedEventArgs e) => Close(false);
    }
}
