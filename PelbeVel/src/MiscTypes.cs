/*
 * Small enums used by the fader mapping, the custom button order, the record scheduler and the
 * replay window.
 */
namespace PelbeVel;

/// <summary>What a hardware fader is mapped to.</summary>
public enum FaderSourceKind
{
    NotAssigned,
    AudioMixerFader,
    AudioMixerHeadphone,
}

/// <summary>The row a custom button order belongs to (gomb funkció: button function).</summary>
public enum GombFunkcio
{
    PGM,
    PVW,
}

/// <summary>How a scheduled recording stops: after a number of minutes, or at a clock time.</summary>
public enum RecordStopMode
{
    After,
    At,
}

/// <summary>The replay engine's state.</summary>
public enum ReplayState
{
    Off,
    Ready,
    Recording,
    Loaded,
    Playing,
    OnAir,
}
