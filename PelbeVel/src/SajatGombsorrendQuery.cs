/*
 * Lets outside callers press one program-bus or preview-bus source button by bus name and
 * zero-based position. Initialize must run first to store the view model, and until then every
 * Execute returns false. Execute then picks the matching button list, checks the position and
 * command, and posts the press to the UI thread, so true means it was queued, not that it ran.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;
using Avalonia.Threading;

namespace PelbeVel
{
    public static class SajatGombsorrendQuery
    {
        private static MainViewModel? _viewModel;

        public static void Initialize(MainViewModel viewModel)
        {
            _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        }

        public static bool Execute(string funkcio, int index)
        {
            if (!ParseFunkcio(funkcio, out var g))
                return false;

            return Execute(g, index);
        }

        public static bool Execute(GombFunkcio funkcio, int index)
        {
            if (_viewModel == null)
                return false;

            var collection = ResolveCollection(_viewModel, funkcio);
            if (collection == null || collection.Count == 0)
                return false;

            // With 8 buttons, positions 0 through 7 pass, while 8 or -1 return false.
            if (index < 0 || index >= collection.Count)
                return false;

            var btn = collection[index];
            if (btn?.Command == null)
                return false;

            // Post returns at once, so exceptions from the command surface on the UI thread, not
            // here.
            Dispatcher.UIThread.Post(() =>
            {
                btn.Command.Execute(btn);
            });

            return true;
        }


        private static ObservableCollection<ProgramButtonViewModel>? ResolveCollection(
            MainViewModel vm,
            GombFunkcio funkcio)
        {
            return funkcio switch
            {
                GombFunkcio.PGM => vm.ProgramButtons,
                GombFunkcio.PVW => vm.PreviewButtons,
                _ => null
            };
        }

        // Input: egyszerű string ("PGM", "PVW")
        private static bool ParseFunkcio(string raw, out GombFunkcio funkcio)
        {
            // The out value must be set on every path, so PGM is the default even when false is
            // returned.
            funkcio = GombFunkcio.PGM;

            if (string.IsNullOrWhiteSpace(raw))
                return false;

            // Surrounding whitespace and case are ignored, so " pvw " selects PVW.
            switch (raw.Trim().ToUpperInvariant())
            {
                case "PGM":
                    funkcio = GombFunkcio.PGM;
                    return true;

                case "PVW":
                    funkcio = GombFunkcio.PVW;
                    return true;

                default:
                    return false;
            }
        }
    }
}
