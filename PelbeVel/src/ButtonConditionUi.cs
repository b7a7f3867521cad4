/*
 * The items of the condition and input pickers shared by the Button Actions, Triggers, Playout item
 * and Conditions windows. KindOptions lists what a condition can test, Operators gives the two
 * wordings of the chosen kind (index 1 = negated), and TryBuild turns the picked kind, operator and
 * input into a ButtonActionCondition. ButtonInputOption lists the inputs of the PGM button row.
 * Every item shows its Text, as the combo boxes have no item template.
 */
using System.Collections.Generic;
using System.Linq;

namespace PelbeVel;

/// <summary>One entry of a condition-kind combo box; a null Kind means "no condition".</summary>
public sealed class ButtonConditionKindOption
{
    public ButtonConditionKindOption(ButtonConditionKind? kind, string text)
    {
        Kind = kind;
        Text = text;
    }

    public ButtonConditionKind? Kind { get; }
    public string Text { get; }

    public override string ToString() => Text;
}

/// <summary>One entry of an input combo box: an input of the button row, or "any input" (null Value).</summary>
public sealed class ButtonInputOption
{
    public ButtonInputOption(int? value, string text)
    {
        Value = value;
        Text = text;
    }

    public int? Value { get; }
    public string Text { get; }

    public override string ToString() => Text;

    /// <summary>
    /// The inputs of the view model's PGM button row, in their order; with <paramref name="includeAny"/>
    /// an "any input" entry comes first. Empty (or only "any input") without a view model.
    /// </summary>
    public static List<ButtonInputOption> Build(MainViewModel? vm, bool includeAny)
    {
        var options = new List<ButtonInputOption>();
        if (includeAny) options.Add(new ButtonInputOption(null, "any input"));
        if (vm != null)
            options.AddRange(vm.ProgramButtons.Select(b => new ButtonInputOption(b.Value, b.Text)));
        return options;
    }
}

/// <summary>Builds the items of the condition pickers and the condition they describe.</summary>
public static class ButtonConditionUi
{
    /// <summary>
    /// The kinds a picker offers: "Always" (no condition) first when <paramref name="includeAlways"/>, then the
    /// switcher states, then "GoStream setting" when <paramref name="includeGoStream"/> (it is captured, not picked).
    /// </summary>
    public static List<ButtonConditionKindOption> KindOptions(bool includeAlways, bool includeGoStream)
    {
        var options = new List<ButtonConditionKindOption>();
        if (includeAlways) options.Add(new(null, "Always"));
        options.Add(new(ButtonConditionKind.PgmIs, "PGM"));
        options.Add(new(ButtonConditionKind.PvwIs, "PVW"));
        options.Add(new(ButtonConditionKind.Recording, "Recording"));
        options.Add(new(ButtonConditionKind.Streaming, "Live stream"));
        if (includeGoStream) options.Add(new(ButtonConditionKind.GoStreamValue, "GoStream setting"));
        return options;
    }

    /// <summary>The plain and the negated wording of a kind, in that order; none for "no condition".</summary>
    public static List<string> Operators(ButtonConditionKind? kind) => kind switch
    {
        null => new(),
        ButtonConditionKind.PgmIs or ButtonConditionKind.PvwIs => new() { "is", "is not" },
        ButtonConditionKind.GoStreamValue => new() { "=", "≠" },
        _ => new() { "is running", "is not running" },
    };

    /// <summary>Whether the kind compares against an input picked in the input box.</summary>
    public static bool NeedsInput(ButtonConditionKind? kind) =>
        kind is ButtonConditionKind.PgmIs or ButtonConditionKind.PvwIs;

    /// <summary>
    /// Builds the condition for a picked kind. False when the kind needs an input and none (or "any input")
    /// is picked, and for a GoStream setting, which only a capture can supply.
    /// </summary>
    public static bool TryBuild(ButtonConditionKind kind, bool negate, ButtonInputOption? input, out ButtonActionCondition? condition)
    {
        condition = null;
        if (kind == ButtonConditionKind.GoStreamValue) return false;
        if (NeedsInput(kind) && input?.Value == null) return false;
        condition = new ButtonActionCondition { Kind = kind, Negate = negate };
        if (NeedsInput(kind))
        {
            condition.InputValue = input!.Value;
            condition.InputName = input.Text;
        }
        return true;
    }
}
