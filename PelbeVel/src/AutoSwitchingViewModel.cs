/*
 * Builds the automatic-switching surface: an enable toggle, two audio source and threshold pairs,
 * and five video selectors, all on one ProtocolBinder. Audio settings share the autoSwitchingAudio
 * key and are told apart by sub-index 0 or 1. Video settings share autoSwitchingVideo and are told
 * apart by positions 0 to 4. Each setting is bound under its group key and also listened to under
 * its own key, while BindList handlers refill the option collections.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.Json;
using ValsaRo.Licensing;

namespace PelbeVel
{
    /// <summary>Automatic Switching: master enable, two audio sources with their threshold
    /// sliders, and the Video section.</summary>
    public sealed class AutoSwitchingViewModel : IDisposable
    {
        public AutoSwitchingViewModel(Func<string, System.Threading.Tasks.Task> send)
        {
            _binder = new ProtocolBinder(send);

            // The source collections are property initializers that run before this body. Each
            // selector is therefore built on a live collection that RefreshList later fills in
            // place.
            AudioASource = new KeySourceSelector(AudioASources);
            AudioBSource = new KeySourceSelector(AudioBSources);
            AudioAThreshold = new AudioParam("Threshold", "dB", -50, 0);
            AudioBThreshold = new AudioParam("Threshold", "dB", -50, 0);
            VideoAMapping = new KeySourceSelector(VideoAMapSources);
            VideoBMapping = new KeySourceSelector(VideoBMapSources);
            VideoABMapping = new KeySourceSelector(VideoABMapSources);
            // These choice selectors use fixed option lists; only the source selectors take their
            // options from the device.
            SwitchingPeriod = new KeyChoiceSelector(new ObservableCollection<string> { "Fast", "Normal", "Slow" });
            ABPriority = new KeyChoiceSelector(new ObservableCollection<string> { "Low", "Balance", "High" });

            _binder.Bind(Enable, "autoSwitchingEnable");
            BindAudio(AudioASource, AudioAThreshold, 0);
            BindAudio(AudioBSource, AudioBThreshold, 1);

            // The positions follow the order of these calls. The first flag is true only at
            // position 0, and the last flag is true only for the two choice selectors, which
            // repeat it in their Listen calls.
            _binder.Bind(VideoAMapping, "autoSwitchingVideo", "autoSwitchingVideoAMapping", 0, Array.Empty<int>(), true, false);
            _binder.Bind(VideoBMapping, "autoSwitchingVideo", "autoSwitchingVideoBMapping", 1, Array.Empty<int>(), false, false);
            _binder.Bind(VideoABMapping, "autoSwitchingVideo", "autoSwitchingVideoABMapping", 2, Array.Empty<int>(), false, false);
            _binder.Bind(SwitchingPeriod, "autoSwitchingVideo", "autoSwitchingVideoSwitchingPeriod", 3, Array.Empty<int>(), false, true);
            _binder.Bind(ABPriority, "autoSwitchingVideo", "autoSwitchingVideoABPriority", 4, Array.Empty<int>(), false, true);
            // Each video setting also listens on its own key at position 0, with no sub-indices.
            _binder.Listen(VideoAMapping, "autoSwitchingVideoAMapping", 0, Array.Empty<int>(), false);
            _binder.Listen(VideoBMapping, "autoSwitchingVideoBMapping", 0, Array.Empty<int>(), false);
            _binder.Listen(VideoABMapping, "autoSwitchingVideoABMapping", 0, Array.Empty<int>(), false);
            _binder.Listen(SwitchingPeriod, "autoSwitchingVideoSwitchingPeriod", 0, Array.Empty<int>(), true);
            _binder.Listen(ABPriority, "autoSwitchingVideoABPriority", 0, Array.Empty<int>(), true);

            // Each list key refills its own collection and refreshes the selector built on it. For
            // example, autoSwitchingAudioAList refills AudioASources and refreshes AudioASource.
            _binder.BindList("autoSwitchingAudioAList", e => RefreshList(AudioASources, e, AudioASource));
            _binder.BindList("autoSwitchingAudioBList", e => RefreshList(AudioBSources, e, AudioBSource));
            _binder.BindList("autoSwitchingVideoAMapList", e => RefreshList(VideoAMapSources, e, VideoAMapping));
            _binder.BindList("autoSwitchingVideoBMapList", e => RefreshList(VideoBMapSources, e, VideoBMapping));
            _binder.BindList("autoSwitchingVideoABMapList", e => RefreshList(VideoABMapSources, e, VideoABMapping));
        }

        public AudioToggle Enable { get; } = new AudioToggle();
        public KeySourceSelector AudioASource { get; }
        public KeySourceSelector AudioBSource { get; }
        public AudioParam AudioAThreshold { get; }
        public AudioParam AudioBThreshold { get; }
        public KeySourceSelector VideoAMapping { get; }
        public KeySourceSelector VideoBMapping { get; }
        public KeySourceSelector VideoABMapping { get; }
        public KeyChoiceSelector SwitchingPeriod { get; }
        public KeyChoiceSelector ABPriority { get; }

        /// <summary>Per-device source option lists (bound by the view).</summary>
        public ObservableCollection<DskSourceOption> AudioASources { get; } = new();
        public ObservableCollection<DskSourceOption> AudioBSources { get; } = new();
        public ObservableCollection<DskSourceOption> VideoAMapSources { get; } = new();
        public ObservableCollection<DskSourceOption> VideoBMapSources { get; } = new();
        public ObservableCollection<DskSourceOption> VideoABMapSources { get; } = new();

        private void BindAudio(KeySourceSelector source, AudioParam threshold, int index)
        {
            // One array is shared by all four calls, so the source and threshold of the same input
            // carry the same sub-index, for example 1 for audio B.
            int[] subIndices = new[] { index };
            // Within autoSwitchingAudio, the source takes position 0 and the threshold position 1.
            // As with video, the first flag is set only at position 0.
            _binder.Bind(source, "autoSwitchingAudio", "autoSwitchingAudioSource", 0, subIndices, true, false);
            _binder.Bind(threshold, "autoSwitchingAudio", "autoSwitchingAudioThreshold", 1, subIndices, false, false);
            _binder.Listen(source, "autoSwitchingAudioSource", 0, subIndices, false);
            _binder.Listen(threshold, "autoSwitchingAudioThreshold", 0, subIndices, false);
        }

        private static void RefreshList(ObservableCollection<DskSourceOption> list, IReadOnlyList<JsonElement> elements, KeySourceSelector selector)
        {
            // The selector is refreshed only when FillSourceList returns true; otherwise nothing
            // else happens here.
            if (ProtocolBinder.FillSourceList(list, elements))
                selector.Refresh();
        }

        /// <summary>
        /// The binder owns every registration made in the constructor and is released by Dispose.
        /// </summary>
        public void RequestAll() => _binder.RequestAll();

        public void HandleMessage(GoStreamMessage msg) => _binder.HandleMessage(msg);

        public void Dispose() => _binder.Dispose();

        private readonly ProtocolBinder _binder;
    }
}
