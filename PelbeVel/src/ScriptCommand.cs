/*
 * Holds the plain data a control script yields and is checked against: a parsed step per line, a
 * validation error tied to its line, and a registry entry giving each command's syntax, argument
 * bounds, group, titler target and expected value.
 */
namespace PelbeVel
{
	/// <summary>
	/// One line of a script: command, target, optional module prefix and optional <c>VALUE=</c>
	/// argument. Pure parse result; no behaviour.
	/// </summary>
	public sealed class ScriptStep
	{
		/// <summary>
		/// Strings default to empty rather than null, so an absent module or value reads as an
		/// empty string.
		/// </summary>
		public string Command { get; set; } = "";
		public string Target { get; set; } = "";
		public string Module { get; set; } = "";
		public string Value { get; set; } = "";

		/// <summary>Whether a numeric line label was present.</summary>
		public bool HasNumber { get; set; }

		/// <summary>The numeric line label, when present.</summary>
		public int Number { get; set; }

		/// <summary>
		/// Script line the step was parsed from.
		/// </summary>
		public int Line { get; set; }
	}

	/// <summary>A single validation problem, tied to the script line it was found on.</summary>
	public sealed class ScriptError
	{
		public ScriptError(int line, string message)
		{
			Line = line;
			Message = message;
		}

		public int Line { get; }
		public string Message { get; }

		public override string ToString()
		{
			return $"Line {Line}: {Message}";
		}
	}

	/// <summary>
	/// One entry in the script-command registry: verb, syntax, description, allowed argument
	/// count, group, titler target and the kind of <c>VALUE=</c> argument it takes.
	/// </summary>
	public sealed class ScriptCommandInfo
	{
		/// <summary>
		/// titlerTarget and valueKind default to None and empty, for commands that act on no titler
		/// and take no VALUE= argument.
		/// </summary>
		public ScriptCommandInfo(string name, string syntax, string description, int minArgs, int maxArgs, ScriptCommandGroup group, TitlerTarget titlerTarget = TitlerTarget.None, string valueKind = "")
		{
			Name = name;
			Syntax = syntax;
			Description = description;
			MinArgs = minArgs;
			MaxArgs = maxArgs;
			Group = group;
			TitlerTarget = titlerTarget;
			ValueKind = valueKind;
		}

		public string Name { get; }
		public string Syntax { get; }
		public string Description { get; }
		public int MinArgs { get; }
		public int MaxArgs { get; }
		public ScriptCommandGroup Group { get; }

		/// <summary>The titler target a titler-command line acts on, or <see cref="TitlerTarget.None"/>.</summary>
		public TitlerTarget TitlerTarget { get; }

		/// <summary>
		/// What <c>VALUE=</c> must carry for this command: an empty string for commands that take
		/// none, otherwise a human-readable description such as "one of on/off" or "a number".
		/// </summary>
		public string ValueKind { get; }
	}
}
