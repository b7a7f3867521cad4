/*
 * The outcome of checking a device message or a value against the loaded protocol map.
 */
namespace PelbeVel;

public enum ProtocolMatchResult
{
    /// <summary>The interface is known and the value fits it.</summary>
    Ok,
    /// <summary>The loaded map has no such interface.</summary>
    UnknownInterface,
    /// <summary>The interface can't be set.</summary>
    ReadOnly,
    /// <summary>The value does not fit the interface's type or range.</summary>
    ValueMismatch,
    /// <summary>The interface has no range a value could be checked against.</summary>
    NoRangeTarget,
}
