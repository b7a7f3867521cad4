/*
 * Holds saved playout state with no constructor logic, so the JSON context fills only what the
 * file contains.
 */
using System.Collections.Generic;

namespace PelbeVel;

/// <summary>Saved playout state: rundowns, view and countdown thresholds.</summary>
public class PlayoutFile
{
    public string Version { get; set; }
    /// <summary>
    /// There is no initializer, so this stays null when the file omits it.
    /// </summary>
    public List<PlayoutRundown> Rundowns { get; set; }
    public int ActiveRundown { get; set; }
    public string ViewMode { get; set; }
    public double Scale { get; set; }
    public bool Locked { get; set; }
    public bool WebControl { get; set; }
    public bool ScheduleEnabled { get; set; }
    public int WarningSeconds { get; set; }
    public int CriticalSeconds { get; set; }
}
