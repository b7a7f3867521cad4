/*
 * Defines a fixed list of switcher commands a button can send directly, and filters it against the
 * command map GoStreamProtocol has loaded. Switcher entries survive only if the map knows their
 * interface id. Indexed entries take their index range from the map when it supplies one. Entries
 * marked local are kept when their required interface exists, and the multisource one gets its
 * preset count from MultiSourceAnimationService. The filter queries the map on every call and
 * builds a new list each time, so results follow whichever map is currently loaded.
 */
namespace PelbeVel
{
    public static class GoStreamDirectCommands
    {
        /// <summary>
        /// Ids that IsLocalInterface and IsPlayoutInterface classify as local; of these, only the
        /// multisource id appears in the catalog below.
        /// </summary>
        public const string MultiSourceAnimationId = "vuMultiSourceAnimation";
        public const string PlayoutPlayItemId = "vuPlayoutPlayItem";
        public const string PlayoutNextId = "vuPlayoutNext";
        public const string PlayoutStopId = "vuPlayoutStop";

        /// <summary>
        /// Several entries share an interface id and differ only in ValueTemplate, for example
        /// recordStart with 0 or 1 and playPause with 1 or 0 in its second slot. Indexed entries
        /// carry a null first slot together with a label and range; the IndexMin and IndexMax given
        /// here are only defaults until the filter below replaces them.
        /// </summary>
        private static readonly IReadOnlyList<GoStreamDirectCommand> _catalog = new List<GoStreamDirectCommand>
        {
            new GoStreamDirectCommand
            {
                InterfaceId = "cutTransition",
                DisplayName = "Cut Transition"
            },
            new GoStreamDirectCommand
            {
                InterfaceId = "autoTransition",
                DisplayName = "Auto Transition"
            },
            new GoStreamDirectCommand
            {
                InterfaceId = "ftb",
                DisplayName = "Fade To Black"
            },
            new GoStreamDirectCommand
            {
                InterfaceId = "live",
                DisplayName = "Live"
            },
            new GoStreamDirectCommand
            {
                InterfaceId = "recordStart",
                DisplayName = "Record Start",
                ValueTemplate = new string?[] { "0" }
            },
            new GoStreamDirectCommand
            {
                InterfaceId = "recordStart",
                DisplayName = "ISO Record Start",
                ValueTemplate = new string?[] { "1" }
            },
            new GoStreamDirectCommand
            {
                InterfaceId = "recordStop",
                DisplayName = "Record Stop"
            },
            new GoStreamDirectCommand
            {
                InterfaceId = "readScene",
                DisplayName = "Read Scene",
                ValueTemplate = new string?[] { null },
                IndexLabel = "Scene",
                IndexMin = 0,
                IndexMax = 9
            },
            new GoStreamDirectCommand
            {
                InterfaceId = "macroRunStart",
                DisplayName = "Run Macro",
                ValueTemplate = new string?[] { null },
                IndexLabel = "Macro",
                IndexMin = 0,
                IndexMax = 99
            },
            new GoStreamDirectCommand
            {
                InterfaceId = "macroRunStop",
                DisplayName = "Stop Macro"
            },
            new GoStreamDirectCommand
            {
                InterfaceId = "playPause",
                DisplayName = "Player Play",
                ValueTemplate = new string?[] { null, "1" },
                IndexLabel = "Player",
                IndexMin = 0,
                IndexMax = 1
            },
            new GoStreamDirectCommand
            {
                InterfaceId = "playPause",
                DisplayName = "Player Pause",
                ValueTemplate = new string?[] { null, "0" },
                IndexLabel = "Player",
                IndexMin = 0,
                IndexMax = 1
            },
            new GoStreamDirectCommand
            {
                InterfaceId = "playNext",
                DisplayName = "Player Next",
                ValueTemplate = new string?[] { null },
                IndexLabel = "Player",
                IndexMin = 0,
                IndexMax = 1
            },
            new GoStreamDirectCommand
            {
                InterfaceId = "playPrev",
                DisplayName = "Player Previous",
                ValueTemplate = new string?[] { null },
                IndexLabel = "Player",
                IndexMin = 0,
                IndexMax = 1
            },
            new GoStreamDirectCommand
            {
                InterfaceId = "playClose",
                DisplayName = "Player Close",
                ValueTemplate = new string?[] { null },
                IndexLabel = "Player",
                IndexMin = 0,
                IndexMax = 1
            },
            new GoStreamDirectCommand
            {
                InterfaceId = MultiSourceAnimationId,
                DisplayName = "Multisource Animation",
                IsLocal = true,
                RequiresInterfaceId = "multiSourceWindowXPosition",
                ValueTemplate = new string?[] { null },
                IndexLabel = "Preset",
                IndexMin = 1,
                IndexMax = 3
            }
        };

