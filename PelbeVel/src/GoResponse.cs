/*
 * Ids of device replies that a settings page matches in its message switch although it does not
 * send them under a command constant of its own.
 */
namespace PelbeVel;

public static class GoResponse
{
    /// <summary>The input port mode, [mode].</summary>
    public const string InputMode = "inputMode";
}
