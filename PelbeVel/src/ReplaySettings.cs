/*
 * Holds replay options as plain settable properties with defaults: automatic Mix transitions at
 * rate 1.0, with clips deleted on close.
 */
namespace PelbeVel
{
    public class ReplaySettings
    {
        // Transition mode: "Auto" or "Manual" (fixed style/rate).
        public string TransitionMode { get; set; } = "Auto";
        public string TransitionStyle { get; set; } = "Mix";   // e.g. "Mix"
        public double TransitionRate { get; set; } = 1.0;
        public bool DeleteClipsOnClose { get; set; } = true;
        public bool DskOffDuringReplay { get; set; } = false;
    }
}
