/*
 * Names the two control-event origins as string constants and turns a source string into a display
 * label, passing unknown sources through unchanged.
 */
namespace PelbeVel
{
	/// <summary>
	/// Origin of a control event.
	/// </summary>
	public static class ControlSources
	{
		public const string Midi = "midi";
		public const string StreamDeck = "streamdeck";

		/// <summary>Human-readable name used when showing a sender to the user.</summary>
		public static string DisplayName(string source)
		{
			return source switch
			{
				Midi => "MIDI",
				StreamDeck => "Stream Deck",
				_ => source,
			};
		}
	}
}
