/*
 * Texts of the user interface that are kept apart from the windows that show them: the names of
 * the file types offered by the playout window's file pickers.
 */
namespace PelbeVel;

/// <summary>Shared user-interface texts.</summary>
public static class Tr
{
    /// <summary>The file type of the video files.</summary>
    public static string PlayoutPickerVideo { get; } = "Video files";

    /// <summary>The file type of the playout item files.</summary>
    public static string PlayoutPickerItemList { get; } = "Playout items";

    /// <summary>The file type of the playout list files.</summary>
    public static string PlayoutPickerList { get; } = "Playout lists";
}
