/*
 * The enums that describe button actions: which switcher action a list of steps belongs to, whether a
 * step runs before or after it, what a step does, and what a step's condition tests.
 */
namespace PelbeVel;

/// <summary>The switcher action a button-action list belongs to.</summary>
public enum ButtonActionTrigger
{
    Pgm,
    Pvw,
    Cut,
    Auto,
}

/// <summary>Whether a step runs before (Pre) or after (Post) the switcher action.</summary>
public enum ButtonActionPhase
{
    Pre,
    Post,
}

/// <summary>What a step does: send a switcher command, run a script, or wait.</summary>
public enum ButtonActionStepKind
{
    Action,
    Script,
    Wait,
}

/// <summary>What a step's condition tests.</summary>
public enum ButtonConditionKind
{
    PgmIs,
    PvwIs,
    Recording,
    Streaming,
    GoStreamValue,
}
