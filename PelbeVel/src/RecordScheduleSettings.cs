/*
 * Holds the settings of a scheduled recording, with times kept as hour-minute-second strings, plus
 * a copy method so edits can be made without touching the original.
 */
namespace PelbeVel
{
    public class RecordScheduleSettings
    {
        public bool Enabled { get; set; }
        public string StartDate { get; set; } = "";
        public string StartTime { get; set; } = "20:00:00";
        public string StopTime { get; set; } = "21:00:00";
        public int StopAfterMinutes { get; set; } = 60;
        public bool Daily { get; set; }
        public bool Iso { get; set; }
        public RecordStopMode StopMode { get; set; }

        /// <summary>
        /// Shallow copy. Strings are immutable, so changing a string on the copy leaves the
        /// original unchanged.
        /// </summary>
        public RecordScheduleSettings Clone()
        {
            return (RecordScheduleSettings)MemberwiseClone();
        }
    }
}
