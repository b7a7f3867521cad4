/*
 * Builds the transition settings surface. The constructor creates every parameter and selector,
 * then registers each one under its protocol key with a single ProtocolBinder. Incoming messages
 * reach that binder through HandleMessage. Option lists arrive separately, and their handlers fill
 * the bound collections and refresh the matching selector. Which wipe extras get bound, and where
 * the wipe patterns come from, is decided once, at construction.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using ValsaRo.Licensing;

namespace PelbeVel
{
    /// <summary>Transition settings: mix rate, dip rate + fill source, wipe rate/pattern/direction
    /// plus the extended wipe extras gated on the device capabilities, and FTB.</summary>
    public sealed class TransitionSettingsViewModel : IDisposable
    {
        public TransitionSettingsViewModel(Func<string, System.Threading.Tasks.Task> send)
        {
            // There is one binder per view model. Every Bind, BindList and RequestNow below goes
            // through it, and RequestAll, HandleMessage and Dispose only forward to it.
            _binder = new ProtocolBinder(send);

            MixRate = new AudioParam("Rate", "s", 0.5, 8.0, 2, 0.1);
            DipRate = new AudioParam("Rate", "s", 0.5, 8.0, 2, 0.1);
            WipeRate = new AudioParam("Rate", "s", 0.5, 8.0, 2, 0.1);
            // DipFillSources and the other collections are get-only property initializers, which
            // run before this constructor body. The selectors therefore receive live collections
            // that are later filled in place, never replaced.
            DipFillSource = new KeySourceSelector(DipFillSources);
            WipeFillSource = new KeySourceSelector(WipeFillSources);
            WipePattern = new KeyChoiceSelector(WipePatterns);
            WipeDirection = new KeyChoiceSelector(new ObservableCollection<string> { "Normal", "Inverse" });

            // Extended wipe extras — bound only where the device reports them
            // (see HasExtendedWipe).
            WipeXPosition = new AudioParam("X Position", "", -16, 16, 2, 0.1);
            WipeYPosition = new AudioParam("Y Position", "", -9, 9, 2, 0.1);
            WipeSymmetry = new AudioParam("Symmetry", "%", 0, 100, 0, 1);
            WipeSoftness = new AudioParam("Softness", "%", 0, 100, 0, 1);
            WipeBorder = new AudioParam("Border", "", 0, 100, 0, 1);

            // The core settings are bound for every device. The extras above are always
            // constructed even when they stay unbound, so those properties are never null.
            _binder.Bind(MixRate, "transitionMixRate");
            _binder.Bind(DipRate, "transitionDipRate");
            _binder.Bind(DipFillSource, "transitionDipFillSource");
            _binder.Bind(WipeRate, "transitionWipeRate");
            _binder.Bind(WipePattern, "transitionWipePatternIndex");
            _binder.Bind(WipeDirection, "transitionWipeDirection");

            // FtbAfv and FtbEnable come from property initializers, so they already exist when
            // they are bound here.
            FtbRate = new AudioParam("Rate", "s", 0.5, 8.0, 2, 0.1);
            _binder.Bind(FtbRate, "ftbRate");
            _binder.Bind(FtbAfv, "ftbAfv");
            _binder.Bind(FtbEnable, "ftbControlEnable");

            _binder.BindList("transitionDipFillSourceList", e =>
            {
                // When FillSourceList reports true, the selector is refreshed against the new
                // options. The current dip source is then requested at once, so the selection is
                // read against the refreshed list.
                if (ProtocolBinder.FillSourceList(DipFillSources, e))
                {
                    DipFillSource.Refresh();
                    _binder.RequestNow("transitionDipFillSource");
                }
            });

            // A fixed pattern list from the device capabilities wins over the one the
            // device reports.
            IReadOnlyList<string> fixedPatterns = DeviceCapabilities.Current.FixedWipePatterns;
            // With a fixed list, the patterns are appended once and no handler for
            // transitionWipePatternList is registered by this view model.
            if (fixedPatterns is { Count: > 0 })
            {
                foreach (string pattern in fixedPatterns)
                    WipePatterns.Add(pattern);
                WipePattern.Refresh();
            }
            else
            {
                _binder.BindList("transitionWipePatternList", e =>
                {
                    // The fill is called with "Pattern" as its extra argument. When it reports
                    // true, the pattern selector is refreshed and the pattern index is requested
                    // again.
                    if (ProtocolBinder.FillStringList(WipePatterns, e, "Pattern"))
                    {
                        WipePattern.Refresh();
                        _binder.RequestNow("transitionWipePatternIndex");
                    }
                });
            }

            // HasExtendedWipe is read only here. If availability changes after construction, the
            // extras and the wipe fill source stay unbound for this instance.
            if (HasExtendedWipe)
            {
                _binder.Bind(WipeXPosition, "transitionWipeXPosition");
                _binder.Bind(WipeYPosition, "transitionWipeYPosition");
                _binder.Bind(WipeSymmetry, "transitionWipeSymmetry");
                _binder.Bind(WipeSoftness, "transitionWipeSoftness");
                _binder.Bind(WipeBorder, "transitionWipeBorder");
                _binder.Bind(WipeFillSource, "transitionWipeFillSource");
                _binder.BindList("transitionWipeFillSourceList", e =>
                {
                    if (ProtocolBinder.FillSourceList(WipeFillSources, e))
                        WipeFillSource.Refresh();
                });
            }
        }

        // --- Parameter & selector surfaces (bound by the view) ---
        public AudioParam MixRate { get; }
        public AudioParam DipRate { get; }
        public AudioParam WipeRate { get; }
        public KeySourceSelector DipFillSource { get; }
        public KeySourceSelector WipeFillSource { get; }
        public KeyChoiceSelector WipePattern { get; }
        public KeyChoiceSelector WipeDirection { get; }

        // --- Extended wipe extras — bound only when HasExtendedWipe.
        public AudioParam WipeXPosition { get; }
        public AudioParam WipeYPosition { get; }
        public AudioParam WipeSymmetry { get; }
        public AudioParam WipeSoftness { get; }
        public AudioParam WipeBorder { get; }

        public AudioParam FtbRate { get; }
        public AudioToggle FtbAfv { get; } = new AudioToggle();
        public AudioToggle FtbEnable { get; } = new AudioToggle();

        /// <summary>True when the connected device offers the extended wipe settings
        /// (<c>transitionWipeSymmetry</c> is available).</summary>
        public bool HasExtendedWipe => ProtocolBinder.IsAvailable("transitionWipeSymmetry", true);

        /// <summary>Fill-source and pattern option lists (bound by the view).</summary>
        public ObservableCollection<DskSourceOption> DipFillSources { get; } = new();
        public ObservableCollection<DskSourceOption> WipeFillSources { get; } = new();
        public ObservableCollection<string> WipePatterns { get; } = new();

        /// <summary>
        /// Forwards to the binder, which holds every key registered in the constructor.
        /// </summary>
        public void RequestAll() => _binder.RequestAll();

        // --- Dispatch from the host window's HandleMessage ---
        public void HandleMessage(GoStreamMessage msg) => _binder.HandleMessage(msg);

        /// <summary>
        /// The binder is the only resource this class disposes. The parameters and collections are
        /// left as they are.
        /// </summary>
        public void Dispose() => _binder.Dispose();

        private readonly ProtocolBinder _binder;
    }
}