        /// <summary>
        /// Returns true for the multisource animation id and the three playout ids, and false for
        /// every other id.
        /// </summary>
        public static bool IsLocalInterface(string interfaceId) =>
            interfaceId == MultiSourceAnimationId || IsPlayoutInterface(interfaceId);

        public static bool IsPlayoutInterface(string interfaceId) =>
            interfaceId == PlayoutPlayItemId || interfaceId == PlayoutNextId || interfaceId == PlayoutStopId;

        /// <summary>
        /// Walks the catalog in order and returns the usable subset in that same order; catalog
        /// entries are either reused as they are or copied, never changed.
        /// </summary>
        public static IReadOnlyList<GoStreamDirectCommand> AvailableForLoadedProtocol()
        {
            var commands = new List<GoStreamDirectCommand>();
            foreach (var command in _catalog)
            {
                if (command.IsLocal)
                {
                    // A local entry with no requirement is always kept; the multisource entry
                    // needs multiSourceWindowXPosition to be present in the map.
                    if (command.RequiresInterfaceId == null || GoStreamProtocol.HasInterface(command.RequiresInterfaceId))
                    {
                        // Copied instead of added directly so IndexMax can be swapped for
                        // MultiSourceAnimationService.MaxPresets without altering the shared
                        // catalog entry.
                        commands.Add(new GoStreamDirectCommand
                        {
                            InterfaceId = command.InterfaceId,
                            DisplayName = command.DisplayName,
                            ValueTemplate = command.ValueTemplate,
                            IndexLabel = command.IndexLabel,
                            IndexMin = command.IndexMin,
                            IndexMax = command.InterfaceId == MultiSourceAnimationId
                                ? MultiSourceAnimationService.MaxPresets
                                : command.IndexMax,
                            IsLocal = command.IsLocal,
                            RequiresInterfaceId = command.RequiresInterfaceId
                        });
                    }

                    continue;
                }

                // A switcher entry whose interface is absent from the loaded map is dropped
                // without notice.
                if (!GoStreamProtocol.HasInterface(command.InterfaceId))
                    continue;

                // An entry without an index, or whose interface has no range in the map, is added
                // unchanged with its catalog defaults; for example, Run Macro keeps 0 to 99 when
                // no range is found.
                if (!command.HasIndex ||
                    !GoStreamProtocol.TryGetIndexRange(command.InterfaceId, out var min, out var max))
                {
                    commands.Add(command);
                    continue;
                }

                // Otherwise a copy takes the map's range. For example, if the map gives playPause
                // 0 to 3, both Player Play and Player Pause offer players 0 to 3.
                commands.Add(new GoStreamDirectCommand
                {
                    InterfaceId = command.InterfaceId,
                    DisplayName = command.DisplayName,
                    ValueTemplate = command.ValueTemplate,
                    IndexLabel = command.IndexLabel,
                    IndexMin = min,
                    IndexMax = max
                });
            }

            return commands;
        }
    }
}
