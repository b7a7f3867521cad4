/*
 * The enums of a trigger: what starts it, how a watched value must change, how a time trigger
 * repeats, and which application event it waits for. The order of each matches the texts of the
 * trigger window's combo boxes, which cast their selected index to these values.
 */
namespace PelbeVel;

public enum TriggerKind
{
    GoStreamValue,
    Time,
    Application,
}

public enum TriggerValueMatch
{
    AnyChange,
    ChangesTo,
    ChangesFromTo,
    TurnsOn,
    TurnsOff,
    IsNoLonger,
    Is,
    ChangesFrom,
}

public enum TriggerTimeMode
{
    At,
    Every,
}

public enum TriggerAppEvent
{
    AppStarted,
    GoStreamConnected,
    GoStreamDisconnected,
    TitlerConnected,
    TitlerDisconnected,
    ReplayOn,
    ReplayOff,
    ReplayOnAir,
    ReplayBackLive,
}
