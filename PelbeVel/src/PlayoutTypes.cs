/*
 * The enums of a playout item: what it is, whether its source is taken to Program and how, and
 * what follows it when it ends.
 */
namespace PelbeVel;

public enum PlayoutItemKind
{
    Video,
    Action,
}

public enum PlayoutPgmMode
{
    None,
    Cut,
    Auto,
}

public enum PlayoutFollow
{
    CueNext,
    PlayNext,
}
