/*
 * Lists the LED velocity values a pad can show and narrows them per pad note, so each pad is
 * offered only the colours its row allows. It also gives a default velocity per note and a way to
 * coerce a stored velocity into the allowed set.
 */
using System.Linq;

namespace PelbeVel
{
    /// <summary>
    /// One APC LED velocity option (4 is red blink, 6 yellow blink; 3 is plain red,
    /// 5 plain yellow).
    /// </summary>
    public sealed class ApcLedColorOption
    {
        public ApcLedColorOption(int velocity, string name)
        {
            Velocity = velocity;
            Name = name;
        }

        public int Velocity { get; }
        public string Name { get; }
        public override string ToString() => Name;
    }

    public static class ApcLedColors
    {
        // LED velocities understood by the encoder.
        public const int Off = 0;
        public const int Green = 1;
        public const int GreenBlink = 2;
        public const int Red = 3;
        public const int RedBlink = 4;
        public const int Yellow = 5;
        public const int YellowBlink = 6;

        public static System.Collections.Generic.IReadOnlyList<ApcLedColorOption> All { get; } =
            new System.Collections.Generic.List<ApcLedColorOption>
            {
                new(Off, "Off"),
                new(Green, "Green"),
                new(GreenBlink, "Green blink"),
                new(Red, "Red"),
                new(RedBlink, "Red blink"),
                new(Yellow, "Yellow"),
                new(YellowBlink, "Yellow blink"),
            };

        // Each pad's base colour is fixed by its APC layout row (notes 82-89 are
        // green, 64-71 are red), so the picker offers just the matching family:
        // Off + that row's colour (+ its blink for the green row).
        private static readonly System.Collections.Generic.IReadOnlyList<ApcLedColorOption> OffOnly =
            new[] { Option(Off) };
        private static readonly System.Collections.Generic.IReadOnlyList<ApcLedColorOption> GreenOnly =
            new[] { Option(Off), Option(Green), Option(GreenBlink) };
        private static readonly System.Collections.Generic.IReadOnlyList<ApcLedColorOption> RedOnly =
            new[] { Option(Off), Option(Red) };

        /// <summary>
        /// Returns the shared option instance from All. First throws for a velocity that All does
        /// not list.
        /// </summary>
        private static ApcLedColorOption Option(int velocity) =>
            All.First(o => o.Velocity == velocity);

        public static System.Collections.Generic.IReadOnlyList<ApcLedColorOption> AvailableFor(int note)
        {
            if (note >= 82 && note <= 89) return GreenOnly;
            if (note >= 64 && note <= 71) return RedOnly;
            if (note == 98) return OffOnly;
            return All; // unmapped pad: keep the full set, no row is fixed
        }

        public static int DefaultVelocityFor(int note)
        {
            if (note >= 82 && note <= 89) return Green;
            if (note >= 64 && note <= 71) return Red;
            if (note == 98) return Off;
            // Unmapped notes default to Yellow, which stays valid because they are offered the
            // full set.
            return Yellow;
        }

        public static ApcLedColorOption FromVelocity(int velocity, int note)
        {
            var options = AvailableFor(note);
            // A velocity outside the pad's set falls back to the first option, which is Off in
            // every set. For example, velocity 3 on note 85 is not in the green row's set, so it
            // becomes Off.
            return options.FirstOrDefault(o => o.Velocity == velocity) ?? options[0];
        }

        /// <summary>
        /// Returns the velocity actually allowed for the note: 2 on note 70 becomes 0, while 2 on
        /// note 85 stays 2.
        /// </summary>
        public static int NormalizeVelocity(int velocity, int note) =>
            FromVelocity(velocity, note).Velocity;
    }
}
