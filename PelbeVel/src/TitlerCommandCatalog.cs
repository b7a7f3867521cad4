/*
 * Supplies the titler commands offered by script autocomplete. The static constructor loads the
 * embedded JSON list once. TryApply can later swap in another list, which goes through the same
 * Parse. A list that fails to parse or has no commands never replaces the current one. Parse
 * normalises each entry (lower-cased name, target and value kind) and derives a ranking value and
 * a syntax hint from the target and value kind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace PelbeVel;

/// <summary>All titler command definitions used by the Script encoder's autocomplete. The
/// built-in list (TitlerCommands.json, embedded as a resource) is the starting point and the
/// fallback; TryApply replaces it with another valid list.</summary>
public static class TitlerCommandCatalog
{
    private const string ResourceName = "TitlerCommands.json";

    /// <summary>The current command set, built-in until a newer valid list is applied.</summary>
    public static IReadOnlyList<ScriptCommandInfo> Commands { get; private set; } = Array.Empty<ScriptCommandInfo>();

    /// <summary>Where the current list came from.</summary>
    public static string Source { get; private set; } = "built in";

    static TitlerCommandCatalog()
    {
        try
        {
            // Any failure here, including a missing resource or bad JSON, leaves Commands as the
            // empty array.
            using var stream = typeof(TitlerCommandCatalog).Assembly.GetManifestResourceStream(ResourceName);
            if (stream is not null && Parse(new StreamReader(stream).ReadToEnd()) is { } builtIn)
                Commands = builtIn;
        }
        catch (Exception) { }  // Stays empty
    }

    /// <summary>Validates and applies a cached or downloaded list. Invalid input is ignored and
    /// the current set (built-in at worst) stays active.</summary>
    public static bool TryApply(string json, string source)
    {
        var parsed = Parse(json);
        // An empty list counts as invalid too, so a list with no usable commands never clears the
        // catalog.
        if (parsed is null || parsed.Count == 0) return false;
        Commands = parsed;
        Source = source;
        return true;
    }

    private static List<ScriptCommandInfo> Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var document = JsonDocument.Parse(json);
            // The root must be an object with a "commands" array. Anything else, or any parse
            // exception, yields null.
            if (!document.RootElement.TryGetProperty("commands", out var array) || array.ValueKind != JsonValueKind.Array)
                return null;
            var result = new List<ScriptCommandInfo>();
            foreach (var element in array.EnumerateArray())
            {
                string name = Read(element, "name").Trim().ToLowerInvariant();
                // Entries with a blank name are skipped rather than failing the whole list.
                if (name.Length == 0) continue;
                // Unrecognised or missing targets fall back to Global.
                var target = Read(element, "target").ToLowerInvariant() switch
                {
                    "module" => TitlerTarget.Module,
                    "template" => TitlerTarget.Template,
                    _ => TitlerTarget.Global
                };
                string value = Read(element, "value").ToLowerInvariant();
                if (value.Length == 0) value = "none";
                // Module scores 2, Template 1 and Global 0, plus 1 when the command takes a value.
                // A module command taking text scores 3, and a global command with no value scores
                // 0. The same number is passed in both ranking positions.
                int confidence = (target == TitlerTarget.Module ? 2 : target == TitlerTarget.Template ? 1 : 0) + (value != "none" ? 1 : 0);
                result.Add(new ScriptCommandInfo(name, BuildSyntax(name, target, value), "FENVONEX Titler: " + Read(element, "description"), confidence, confidence, ScriptCommandGroup.Titler, target, value));
            }
            return result;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Missing or non-string properties read as "".
    /// </summary>
    private static string Read(JsonElement e, string property) =>
        e.TryGetProperty(property, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : "";

    // The syntax shown in the autocomplete: the template for template and module commands,
    // the module for module commands, and one placeholder per standard value kind.
    private static string BuildSyntax(string name, TitlerTarget target, string value)
    {
        string syntax = name;
        if (target is TitlerTarget.Template or TitlerTarget.Module) syntax += " <template>";
        if (target == TitlerTarget.Module) syntax += " <module>";
        string arg = value switch
        {
            "none" => "",
            "text" => "<text>",
            "colour" => "<colour>",
            "pixels" => "<pixels>",
            "speed" => "<pixels/second>",
            "position" => "<X,Y>",
            "size" => "<WxH>",
            "time" => "<HH:MM:SS>",
            "datetime" => "<yyyy-MM-dd HH:mm:ss>",
            "onoff" => "<on|off>",
            "row" => "<row>",
            "path" => "<file path>",
            "scoreboard" => "<1-4>/<increase|decrease|reset|rename/text>",
            _ => "<value>"
        };
        // A template command named "show" with value "text" yields "show <template> <text>". An
        // unknown value kind yields "<value>".
        return arg.Length > 0 ? syntax + " " + arg : syntax;
    }
}
