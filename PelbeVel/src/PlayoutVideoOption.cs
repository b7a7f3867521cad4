/*
 * One video choice, with its player, group, file and missing flag.
 */
using System.Runtime.CompilerServices;

namespace PelbeVel;

/// <summary>
/// A command-grid video file paired with its player number.
/// </summary>
internal sealed class PlayoutVideoOption
{
    public int Player { get; init; }
    public string Group { get; init; } = "";
    public string File { get; init; } = "";
    public bool Missing { get; init; }

    /// <summary>
    /// Player is zero-based, so Player 0 shows as "P1".
    /// </summary>
    public override string ToString() => Missing ? "(missing) " + File : $"P{Player + 1} · {Group} · {File}";
}
