/*
 * Turns script text into checked steps. Parse normalises line endings, Tokenize splits each line
 * into words, Find looks up the first word in the combined command list, the argument count is
 * checked, and BuildStep (or BuildTitlerStep for Titler-group commands) checks the arguments and
 * stores them in a ScriptStep. Every problem becomes a ScriptError tied to its script line, and
 * parsing carries on with the next line, so one call reports all errors at once. Summary and
 * Describe build the tab caption and a readable listing from Parse's results. QuoteArgument
 * produces text that Tokenize reads back as a single word. The class holds no mutable state; the
 * command list is rebuilt from the static arrays and the titler catalogue each time Commands is
 * read.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace PelbeVel
{
    /// The commands of the command-script language.
    ///
    /// A command script is a plain text file with one command per line. This class
    /// knows the commands, how a line is split into commands, and how a command is
    /// checked.
    public static class ControllerScript
    {
        /// The counters shown on the text modules are 16-bit.
        public const int MinCounter = 0;
        /// <summary>
        /// Also the upper bound for a textinc or textdec amount and for a "row" value in
        /// BuildTitlerStep.
        /// </summary>
        public const int MaxCounter = 65535;

        /// A wait longer than this is presumably a mistake (milliseconds).
        public const int MaxWaitMs = 600_000;

        const ScriptCommandGroup C = ScriptCommandGroup.Controller;
        const ScriptCommandGroup S = ScriptCommandGroup.Script;
        const ScriptCommandGroup P = ScriptCommandGroup.Playout;

        /// FENVONEX Titler command catalogue — one source of truth for the language,
        /// the editor's clickable command palette and the syntax compliance
        /// checker.
        public static IReadOnlyList<ScriptCommandInfo> Commands
        {
            get
            {
                // Built anew on every read: own commands first, then the titler catalogue, then
                // the two counter commands only where the catalogue has no command of that name.
                // Because Find returns the first match, an own command shadows a catalogue entry
                // with the same name.
                var titler = TitlerCommandCatalog.Commands;
                return OwnCommands
                    .Concat(titler)
                    .Concat(TitlerExtras.Where(x => titler.All(t => t.Name != x.Name)))
                    .ToList();
            }
        }

        /// <summary>
        /// False for an unknown command, since a null lookup never equals Titler; NeedsModule below
        /// behaves the same way.
        /// </summary>
        public static bool IsTitler(string command) => Find(command)?.Group == ScriptCommandGroup.Titler;

        public static bool NeedsModule(string command) => Find(command)?.TitlerTarget == TitlerTarget.Module;

        public static bool NeedsTemplate(string command)
        {
            // Module commands take a template too, so both targets count here, while NeedsModule
            // is true only for Module.
            var t = Find(command)?.TitlerTarget;
            return t is TitlerTarget.Template or TitlerTarget.Module;
        }

        /// <summary>
        /// Only pgm and pvw take an input, compared without regard to case; the command list is not
        /// consulted.
        /// </summary>
        public static bool NeedsInput(string command) =>
            command.Equals("pgm", System.StringComparison.OrdinalIgnoreCase) ||
            command.Equals("pvw", System.StringComparison.OrdinalIgnoreCase);

        public static ScriptCommandInfo? Find(string name)
        {
            // A linear scan that ignores case. Each call reads Commands, which builds the list
            // again, so every lookup rebuilds it. Returns null when no name matches.
            foreach (var c in Commands)
                if (string.Equals(c.Name, name, System.StringComparison.OrdinalIgnoreCase))
                    return c;
            return null;
        }

        // Straight and typographic quotes both work: a script usually reaches the
        // application through a text editor that turns "..." into “...” all
        // on its own.
        const string QuoteChars = "\"“”„‟";

        /// <summary>
        /// Any character of QuoteChars opens or closes a quoted word, and the two marks need not
        /// match, so a word opened with “ and closed with a straight quote is accepted.
        /// </summary>
        static bool IsQuote(char c) => QuoteChars.IndexOf(c) >= 0;

        /// Quotes an argument for the text box — only when it needs it.
        public static string QuoteArgument(string value)
        {
            // Left bare only when Tokenize would read it back as the same single word: non-empty,
            // with no whitespace, no quote mark and no // that would start a comment. For example
            // MP1 stays MP1, while My Clip becomes "My Clip".
            if (value.Length > 0 &&
                !value.Any(c => char.IsWhiteSpace(c) || IsQuote(c)) &&
                !value.Contains("//"))
                return value;
            // An empty value becomes "" so it still counts as an argument. A straight quote inside
            // is doubled, so a"b becomes "a""b", which Tokenize reads back as a"b.
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// True at a // pair; the bounds check keeps a lone trailing slash from reading past the
        /// end of the line.
        /// </summary>
        static bool IsComment(string line, int i) => line[i] == '/' && i + 1 < line.Length && line[i + 1] == '/';

        /// Splits a line into its words. A quoted part is one word. Returns false
        /// when a quote is not closed.
        static bool Tokenize(string line, List<string> tokens, out string? error)
        {
            error = null;
            int i = 0;
            // Outside quotes, whitespace separates words and // ends the line. Inside quotes
            // neither rule applies, so "a // b" is one word.
            while (i < line.Length)
            {
                if (char.IsWhiteSpace(line[i])) { i++; continue; }
                if (IsComment(line, i)) break;

                if (IsQuote(line[i]))
                {
                    // Skips the opening mark; the word then collects characters up to a closing
                    // mark.
                    i++;
                    var word = new StringBuilder();
                    bool closed = false;
                    while (i < line.Length)
                    {
                        if (IsQuote(line[i]))
                        {
                            // Two quote marks in a row stand for one literal quote. It is always
                            // stored as a straight quote, whatever marks were typed, so "say
                            // ""hi""" yields say "hi".
                            if (i + 1 < line.Length && IsQuote(line[i + 1]))
                            {
                                word.Append('"');
                                i += 2;
                                continue;
                            }
                            i++;
                            closed = true;
                            break;
                        }
                        word.Append(line[i]);
                        i++;
                    }
                    // Reaching the end of the line inside a quote fails the whole line. Words
                    // already added stay in the list, but Parse clears it before the next line and
                    // builds no step from them.
                    if (!closed)
                    {
                        error = "unclosed quotation mark";
                        return false;
                    }
                    // An empty quoted word "" is still added, so it counts toward the argument
                    // total; commands that need a name then reject it through Required.
                    tokens.Add(word.ToString());
                }
                else
                {
                    // An unquoted word ends at whitespace or //, but not at a quote mark, so ab"c
                    // is one word with the quote kept. A closing quote directly followed by text,
                    // as in "ab"cd, gives the two words ab and cd.
                    int start = i;
                    while (i < line.Length && !char.IsWhiteSpace(line[i]) && !IsComment(line, i))
                        i++;
                    tokens.Add(line.Substring(start, i - start));
                }
            }
            return true;
        }

        /// Reads a script into its steps. Comment lines are dropped.
        public static (List<ScriptStep> Steps, List<ScriptError> Errors) Parse(string text)
        {
            var steps = new List<ScriptStep>();
            var errors = new List<ScriptError>();

            // Null, empty or whitespace-only text gives two empty lists without any splitting.
            if (string.IsNullOrWhiteSpace(text))
                return (steps, errors);

            // Both CRLF and a lone CR become LF, so a script from any platform splits the same
            // way. The script line reported in errors is the index plus one.
            var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            var tokens = new List<string>();

            for (int i = 0; i < lines.Length; i++)
            {
                int number = i + 1;
                tokens.Clear();

                // A tokenizing failure records an error and moves on, so later lines are still
                // checked.
                if (!Tokenize(lines[i], tokens, out var tokenError))
                {
                    errors.Add(new ScriptError(number, tokenError ?? "invalid line"));
                    continue;
                }
                if (tokens.Count == 0)
                    continue; // an empty line or a comment line

                // Find matches without regard to case; the step later stores the catalogue
                // spelling, lower-cased, not what was typed.
                var command = Find(tokens[0]);
                if (command == null)
                {
                    errors.Add(new ScriptError(number, "unknown command \"" + tokens[0] + "\""));
                    continue;
                }

                int args = tokens.Count - 1;
                // The count leaves out the command word. For example, macro with no argument
                // reports that "macro" expects 1 argument(s) but got 0, followed by its syntax,
                // and loadall shows its range as 1-2.
                if (args < command.MinArgs || args > command.MaxArgs)
                {
                    var expected = command.MinArgs == command.MaxArgs
                        ? command.MinArgs.ToString()
                        : command.MinArgs + "-" + command.MaxArgs;
                    errors.Add(new ScriptError(number,
                        "\"" + command.Name + "\" expects " + expected + " argument(s) but got " + args +
                        "   (" + command.Syntax + ")"));
                    continue;
                }

                // When BuildStep returns null it has already added its own error, so nothing more
                // is recorded here.
                var step = BuildStep(command, tokens, number, errors);
                if (step != null)
                    steps.Add(step);
            }

            return (steps, errors);
        }

        static ScriptStep? BuildStep(ScriptCommandInfo info, List<string> tokens, int line, List<ScriptError> errors)
        {
            // A missing argument reads as an empty string, so optional arguments need no bounds
            // checks and Required sees an absent one as empty.
            string Arg(int n) => n < tokens.Count ? tokens[n] : "";

            // Command is the lower-cased catalogue name, which is the key for this switch and for
            // the one in Describe; Line keeps the script line for the listing.
            var step = new ScriptStep { Command = info.Name.ToLowerInvariant(), Line = line };

            switch (step.Command)
            {
                case "pgm":
                case "pvw":
                    if (!Required(Arg(1), "input", line, errors)) return null;
                    step.Value = Arg(1);
                    break;

                case "cut":
                case "auto":
                case "replay":
                case "replayin":
                case "replayout":
                case "replaylive":
                    break;

                case "loadall":
                    step.Value = Arg(1);
                    // The slot defaults to 1 and must be 1 to 999 when given; the folder is stored
                    // as typed, even when it is an empty quoted word.
                    step.Number = 1;
                    if (tokens.Count > 2)
                    {
                        if (!TryNumber(Arg(2), 1, 999, out int slot))
                        {
                            errors.Add(new ScriptError(line,
                                "\"" + Arg(2) + "\" is not a slot number"));
                            return null;
                        }
                        step.Number = slot;
                    }
                    step.HasNumber = true;
                    break;

                case "macro":
                    // TryNumber uses the invariant culture and allows surrounding spaces and a
                    // leading sign, so +5 is accepted as 5, while 1000 or abc fails.
                    if (!TryNumber(Arg(1), 1, 999, out int macro))
                    {
                        errors.Add(new ScriptError(line,
                            "\"" + Arg(1) + "\" is not a macro number"));
                        return null;
                    }
                    step.Number = macro;
                    step.HasNumber = true;
                    break;

                case "msanim":
                    if (!Required(Arg(1), "preset name", line, errors)) return null;
                    step.Value = Arg(1);
                    break;

                case "audioon":
                case "audiooff":
                    if (!Required(Arg(1), "audio channel", line, errors)) return null;
                    step.Value = Arg(1);
                    break;

                case "videoload":
                    if (!Required(Arg(1), "video file name", line, errors)) return null;
                    step.Value = Arg(1);
                    break;

                case "videoplay":
                case "videostop":
                case "videopause":
                    // Only players 1 and 2 are accepted; any other value is rejected with the hint
                    // shown.
                    if (!TryNumber(Arg(1), 1, 2, out int player))
                    {
                        errors.Add(new ScriptError(line,
                            "\"" + Arg(1) + "\" is not a player — use 1 or 2"));
                        return null;
                    }
                    step.Number = player;
                    step.HasNumber = true;
                    break;

                case "playitem":
                    if (!Required(Arg(1), "item name", line, errors)) return null;
                    step.Value = Arg(1);
                    break;

                case "nextitem":
                case "previtem":
                case "playoutstop":
                    break;

                case "wait":
                    // Zero is allowed and MaxWaitMs is the upper bound, so wait 1500 stores 1500,
                    // while wait 700000 is an error.
                    if (!TryNumber(Arg(1), 0, MaxWaitMs, out int wait))
                    {
                        errors.Add(new ScriptError(line,
                            "\"" + Arg(1) + "\" is not a whole number between 0 and " + MaxWaitMs));
                        return null;
                    }
                    step.Number = wait;
                    step.HasNumber = true;
                    break;

                // These two are handled here rather than in BuildTitlerStep, whether their entry
                // comes from the catalogue or from TitlerExtras.
                case "textinc":
                case "textdec":
                    // Template and module are checked in that order, so when both are empty only
                    // the template error is reported.
                    if (!Required(Arg(1), "template", line, errors)) return null;
                    if (!Required(Arg(2), "module", line, errors)) return null;
                    step.Target = Arg(1);
                    step.Module = Arg(2);
                    // The amount defaults to 1 and must lie between 1 and MaxCounter when given.
                    // For example, textinc Shop Price 5 stores Target Shop, Module Price and
                    // Number 5.
                    step.Number = 1;
                    if (tokens.Count > 3)
                    {
                        if (!TryNumber(Arg(3), 1, MaxCounter, out int amount))
                        {
                            errors.Add(new ScriptError(line,
                                "\"" + Arg(3) + "\" is not a whole number between 1 and " + MaxCounter));
                            return null;
                        }
                        step.Number = amount;
                    }
                    step.HasNumber = true;
                    break;

                default:
                    // Titler commands without a case of their own are checked generically, by
                    // their target and their value kind.
                    return info.Group == ScriptCommandGroup.Titler ? BuildTitlerStep(info, step, tokens, line, errors) : null;
            }

            return step;
        }

        static ScriptStep? BuildTitlerStep(ScriptCommandInfo info, ScriptStep step, List<string> tokens, int line, List<ScriptError> errors)
        {
            string Arg(int n) => n < tokens.Count ? tokens[n] : "";
            // next walks the arguments in order: the template first, then the module, then the
            // value. So the value is the third argument for a Module command, the second for a
            // Template command and the first for any other.
            int next = 1;
            if (info.TitlerTarget is TitlerTarget.Template or TitlerTarget.Module)
            {
                if (!Required(Arg(next), "template", line, errors)) return null;
                step.Target = Arg(next++);
            }

            if (info.TitlerTarget == TitlerTarget.Module)
            {
                if (!Required(Arg(next), "module", line, errors)) return null;
                step.Module = Arg(next++);
            }

            // Commands without a value stop here, and no argument after the targets is read.
            if (info.ValueKind == "none") return step;

            // A missing value reads as empty; the text kind accepts that, while most other kinds
            // reject it.
            string value = Arg(next);
            // Each kind maps to a message suffix, or to null when the value passes. A size needs
            // two whole numbers of at least 1 joined by x, and a position two of at least 0 joined
            // by a comma, so 0x10 and -5,10 both fail. A datetime contains a space, so it must be
            // quoted in the script. Kinds not listed are accepted as they are.
            string? problem = info.ValueKind switch
            {
                "text" => null,
                "size" => IsPair(value, 'x', 1) ? null : "is not a size — use the WxH form (for example 1082x177)",
                "colour" => IsColour(value) ? null : "is not a colour — use #RRGGBB, #AARRGGBB or a colour name",
                "pixels" => TryNumber(value, 0, 100000, out _) ? null : "is not a whole number of at least 0",
                "speed" => TryNumber(value, 1, 100000, out _) ? null : "is not a whole number of at least 1",
                "onoff" => TryBool(value, out _) ? null : "is not a valid state — use on or off",
                "position" => IsPair(value, ',', 0) ? null : "is not a position — use the X,Y form (for example 266,843)",
                "time" => IsTime(value) ? null : "is not a time — use the HH:MM:SS form (for example 12:01:00)",
                "datetime" => System.DateTime.TryParseExact(value, "yyyy-MM-dd HH:mm:ss",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out _) ? null : "is not a date and time — use the yyyy-MM-dd HH:mm:ss form",
                "row" => TryNumber(value, 1, MaxCounter, out _) ? null : "is not a row number between 1 and " + MaxCounter,
                "path" => value.Trim().Length > 0 ? null : "is not a file path",
                "scoreboard" => IsScoreboard(value) ? null : "is not a scoreboard command — use 1-4 with /increase, /decrease, /reset or /rename/<text>",
                _ => null,
            };

            if (problem != null)
            {
                errors.Add(new ScriptError(line, "\"" + value + "\" " + problem));
                return null;
            }
            // on, 1 and true are all stored as the text true, and off, 0 and false as false, so
            // each state has one spelling in the step.
            if (info.ValueKind == "onoff" && TryBool(value, out bool state))
                value = state ? "true" : "false";
            step.Value = value;
            return step;
        }

        static bool IsPair(string text, char separator, int least)
        {
            // Exactly one separator is required, so 1x2x3 splits into three parts and fails. Each
            // part is trimmed before the range check, and int.MaxValue is the only upper bound.
            var parts = text.Split(separator);
            if (parts.Length != 2) return false;
            foreach (var p in parts)
                if (!TryNumber(p.Trim(), least, int.MaxValue, out _)) return false;
            return true;
        }

        /// <summary>
        /// The exact pattern takes hours, minutes and seconds separated by colons, with no days or
        /// fractions; 12:01:00 passes.
        /// </summary>
        static bool IsTime(string text) { return System.TimeSpan.TryParseExact(text, @"hh\:mm\:ss", CultureInfo.InvariantCulture, out _); }

        static bool IsScoreboard(string text)
        {
            // The number is the text before the first slash, so a missing slash, or one in first
            // place, fails at once. 2/increase passes, 5/reset fails the 1 to 4 range, and
            // 3/rename/ fails because rename needs text after it. The action words are compared
            // with case.
            int slash = text.IndexOf('/');
            if (slash < 1) return false;
            if (!TryNumber(text.Substring(0, slash), 1, 4, out _))
                return false;
            string action = text.Substring(slash + 1);
            if (action is "increase" or "decrease" or "reset") return true;
            return action.StartsWith("rename/", System.StringComparison.Ordinal) && action.Length > "rename/".Length;
        }

        static bool Required(string value, string name, int line, List<ScriptError> errors)
        {
            // A value of only whitespace counts as empty; the message then reads, for example, the
            // input name cannot be empty.
            if (value.Trim().Length > 0)
                return true;
            errors.Add(new ScriptError(line, "the " + name + " name cannot be empty"));
            return false;
        }

        /// <summary>
        /// Both ends of the range are inclusive. NumberStyles.Integer permits leading and trailing
        /// white space and a leading sign, but no thousands separators or decimals.
        /// </summary>
        static bool TryNumber(string text, int min, int max, out int value) =>
            int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) &&
            value >= min && value <= max;

        static bool TryBool(string text, out bool value)
        {
            // Matching ignores case and surrounding spaces; value is false whenever the method
            // returns false.
            switch (text.Trim().ToLowerInvariant())
            {
                case "on": case "true": case "1": value = true; return true;
                case "off": case "false": case "0": value = false; return true;
                default: value = false; return false;
            }
        }

        /// <summary>
        /// Blank input is rejected before the call; all other parsing, hex forms and colour names
        /// alike, is left to Avalonia's Color.TryParse on the trimmed text.
        /// </summary>
        static bool IsColour(string text) =>
            text.Trim().Length > 0 && Avalonia.Media.Color.TryParse(text.Trim(), out _);

        /// One line in the tabs: the first command of the script and how
        /// many more there are. A script with an error shows it on its tab.
        public static string Summary(string? text)
        {
            // Null is read as empty. The caption uses the first non-blank line that is not a //
            // comment, trimmed but otherwise raw, so an inline comment or a line that has an error
            // is still shown as typed.
            var (steps, errors) = Parse(text ?? "");
            var firstLine = (text ?? "")
                .Replace("\r\n", "\n")
                .Split('\n')
                .Select(l => l.Trim())
                .FirstOrDefault(l => l.Length > 0 && !l.StartsWith("//", System.StringComparison.Ordinal));

            // A script of only blank lines and comments has no such line.
            if (firstLine == null || firstLine.Length == 0)
                return "(empty script)";

            // Steps and errors both count, and one of them is the shown line. For the lines pgm 1,
            // wait 500 and cut the caption is pgm 1  (+2 more).
            int more = steps.Count + errors.Count - 1;
            var shown = more > 0 ? firstLine + "  (+" + more + " more)" : firstLine;
            // Any error, on any line, adds the suffix, even when the shown line itself is valid.
            return errors.Count > 0 ? shown + "  — has errors" : shown;
        }

        /// A readable list of the steps, one per line, with the number of
        /// commands and the total waiting time at the end.
        public static string Describe(IReadOnlyList<ScriptStep> steps)
        {
            // Each step becomes one row: Line, the script line padded to three characters, then a
            // label that depends on the command.
            if (steps.Count == 0)
                return "The script is empty — there is nothing to run.";

            var text = new StringBuilder();
            int totalWait = 0;
            foreach (var step in steps)
            {
                text.Append("Line ").Append(step.Line.ToString().PadLeft(3)).Append("   ");
                switch (step.Command)
                {
                    case "pgm":
                    case "pvw":
                        text.Append(step.Command.ToUpperInvariant()).Append("      input ").Append(step.Value);
                        break;

                    case "cut":
                    case "auto":
                        text.Append(step.Command.ToUpperInvariant());
                        break;

                    case "replay":
                        text.Append("Replay   in / out");
                        break;

                    case "replayin":
                        text.Append("Replay   in (start recording)");
                        break;

                    case "replayout":
                        text.Append("Replay   out (play on air)");
                        break;

                    case "replaylive":
                        text.Append("Replay   back to live");
                        break;

                    case "loadall":
                        // An empty folder name is shown as images.
                        text.Append("stills   load \"")
                            .Append(step.Value.Length == 0 ? "images" : step.Value)
                            .Append("\" from slot ").Append(step.Number);
                        break;

                    case "macro":
                        text.Append("macro    ").Append(step.Number);
                        break;

                    case "msanim":
                        text.Append("MS anim  \"").Append(step.Value).Append('"');
                        break;

                    case "audioon":
                    case "audiooff":
                        text.Append("audio    ").Append(step.Value).Append(step.Command == "audioon" ? " on" : " off");
                        break;

                    case "videoload":
                        text.Append("video    load \"").Append(step.Value).Append('"');
                        break;

                    case "videoplay":
                        text.Append("video    play P").Append(step.Number);
                        break;

                    case "videopause":
                        text.Append("video    pause P").Append(step.Number);
                        break;

                    case "videostop":
                        text.Append("video    stop P").Append(step.Number);
                        break;

                    case "playitem":
                        text.Append("Playout  \"").Append(step.Value).Append('"');
                        break;

                    case "nextitem":
                        text.Append("Playout  next item");
                        break;

                    case "previtem":
                        text.Append("Playout  previous item");
                        break;

                    case "playoutstop":
                        text.Append("Playout  stop");
                        break;

                    case "wait":
                        // Only wait steps add to the total. For waits of 1500 and 1000 ms the
                        // footer reads total waiting time: 2.5 s, and a total of 0 leaves that
                        // clause out.
                        totalWait += step.Number;
                        text.Append("wait ").Append(step.Number).Append(" ms");
                        break;

                    case "settext":
                        // settext has no case in BuildStep, so this relies on a catalogue command
                        // of that name with a Module target.
                        text.Append("Titler   ").Append(Where(step)).Append(" = \"").Append(step.Value).Append('"');
                        break;

                    case "textinc":
                    case "textdec":
                        text.Append("Titler   ")
                            .Append(step.Command == "textinc" ? "add " : "subtract ")
                            .Append(step.Number)
                            .Append(step.Command == "textinc" ? " to " : " from ")
                            .Append(Where(step));
                        break;

                    default:
                        // Any other Titler command shows its name, template.module and value,
                        // leaving out each part that is empty.
                        text.Append("Titler   ").Append(step.Command);
                        if (step.Target.Length > 0)
                            text.Append("  ").Append(step.Target);
                        if (step.Module.Length > 0)
                            text.Append('.').Append(step.Module);
                        if (step.Value.Length > 0)
                            text.Append(" = ").Append(step.Value);
                        break;
                }
                text.AppendLine();
            }

            // A blank line separates the rows from the footer, which counts the steps, not the
            // script lines.
            text.AppendLine();
            text.Append(steps.Count).Append(" command(s)");
            if (totalWait > 0)
                text.Append(",  total waiting time: ")
                    .Append((totalWait / 1000d).ToString("0.0", CultureInfo.InvariantCulture))
                    .Append(" s");
            return text.ToString();
        }

        /// <summary>
        /// Joins template and module with a dot, as in Shop.Price.
        /// </summary>
        static string Where(ScriptStep step) => step.Target + "." + step.Module;

        /// <summary>
        /// Entries appear in Commands in this order, ahead of the catalogue. Each gives a name, the
        /// syntax shown in argument-count errors, a description, the argument limits that Parse
        /// checks (for example 1 and 2 for loadall's optional slot) and the group. The None target
        /// and the empty value kind matter only to Titler-group commands.
        /// </summary>
        static readonly ScriptCommandInfo[] OwnCommands =
        {
            new ScriptCommandInfo("pgm", "pgm <input>", "Switches the input to Program — the same as pressing its PGM button. The input is its position in the button row (1, 2, …) or its name (e.g. MP1).", 1, 1, ScriptCommandGroup.Controller, TitlerTarget.None, ""),
            new ScriptCommandInfo("pvw", "pvw <input>", "Selects the input on Preview — the same as pressing its PVW button.", 1, 1, ScriptCommandGroup.Controller, TitlerTarget.None, ""),
            new ScriptCommandInfo("cut", "cut", "Cuts Preview to Program — the same as the Cut button.", 0, 0, ScriptCommandGroup.Controller, TitlerTarget.None, ""),
            new ScriptCommandInfo("auto", "auto", "Runs the selected transition — the same as the Auto button.", 0, 0, ScriptCommandGroup.Controller, TitlerTarget.None, ""),
            new ScriptCommandInfo("replay", "replay", "Replay In/Out — the same as the button of the Replay window: 1st run starts recording the replay clip, 2nd run stops it and plays it on air from Player 1. Replay must be on in the Replay window.", 0, 0, ScriptCommandGroup.Controller, TitlerTarget.None, ""),
            new ScriptCommandInfo("replayin", "replayin", "Replay In: starts recording the replay clip (nothing happens if it is already recording). Replay must be on in the Replay window.", 0, 0, ScriptCommandGroup.Controller, TitlerTarget.None, ""),
            new ScriptCommandInfo("replayout", "replayout", "Replay Out: stops recording the replay clip and plays it on air from Player 1.", 0, 0, ScriptCommandGroup.Controller, TitlerTarget.None, ""),
            new ScriptCommandInfo("replaylive", "replaylive", "Replay: back to the last live source at once (while recording: cancels the clip).", 0, 0, ScriptCommandGroup.Controller, TitlerTarget.None, ""),
            new ScriptCommandInfo("loadall", "loadall <folder> [slot]", "Loads the images of a folder into the Stills memory, starting at the slot (1 when omitted). The folder is inside the 'images' folder of the GoStream storage; \"sdcard/Logos\" picks the storage too.", 1, 2, ScriptCommandGroup.Controller, TitlerTarget.None, ""),
            new ScriptCommandInfo("macro", "macro <number>", "Runs a macro of the GoStream (numbered as in the Macros window).", 1, 1, ScriptCommandGroup.Controller, TitlerTarget.None, ""),
            new ScriptCommandInfo("videoload", "videoload <file name>", "Loads the video into its player (the GoStream decides which one) and leaves it paused at the start — it does not play until videoplay. The extension may be left out; a name with spaces goes in quotes.", 1, 1, ScriptCommandGroup.Controller, TitlerTarget.None, ""),
            new ScriptCommandInfo("videoplay", "videoplay <player>", "Plays (or continues) the video loaded in the player: 1 or 2.", 1, 1, ScriptCommandGroup.Controller, TitlerTarget.None, ""),
            new ScriptCommandInfo("videopause", "videopause <player>", "Pauses the video in the player: 1 or 2.", 1, 1, ScriptCommandGroup.Controller, TitlerTarget.None, ""),
            new ScriptCommandInfo("videostop", "videostop <player>", "Stops the player (1 or 2) and closes its video — the same as the Stop button of the Player window.", 1, 1, ScriptCommandGroup.Controller, TitlerTarget.None, ""),
            new ScriptCommandInfo("audioon", "audioon <channel>", "Switches the audio channel on — the same as its On button in the Audio Mixer. The channel is its name (e.g. Mic1, In2) or its position in the mixer (1, 2, …).", 1, 1, ScriptCommandGroup.Controller, TitlerTarget.None, ""),
            new ScriptCommandInfo("audiooff", "audiooff <channel>", "Switches the audio channel off — the same as its On button in the Audio Mixer.", 1, 1, ScriptCommandGroup.Controller, TitlerTarget.None, ""),
            new ScriptCommandInfo("msanim", "msanim <preset name>", "Multisource Animation: animates the MultiSource layout to the preset with this name (as shown in the Multisource Animation window). A name with spaces goes in quotes.", 1, 1, ScriptCommandGroup.Controller, TitlerTarget.None, ""),
            new ScriptCommandInfo("playitem", "playitem <name>", "Playout: runs the item of the active list with this name (its label, or the name of its video). A name with spaces goes in quotes.", 1, 1, ScriptCommandGroup.Playout, TitlerTarget.None, ""),
            new ScriptCommandInfo("nextitem", "nextitem", "Playout: runs the next item of the active list (the one marked NEXT).", 0, 0, ScriptCommandGroup.Playout, TitlerTarget.None, ""),
            new ScriptCommandInfo("previtem", "previtem", "Playout: runs the item before the running (or the last run) item of the active list.", 0, 0, ScriptCommandGroup.Playout, TitlerTarget.None, ""),
            new ScriptCommandInfo("playoutstop", "playoutstop", "Playout: stops the running item (its steps stop, its video pauses).", 0, 0, ScriptCommandGroup.Playout, TitlerTarget.None, ""),
            new ScriptCommandInfo("wait", "wait <milliseconds>", "Waits before the next command.", 1, 1, ScriptCommandGroup.Script, TitlerTarget.None, ""),
        };

        /// <summary>
        /// Added to Commands only when the titler catalogue has no command with the same name.
        /// Their counter value kind is never checked by BuildTitlerStep, because BuildStep handles
        /// both names itself.
        /// </summary>
        static readonly ScriptCommandInfo[] TitlerExtras =
        {
            new ScriptCommandInfo("textinc", "textinc <template> <module> [amount]", "FENVONEX Titler: increases the number in a text module (1 when omitted). Counts from the last value this application wrote, starting at 0.", 2, 3, ScriptCommandGroup.Titler, TitlerTarget.Module, "counter"),
            new ScriptCommandInfo("textdec", "textdec <template> <module> [amount]", "FENVONEX Titler: decreases the number in a text module (1 when omitted, never below 0).", 2, 3, ScriptCommandGroup.Titler, TitlerTarget.Module, "counter"),
        };
    }
}
