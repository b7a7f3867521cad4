/*
 * Data shapes for multi-source layouts. MultiSourcePreset is saved and loaded through
 * AppJsonContext, and MultiSourceSettings holds the preset browser path and animation options.
 * Missing JSON keys leave the nullable members null.
 */
namespace PelbeVel;

/// <summary>
/// Saved multi-source layout: placement, fill source and the windows' inputs.
/// </summary>
public sealed class MultiSourcePreset
{
    public string? Version { get; set; }

    public string? PlaceIn { get; set; }

    public string? FillSource { get; set; }

    public VideoInputSnapshot[]? Windows { get; set; }
}
