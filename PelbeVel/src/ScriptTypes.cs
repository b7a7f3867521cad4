/*
 * The enums of the script language: the group a command belongs to in the editor's palette, and
 * what a titler command addresses.
 */
namespace PelbeVel;

public enum ScriptCommandGroup
{
    Controller,
    Script,
    Playout,
    Titler,
}

public enum TitlerTarget
{
    None,
    Global,
    Template,
    Module,
}
