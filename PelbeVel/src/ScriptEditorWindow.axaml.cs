/*
 * Edits a controller script, re-checks it 400 ms after typing stops, and fills the right-hand list
 * with suggestions based on the word the caret is in. Every check goes through Validate, which
 * parses the text with ControllerScript.Parse, fills the message list and records each error's
 * line in _errorLines, so a click on a message can move the caret to that line. Validate also
 * rebuilds the web address shown under the editor. Caret moves call RefreshSuggestions, which uses
 * CaretContext to choose what kind of item to offer, fills _candidates and lets ApplyFilter narrow
 * them by the search text. Text that the code sets itself is wrapped in _loading so it does not
 * start a check of its own, and closing hands the text back only in editor mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace PelbeVel
{
    /// <summary>
    /// The script editor — also used as the command console, with Check, Dry run
    /// and Run buttons.
    ///
    /// The text box takes the text as a parameter so one window serves as an
    /// empty editor and as the editor of a saved script.
    /// </summary>
    public partial class ScriptEditorWindow : Window
    {
        /// <summary>
        /// Null when the parameterless constructor is used; the input and audio suggestion branches
        /// check it before reading from it.
        /// </summary>
        private readonly MainViewModel _vm;
        /// <summary>
        /// Fixed for the window's life; it decides whether Cancel is shown and whether Close hands
        /// back the text.
        /// </summary>
        private readonly bool _consoleMode;

        // The parts of FENVONEX Titler the server sent, for the suggestion lists.
        private readonly List<string> _titlerTemplates = new();
        /// <summary>
        /// Keyed by template name without regard to case, so a template typed in any case still
        /// finds its modules; a second template with the same name replaces the first one's module
        /// list.
        /// </summary>
        private readonly Dictionary<string, List<string>> _titlerModules =
            new(StringComparer.OrdinalIgnoreCase);

        // Validation only when the text stands still for a moment, so it is not
        // refreshed on every keystroke.
        private readonly DispatcherTimer _checkTimer = new()
        {
            Interval = TimeSpan.FromMilliseconds(400)
        };

        // The lines of the messages that are errors, in the same order — for a
        // click on a message to jump to its line.
        private readonly List<int> _errorLines = new();

        // Without this a run could start a second time while the first is still
        // going.
        private bool _running;

        // Everything the suggestion list could show; the search box filters it.
        private readonly List<string> _candidates = new();

        // What the list suggests now.
        private string _suggestKind = "";

        // True while the text is being replaced by code rather than typed, so the
        // change does not start a check of its own.
        private bool _loading;

        /// <summary>
        /// Opens an empty editor with no view model, so the input and audio channel suggestions
        /// stay empty.
        /// </summary>
        public ScriptEditorWindow()
            : this("", "Script", false, null)
        {
        }

        /// <param name="consoleMode">
        /// True for the console: no write-back and no Cancel. False for an editor
        /// of a single script.
        /// </param>
        public ScriptEditorWindow(string text, string title, bool consoleMode, MainViewModel vm)
        {
            InitializeComponent();

            _vm = vm;
            _consoleMode = consoleMode;
            Title = title;

            // Which commands the list offers.
            CommandFilterBox.ItemsSource = new[] { FilterAll, FilterController, FilterTitler, FilterPlayout };
            // The filter starts on the controller group, so titler and playout commands appear
            // only after the operator widens it.
            CommandFilterBox.SelectedItem = FilterController;

            if (consoleMode)
            {
                // From the console nothing is written back.
                BtnCancel.IsVisible = false;
                // In the console Close returns null, so the button no longer promises to save.
                BtnClose.Content = "Close";
            }

            // Setting Text raises TextChanged; with _loading set, the handler returns without
            // starting the timer, and the Opened handler runs the first check instead.
            _loading = true;
            ScriptBox.Text = text ?? "";
            _loading = false;

            _checkTimer.Tick += delegate
            {
                // Single-shot: the tick stops the timer before validating, so one pause in typing
                // gives exactly one check.
                _checkTimer.Stop();
                Validate(announceSuccess: false);
            };

            ScriptBox.TextChanged += delegate
            {
                if (_loading)
                {
                    return;
                }
                // Stop followed by Start restarts the 400 ms interval, so ten quick keystrokes
                // give one check, 400 ms after the last of them.
                _checkTimer.Stop();
                _checkTimer.Start();
            };

            // Moving the caret is what decides what the list suggests.
            ScriptBox.PropertyChanged += (_, e) =>
            {
                // Suggestions follow CaretIndex rather than TextChanged, so moving through the
                // text with the keys or the mouse also updates the list.
                if (e.Property == TextBox.CaretIndexProperty)
                {
                    RefreshSuggestions();
                }
            };

            // The first refresh, the first check and the focus come before the titler is asked, so
            // the editor is usable at once; template names arrive later and trigger a second
            // refresh.
            Opened += async delegate
            {
                RefreshSuggestions();
                Validate(announceSuccess: false);
                ScriptBox.Focus();

                // FENVONEX Titler template names — names only, and only when the
                // titler is connected.
                try
                {
                    // When the titler is not connected, the template and module lists stay empty
                    // for the whole life of the window.
                    if (!TitlerConnection.Service.IsConnected)
                    {
                        return;
                    }
                    foreach (TitlerTemplateInfo t in
                        await TitlerConnection.Service.GetTemplateInfosAsync())
                    {
                        _titlerTemplates.Add(t.Name);
                        // Each template's modules are stored under its name, so the module branch
                        // can look them up from the template typed as the second word.
                        _titlerModules[t.Name] = t.Modules;
                    }
                    RefreshSuggestions();
                }
                catch (Exception ex)
                {
                    // A failure while reading only shows in the status line; any names added
                    // before the failure stay in the lists.
                    LblStatus.Text = $"FENVONEX Titler names could not be read: {ex.Message}";
                }
            };
        }

        /// <summary>
        /// Checks the text and lists what was found. Returns true when there is
        /// nothing to report — the precondition for running.
        /// </summary>
        private bool Validate(bool announceSuccess)
        {
            // Parses on every call; the step count and the error list drive everything below.
            var (steps, errors) = ControllerScript.Parse(ScriptBox.Text);

            // Updated before the errors decide the return value, so the address disappears as soon
            // as an error appears.
            RefreshHttpAddress(steps.Count, errors.Count);

            _errorLines.Clear();
            OutputList.Items.Clear();
            LblOutputTitle.Text = "Messages";

            foreach (ScriptError error in errors)
            {
                // Rows are added in the same order as _errorLines, so row n of OutputList maps to
                // _errorLines[n]; any row added after the errors has no entry.
                _errorLines.Add(error.Line);
                OutputList.Items.Add(error.ToString());
            }

            if (errors.Count > 0)
            {
                LblStatus.Text = errors.Count == 1 ? "1 error" : $"{errors.Count} errors";
                // A single error returns false, and Dry run and Run both stop on that result.
                return false;
            }

            LblStatus.Text = steps.Count == 0
                ? "Empty script"
                : $"{steps.Count} command(s), no errors";

            // The success row appears only when Check was pressed, so background checks leave the
            // list empty for a clean script.
            if (announceSuccess && steps.Count > 0)
            {
                OutputList.Items.Add("No errors found.");
            }
            return true;
        }

        private void OnCheckClick(object sender, RoutedEventArgs e) => Validate(announceSuccess: true);

        // The texts the two copy buttons copy.
        private string _httpUrl;
        /// <summary>
        /// Both stay null unless the script parses with at least one step, and the copy buttons are
        /// disabled while they are null.
        /// </summary>
        private string _httpUri;

        /// <summary>
        /// The script as a web address, shown under the editor and copied by the
        /// copy buttons. Nothing is sent from here.
        /// </summary>
        private void RefreshHttpAddress(int stepCount, int errorCount)
        {
            // Cleared first, so a script that has just gained an error cannot still be copied from
            // its earlier state.
            _httpUrl = null;
            _httpUri = null;

            string hint = "";
            if (errorCount > 0)
            {
                HttpUrlText.Text = "Fix the errors first.";
            }
            else if (stepCount == 0)
            {
                HttpUrlText.Text = "Write a command to see its address.";
            }
            else
            {
                // The address carries the trimmed source lines, not the parsed steps: line endings
                // are unified, blank lines and // lines are dropped, and the rest are joined by
                // \n, so "  one \r\n\r\n// note\r\ntwo" becomes "one\ntwo".
                string commands = string.Join("\n",
                    (ScriptBox.Text ?? "")
                        .Replace("\r\n", "\n").Replace('\r', '\n')
                        .Split('\n')
                        .Select(l => l.Trim())
                        .Where(l => l.Length > 0 && !l.StartsWith("//", StringComparison.Ordinal)));

                // _httpUri is the /control?cmd=… part alone and _httpUrl is the full address built
                // from it; each copy button takes one of them.
                _httpUri = RemoteControl.BuildControlUri(commands);
                _httpUrl = RemoteControl.BuildControlUrl(_vm, _httpUri);
                HttpUrlText.Text = _httpUrl;

                // The address is still shown when external control is off; the hint only warns
                // that it will be refused.
                if (!RemoteControl.ControlEnabled)
                {
                    hint = "External control is switched off, so this address is refused "
                         + "until you switch it on in Settings → Remote.";
                }
            }

            HttpHintText.Text = hint;
            HttpHintText.IsVisible = hint.Length > 0;
            BtnCopyUrl.IsEnabled = _httpUrl != null;
            BtnCopyCompanion.IsEnabled = _httpUri != null;
        }

        private void OnCopyUrlClick(object sender, RoutedEventArgs e) => CopyToClipboardAsync(_httpUrl, "Address copied.");

        private void OnCopyCompanionClick(object sender, RoutedEventArgs e) => CopyToClipboardAsync(
                _httpUri, "Copied for the Companion URI field.");

        /// <summary>
        /// Returns quietly when there is no clipboard or nothing to copy; otherwise the status line
        /// reports success or the exception's message.
        /// </summary>
        private async Task CopyToClipboardAsync(string text, string done)
        {
            Avalonia.Input.Platform.IClipboard clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard is null || string.IsNullOrEmpty(text))
            {
                return;
            }
            try
            {
                // The text travels as a single text-format item inside a DataTransfer.
                var item = new Avalonia.Input.DataTransferItem();
                item.Set(Avalonia.Input.DataFormat.Text, text);
                var data = new Avalonia.Input.DataTransfer();
                data.Add(item);
                await clipboard.SetDataAsync(data);
                LblStatus.Text = done;
            }
            catch (Exception ex)
            {
                LblStatus.Text = $"Copy failed: {ex.Message}";
            }
        }

        private void OnDryRunClick(object sender, RoutedEventArgs e)
        {
            // An invalid script stops here, and the list keeps the errors that Validate just
            // wrote.
            if (!Validate(announceSuccess: false))
            {
                return;
            }

            // Describe over the steps — built the same way the run builds them,
            // so the two cannot drift apart.
            var (steps, _) = ControllerScript.Parse(ScriptBox.Text);

            _errorLines.Clear();
            OutputList.Items.Clear();
            LblOutputTitle.Text = "Dry run — nothing is sent";

            // Describe returns one block of text, split here into one row per line; _errorLines is
            // empty, so clicking these rows moves nothing.
            foreach (string line in ControllerScript.Describe(steps).Replace("\r\n", "\n").Split('\n'))
            {
                OutputList.Items.Add(line);
            }
        }

        /// <summary>
        /// An async event handler; every exception from the run is caught inside, so none leaves
        /// the handler.
        /// </summary>
        private async void OnRunClick(object sender, RoutedEventArgs e)
        {
            // _running is tested before Validate, so a click during a run neither starts a second
            // run nor redraws the messages.
            if (_running || !Validate(announceSuccess: false))
            {
                return;
            }

            _running = true;
            BtnRun.IsEnabled = false;
            LblStatus.Text = "Running…";

            try
            {
                // The runner takes the raw text and parses it itself, not the steps Validate
                // produced.
                ScriptRunResult result = await ControllerScriptRunner.RunTextAsync(ScriptBox.Text);

                _errorLines.Clear();
                OutputList.Items.Clear();
                LblOutputTitle.Text = "Run result";

                if (result.Ok)
                {
                    OutputList.Items.Add("Done — every command was accepted.");
                    LblStatus.Text = "Done";
                }
                else
                {
                    // One row per failed command; _errorLines was cleared above, so these rows do
                    // not jump to a line.
                    foreach (string line in result.Errors)
                    {
                        OutputList.Items.Add(line);
                    }
                    LblStatus.Text = result.Errors.Count == 1
                        ? "1 command failed"
                        : $"{result.Errors.Count} commands failed";
                }
            }
            catch (Exception ex)
            {
                LblStatus.Text = $"Run error: {ex.Message}";
            }
            finally
            {
                // Runs even when the runner throws, so Run is always enabled again afterwards.
                _running = false;
                BtnRun.IsEnabled = true;
            }
        }

        private void OnOutputSelected(object sender, SelectionChangedEventArgs e)
        {
            // Only the rows that are error messages have a line to jump to.
            int row = OutputList.SelectedIndex;
            // Rows past the error count, such as success notes and dry-run or run lines, fall
            // outside _errorLines and are ignored.
            if (row < 0 || row >= _errorLines.Count)
            {
                return;
            }
            JumpToLine(_errorLines[row]);
        }

        private void JumpToLine(int line)
        {
            string text = ScriptBox.Text ?? "";
            int target = 0;
            for (int l = 1; l < line && target < text.Length; l++)
            {
                int newline = text.IndexOf('\n', target);
                if (newline < 0)
                {
                    break;
                }
                target = newline + 1;
            }

            ScriptBox.CaretIndex = Math.Min(target, text.Length);
            ScriptBox.Focus();
        }

        // Which commands are offered.
        private const string FilterAll = "All commands";
        /// <summary>
        /// IsCommandShown compares the selected item against these same strings, so each label is
        /// both what the box shows and what is matched.
        /// </summary>
        private const string FilterController = "GoStream Controller";
        private const string FilterTitler = "FENVONEX Titler";
        private const string FilterPlayout = "Playout";

        // The list's title when it offers the playout items.
        private const string PlayoutItemsKind = "Playout items";

        private void OnSearchChanged(object sender, TextChangedEventArgs e) => ApplyFilter();

        private void OnClearSearchClick(object sender, RoutedEventArgs e)
        {
            // ApplyFilter is also called directly, so the list is rebuilt even when the box was
            // already empty.
            SearchBox.Text = "";
            ApplyFilter();
            SuggestList.Focus();
        }

        /// <summary>
        /// Shows only the items that contain the search text.
        /// </summary>
        private void ApplyFilter()
        {
            // Matching is a case-insensitive substring test anywhere in the candidate, so "load"
            // finds "videoload"; an empty or all-space search shows every candidate.
            string search = (SearchBox.Text ?? "").Trim();

            SuggestList.Items.Clear();
            foreach (string candidate in _candidates)
            {
                if (search.Length == 0
                    || candidate.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    SuggestList.Items.Add(candidate);
                }
            }
        }

        /// <summary>
        /// Works out what the text at the caret is and offers matching items —
        /// which inputs to switch when the command takes one, which FENVONEX Titler
        /// modules when a module is asked for, otherwise the command names.
        /// </summary>
        private void RefreshSuggestions()
        {
            // What is on the current line, and which word of it the caret is in.
            var (command, wordIndex, words) = CaretContext();

            // Rebuilt from scratch on every call; SetSuggestKind below may clear the search before
            // ApplyFilter runs.
            _candidates.Clear();

            // The form and description of the command once its name is complete.
            ScriptCommandInfo known = wordIndex == 0 ? null : ControllerScript.Find(command);

            // The syntax hint appears only once the caret is past the first word, so a half-typed
            // name cannot match a different command.
            LblHint.Text = known != null
                ? $"{known.Syntax}   —   {known.Description}"
                : $"One command per line. Pick a command on the right to see its form. " +
                  $"FENVONEX Titler commands: {TitlerCommandCatalog.Source}.";

            // The branches are tried in order and the first match wins; all but the module branch
            // apply to the second word, and the final else, listing commands, covers the first
            // word and any word past the known arguments.
            if (wordIndex == 1 && ControllerScript.NeedsInput(command))
            {
                SetSuggestKind("Inputs");
                if (_vm != null)
                {
                    _candidates.AddRange(_vm.ProgramButtons.Select(b => b.Text));
                }
            }
            else if (wordIndex == 2 && ControllerScript.NeedsModule(command))
            {
                SetSuggestKind("FENVONEX Titler modules");
                // CaretContext has already removed the quotation marks, so a quoted template name
                // with spaces is looked up without them.
                string template = words.Count > 1 ? words[1] : "";
                if (_titlerModules.TryGetValue(template, out var modules))
                {
                    _candidates.AddRange(modules);
                }
            }
            else if (wordIndex == 1
                     && (command.Equals("audioon", StringComparison.OrdinalIgnoreCase)
                         || command.Equals("audiooff", StringComparison.OrdinalIgnoreCase)))
            {
                // The audio channel names, each once.
                SetSuggestKind("Audio channels");
                if (_vm != null)
                {
                    _candidates.AddRange(_vm.AudioMixerChannels
                        .Select(c => c.Label)
                        .Where(l => !string.IsNullOrWhiteSpace(l))
                        .Distinct(StringComparer.OrdinalIgnoreCase));
                }
            }
            else if (wordIndex == 1 && command.Equals("videoload", StringComparison.OrdinalIgnoreCase))
            {
                // Every file name any player group refers to, once each, sorted.
                SetSuggestKind("Videos");
                // File names come from the first player's groups and, only when a second player
                // exists, from its groups as well; duplicates are removed without regard to case,
                // and the result is sorted.
                _candidates.AddRange(
                    (PlayerStateStore.Groups0
                        .Concat(PlayerStateStore.HasSecondPlayer ? PlayerStateStore.Groups1 : Enumerable.Empty<PlayerGroupItem>()))
                        .SelectMany(g => g.OriginalMembers)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .OrderBy(f => f, StringComparer.OrdinalIgnoreCase));
            }
            else if (wordIndex == 1
                     && (command.Equals("videoplay", StringComparison.OrdinalIgnoreCase)
                         || command.Equals("videopause", StringComparison.OrdinalIgnoreCase)
                         || command.Equals("videostop", StringComparison.OrdinalIgnoreCase)))
            {
                SetSuggestKind("Players");
                // Player numbers are offered as text: 1 always, and 2 only when a second player is
                // present.
                _candidates.Add("1");
                if (PlayerStateStore.HasSecondPlayer)
                {
                    _candidates.Add("2");
                }
            }
            else if (wordIndex == 1 && command.Equals("msanim", StringComparison.OrdinalIgnoreCase))
            {
                SetSuggestKind("Multisource Animation presets");
                _candidates.AddRange(MultiSourceAnimationService.Presets
                    .Select(p => p.DisplayName).Distinct(StringComparer.OrdinalIgnoreCase));
            }
            else if (wordIndex == 1 && command.Equals("playitem", StringComparison.OrdinalIgnoreCase))
            {
                // The names PlayItem plays — the items as the operator named them.
                SetSuggestKind(PlayoutItemsKind);
                _candidates.AddRange(PlayoutStore.Active.Items
                    .Select(i => i.DisplayName).Distinct(StringComparer.OrdinalIgnoreCase));
            }
            else if (wordIndex == 1 && ControllerScript.NeedsTemplate(command))
            {
                SetSuggestKind("FENVONEX Titler templates");
                _candidates.AddRange(_titlerTemplates);
            }
            else
            {
                // Otherwise the commands, narrowed by the filter.
                SetSuggestKind("Commands");
                // Names come from the full command catalog, kept only when IsCommandShown passes
                // for the selected filter, and sorted without regard to case.
                _candidates.AddRange(ControllerScript.Commands
                    .Where(IsCommandShown)
                    .Select(c => c.Name)
                    .OrderBy(n => n, StringComparer.OrdinalIgnoreCase));
            }

            // The filter only when the list offers the commands.
            CommandFilterBox.IsEnabled = _suggestKind == "Commands";

            // Runs last, so the current search text narrows the new candidates.
            ApplyFilter();
        }

        /// <summary>Whether a command belongs under the selected filter.</summary>
        private bool IsCommandShown(ScriptCommandInfo info)
        {
            // Playout list commands appear under both the titler and the playout filter; any other
            // choice, including All commands or no selection, shows every command.
            var choice = CommandFilterBox.SelectedItem as string;
            if (choice == FilterController)
            {
                return info.Group == ScriptCommandGroup.Controller
                    || info.Group == ScriptCommandGroup.Script;
            }
            if (choice == FilterTitler)
            {
                return info.Group == ScriptCommandGroup.Titler
                    || info.Group == ScriptCommandGroup.Playout;
            }
            if (choice == FilterPlayout)
            {
                return info.Group == ScriptCommandGroup.Playout
                    || info.Group == ScriptCommandGroup.Playout;
            }

            return true;
        }

        private void OnCommandFilterChanged(object sender, SelectionChangedEventArgs e)
        {
            // Returns while SuggestList is still null, so a selection change before the controls
            // exist does nothing.
            if (SuggestList is null)
            {
                return;
            }
            RefreshSuggestions();
        }

        /// <summary>
        /// What the list suggests changed — the title names it, and a search
        /// clears, for its text would otherwise filter the new list by terms
        /// about the old one.
        /// </summary>
        private void SetSuggestKind(string kind)
        {
            LblSuggestTitle.Text = kind;

            // The title is set every time, but the search is cleared only when the kind really
            // changes, so moving within the same argument keeps the operator's search.
            if (_suggestKind == kind)
            {
                return;
            }
            _suggestKind = kind;

            if (!string.IsNullOrEmpty(SearchBox.Text))
            {
                SearchBox.Text = "";
            }
        }

        /// <summary>
        /// The line the caret is on up to the caret, in words: text between
        /// quotation marks counts as one word, and the index counts the words
        /// already ended by a space.
        /// </summary>
        private (string command, int wordIndex, List<string> words) CaretContext()
        {
            // Only the text before the caret is read, so words after the caret never count.
            string text = ScriptBox.Text ?? "";
            int caret = Math.Clamp(ScriptBox.CaretIndex, 0, text.Length);

            // Searching back from caret - 1 finds the newline that ends the previous line, and + 1
            // steps past it (or turns -1 into 0 on the first line); at caret 0 a newline at
            // position 0 would give a start past the caret, so it is forced to 0.
            int lineStart = text.LastIndexOf('\n', Math.Max(0, caret - 1)) + 1;
            if (caret == 0)
            {
                lineStart = 0;
            }
            string line = text[lineStart..caret];

            int index = 0;
            bool inWord = false;
            bool quoted = false;
            var words = new List<string>();
            var word = new StringBuilder();

            foreach (char ch in line)
            {
                // A straight or typographic double quotation mark switches quoting and is dropped
                // from the word; inside quotes spaces are kept, so "a b" c gives the words a b and
                // c.
                if (ch == '"' || ch == '\u201C' || ch == '\u201D' || ch == '\u201E')
                {
                    quoted = !quoted;
                    inWord = true;
                    continue;
                }
                // An unquoted space ends the current word and counts it; a run of spaces counts
                // once, because inWord is already false after the first.
                if (!quoted && char.IsWhiteSpace(ch))
                {
                    if (inWord)
                    {
                        words.Add(word.ToString());
                        index++;
                        inWord = false;
                        word.Clear();
                    }
                    continue;
                }
                inWord = true;
                word.Append(ch);
            }
            // The word under the caret is listed but not counted, so the index is the number of
            // words finished before the caret: "one " gives index 1 with words [one], and "one tw"
            // gives index 1 with words [one, tw].
            if (inWord)
            {
                words.Add(word.ToString());
            }

            // An empty line gives an empty command and index 0, which puts the list back on
            // commands.
            return (words.Count > 0 ? words[0] : "", index, words);
        }

        /// <summary>
        /// Puts the selected item into the text, replacing the word the caret
        /// is in.
        /// </summary>
        private void OnSuggestionChosen(object sender, RoutedEventArgs e)
        {
            // Both the Insert button and a double-click land here; with no selected item nothing
            // happens.
            if (!(SuggestList.SelectedItem is string selected))
            {
                return;
            }

            string text = ScriptBox.Text ?? "";
            int caret = Math.Clamp(ScriptBox.CaretIndex, 0, text.Length);

            // The start of the word the caret is in (an empty one when the
            // user already typed a space).
            int wordStart = caret;
            // The scan goes back to the previous whitespace and ignores quotation marks, so inside
            // a quoted name with spaces only the part after its last space is replaced.
            while (wordStart > 0 && !char.IsWhiteSpace(text[wordStart - 1])
                                 && text[wordStart - 1] != '\n')
            {
                wordStart--;
            }

            // A name with a space in it is written between quotation marks.
            string replacement = selected.Contains(' ') ? $"\"{selected}\"" : selected;
            // A trailing space is added unless the text after the caret already starts with one,
            // so choosing my clip after "videoload my" gives videoload "my clip" with the caret
            // ready for the next word.
            bool nextWordPresent = text.Substring(caret).StartsWith(" ");
            if (!nextWordPresent)
            {
                replacement += " ";
            }

            // _loading keeps this replacement from restarting the timer through TextChanged; the
            // timer is restarted below, after the caret is in place.
            _loading = true;
            ScriptBox.Text = text[..wordStart] + replacement + text[caret..];
            ScriptBox.CaretIndex = wordStart + replacement.Length;
            _loading = false;
            ScriptBox.Focus();

            // The refresh follows the new caret, so after a command name is inserted the list
            // moves on to that command's first argument.
            RefreshSuggestions();
            _checkTimer.Stop();
            _checkTimer.Start();
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            // In the console the result is always null; in editor mode it is the text, an empty
            // string rather than null when the box holds nothing.
            Close(_consoleMode ? null : ScriptBox.Text ?? "");
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            // Returns null, the same result the console gives on Close; the button is shown only
            // in editor mode.
            Close(null);
        }
    }
}
