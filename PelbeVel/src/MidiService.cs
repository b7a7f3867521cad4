/*
 * Holds one MIDI input and one MIDI output for an APC Key 25 style surface as shared static state.
 * Connect* opens a port by exact name and remembers that name. Disconnect* closes the port and can
 * either forget the name or keep it, and a dispatcher timer compares kept names against the listed
 * ports to drop or reopen them. Incoming events go to capture first, then to the mapping router,
 * and only then to built-in handling. There, fader CCs become dB levels on the receiving thread,
 * and everything else is posted to the UI thread to select PVW/PGM slots, toggle faders or raise
 * main-button requests. LEDs are driven with NoteOn velocities, and the lit PGM and PVW notes are
 * tracked so a new selection can switch the old pad off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Threading;
using Melanchall.DryWetMidi.Common;
using Melanchall.DryWetMidi.Core;
using Melanchall.DryWetMidi.Multimedia;

namespace PelbeVel
{
    /// <summary>
    /// Every member is static, so the whole process shares one input connection, one output
    /// connection and one set of lit-note records.
    /// </summary>
    public static class MidiService
    {
        // ── Events ───────────────────────────────────────────────────────
        public static event Action<string>? LogMessage;
        /// <summary>
        /// AKAI APC Key 25 külső fader toggle. Numerikus fader-index 1-8.
        /// </summary>
        public static event Action<int>? FaderToggleRequested;

        /// <summary>
        /// UI értesítés: Input és/vagy Output állapot változott (connect/disconnect/watcher
        /// reconnect). Konnektivitási panelek erre iratkoznak fel.
        /// </summary>
        public static event Action? ConnectionChanged;

        /// <summary>
        /// Fő gombok (98/82/84/85) jelzése: AutoTransition, Live, Record, IsoRecord.
        /// </summary>
        public enum MainButton { AutoTransition, Live, Record, IsoRecord }
        /// <summary>
        /// Raised on the UI thread from ProcessIncomingMidiEvent; an exception from a handler is
        /// caught and logged rather than propagated.
        /// </summary>
        public static event Action<MainButton>? MainButtonRequested;

        /// <summary>
        /// Carries a fader index 1..9 from CC 48..56 and a level from -75 to +10 dB; it is raised
        /// directly on the thread that delivers MIDI input, not posted to the UI thread, and
        /// without a try/catch around it.
        /// </summary>
        public static event Action<int, double>? AudioMixerFaderRequested;
        
        /// <summary>
        /// APC Key 25 OUT portja megnyílt — UI feliratkozhat a kezdeti LED-frissítésre.
        /// </summary>
        public static event Action? OutputConnected;

        // ── Állapotok ───────────────────────────────────────────────────
        private static InputDevice? _inputDevice;
        private static OutputDevice? _outputDevice;
        /// <summary>
        /// A remembered name can outlive its device object when a disconnect passes forget: false;
        /// PollDevices reads a non-null name with a null device as the signal to reconnect.
        /// </summary>
        private static string? _lastInputName;
        private static string? _lastOutputName;

        // ── Public state ─────────────────────────────────────────────────
        public static bool IsInputConnected  => _inputDevice  != null;
        /// <summary>
        /// True only between a successful ConnectOutput and the next DisconnectOutput; every LED
        /// and CC send method checks the same field and does nothing without it.
        /// </summary>
        public static bool IsOutputConnected => _outputDevice != null;

        // ── Device-watcher (periódikus disconnect/reconnect detektálás) ──
        private static Avalonia.Threading.DispatcherTimer? _deviceWatcher;

        // ── LED mapping (AKAI APC Key 25) ─────────────────────────────────
        private const byte LedOff        = 0;
        /// <summary>
        /// These are the velocities SetLed sends: 1 lights the preview pad green, 3 lights the
        /// program pad red, and 0 turns a pad off.
        /// </summary>
        private const byte LedGreen      = 1;     // PVW (előkép)
        private const byte LedRed        = 3;     // PGM (élő csatorna)
        private const byte LedSideOff    = 0;
        /// <summary>
        /// The SideLedState enum is defined from these same constants, so an enum value and the
        /// byte chosen for it in SetSideLed always agree.
        /// </summary>
        private const byte LedSideOn     = 1;     // Alapzöld, oldalsó
        private const byte LedSideBlink  = 2;     // Villogó zöld, gomb aktív

        // APC Key 25 jelenleg nálunk éppen világító note-ok
        private static int? _pgmLitNote;
        /// <summary>
        /// These record which pad is lit for PGM and for PVW, so the next selection can switch the
        /// previous pad off. Both are cleared whenever every LED is blanked or the output
        /// disconnects.
        /// </summary>
        private static int? _pvwLitNote;

        // ── Per-CC log limit (rate-based, timing-independent) ───────────
        private static readonly Dictionary<int, long> _lastCcLogTicks = new();
        /// <summary>
        /// 50 ms expressed in DateTime ticks of 100 ns, which is 500,000 ticks, compared per CC
        /// number against the differences of UtcNow.Ticks.
        /// </summary>
        private static readonly long CcLogMinIntervalTicks = TimeSpan.FromMilliseconds(50).Ticks;
        
        // ── APC Key 25 faders (CC 48-56) → dB ───────────────────────────
        private const double FaderDbMin = -75.0;
        /// <summary>
        /// The range spans 85 dB, spread linearly over MIDI values 0..127.
        /// </summary>
        private const double FaderDbMax =  10.0;

        private static void FireConnectionChanged()
        {
            // Subscriber exceptions are swallowed so connect and disconnect always complete;
            // handlers run synchronously on the calling thread.
            try { ConnectionChanged?.Invoke(); } catch { }
        }

        private static double MidiToFaderDb(int midiValue)
        {
            // Input is clamped first. Example: 64 gives -75 + 64/127 × 85 ≈ -32.17 dB, while 0
            // gives -75 dB and 127 gives +10 dB.
            if (midiValue < 0) midiValue = 0;
            if (midiValue > 127) midiValue = 127;
            // Lineáris: 0x00 = -75 dB, 0x7F = +10 dB
            return FaderDbMin + (midiValue / 127.0) * (FaderDbMax - FaderDbMin);
        }
        
        // ── Discovery ────────────────────────────────────────────────────
        public static List<string> GetInputDeviceNames()
        {
            try
            {
                // Any failure while listing ports returns an empty list; in PollDevices that makes
                // a connected input look absent, so it is disconnected silently.
                return InputDevice.GetAll().Select(d => d.Name).ToList();
            }
            catch
            {
                return new List<string>();
            }
        }
        
        public static List<string> GetOutputDeviceNames()
        {
            try
            {
                // Fails the same way as the input list: an exception gives an empty list instead
                // of propagating.
                return OutputDevice.GetAll().Select(d => d.Name).ToList();
            }
            catch
            {
                return new List<string>();
            }
        }
        
        // ── Connect ──────────────────────────────────────────────────────
        public static bool ConnectInput(string deviceName)
        {
            try
            {
                // Korábbi kapcsolat bontása
                DisconnectInput(forget: true);
                
                // The old name was already forgotten above, so if no port has this exact name the
                // caller is left with no input and nothing for the watcher to retry. If several
                // ports share the name, the first one listed is used.
                var dev = InputDevice.GetAll().FirstOrDefault(d => d.Name == deviceName);
                if (dev == null)
                {
                    Log($"MIDI IN: device not found: {deviceName}");
                    return false;
                }
                
                _inputDevice = dev;
                // The handler is attached before listening starts, so no event can arrive without
                // OnMidiInEvent attached.
                _inputDevice.EventReceived += OnMidiInEvent;
                _inputDevice.StartEventsListening();
                // The name is stored again only after listening has started, because
                // DisconnectInput(forget: true) cleared it.
                _lastInputName = deviceName;
                
                Log($"MIDI IN connected: {deviceName}");
                FireConnectionChanged();
                return true;
            }
            catch (Exception ex)
            {
                Log($"MIDI IN error: {ex.Message}");
                return false;
            }
        }
        
        public static bool ConnectOutput(string deviceName)
        {
            try
            {
                // The previous output name is forgotten too, so a failed lookup leaves no output
                // for PollDevices to restore.
                DisconnectOutput(forget: true);
                
                var dev = OutputDevice.GetAll().FirstOrDefault(d => d.Name == deviceName);
                if (dev == null)
                {
                    Log($"MIDI OUT: device not found: {deviceName}");
                    return false;
                }
                
                _outputDevice = dev;
                _lastOutputName = deviceName;
                
                Log($"MIDI OUT connected: {deviceName}");

                // Induló LED-állapot: minden off
                SetAllLedsOff();

                // UI értesítés: a feliratkozott panel(ek) állíthatják be a PGM/PVW
                // csikát a jelenlegi preset alapján — a static SetPgmLitNote önmagában
                // csak regisztrálja a note-ot, nem tudja melyikre kell világítani.
                try { OutputConnected?.Invoke(); } catch { }
                // OutputConnected has already fired, so subscribers redraw the pads before
                // ConnectionChanged tells panels about the new state; both run synchronously on
                // the caller's thread.
                FireConnectionChanged();
                return true;
            }
            catch (Exception ex)
            {
                Log($"MIDI OUT error: {ex.Message}");
                return false;
            }
        }
        
        // ── Disconnect ───────────────────────────────────────────────────
        /// <summary>
        /// Bont egy input device-t. A LED-takarítás megelőzi az eszköz eldobását,
        /// hogy a device még élhessen a SendEvent-hez.
        /// </summary>
        public static void DisconnectInput(bool forget = true)
        {
            // When nothing is open, at most the remembered name is cleared; ConnectionChanged is
            // not raised in this case.
            if (_inputDevice == null)
            {
                if (forget) _lastInputName = null;
                return;
            }
            try
            {
                // Repeats are stopped and LEDs blanked while the device objects still exist.
                // SetAllLedsOff works through the output port, so pads go dark on input loss only
                // while an output is still connected.
                MidiMappingRouter.StopAllRepeats();
                SetAllLedsOff();
                _inputDevice.EventReceived -= OnMidiInEvent;
                _inputDevice.StopEventsListening();
                _inputDevice.Dispose();
            }
            catch { /* ignore */ }
            finally
            {
                // The finally block runs even when stop or dispose throws, so IsInputConnected
                // always turns false and ConnectionChanged fires after any real disconnect.
                _inputDevice = null;
                if (forget) _lastInputName = null;
                FireConnectionChanged();
            }
        }
        
        public static void DisconnectOutput(bool forget = true)
        {
            if (_outputDevice == null)
            {
                if (forget) _lastOutputName = null;
                return;
            }
            try
            {
                // LEDs are blanked before Dispose because SetLed sends through _outputDevice.
                SetAllLedsOff();
                _outputDevice.Dispose();
            }
            catch { /* ignore */ }
            finally
            {
                _outputDevice = null;
                // The lit notes are reset here too, because SetAllLedsOff clears them only after
                // all 128 sends succeed.
                _pgmLitNote = null;
                _pvwLitNote = null;
                if (forget) _lastOutputName = null;
                FireConnectionChanged();
            }
        }
        
        /// <summary>Minden nyitott MIDI-eszköz lezárása.</summary>
        public static void DisconnectAll()
        {
            // The input goes first: its cleanup blanks the LEDs through the output while that port
            // is still open.
            DisconnectInput(forget: true);
            DisconnectOutput(forget: true);
            Log("MIDI devices disconnected.");
        }

        // ── Device watcher ───────────────────────────────────────────────
        /// <summary>
        /// Periodikus 2 s-es figyelő: ha a kiválasztott eszköz eltűnt (USB kihúzva),
        /// bontjuk a kapcsolatot csendben; ha visszatér (USB bedugva), újracsatlakozunk.
        /// Linux-on: noop.
        /// </summary>
        public static void StartDeviceWatcher(double intervalMs = 2000)
        {
            if (OperatingSystem.IsLinux())
            {
                return;
            }
            // A second call while a timer exists is ignored, so the interval from the first call
            // stays in effect.
            if (_deviceWatcher != null)
            {
                return;
            }

            _deviceWatcher = new Avalonia.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(intervalMs)
            };
            // DispatcherTimer ticks on the UI thread, so PollDevices and any reconnect it starts
            // run there, on the same thread as ProcessIncomingMidiEvent.
            _deviceWatcher.Tick += (_, _) => PollDevices();
            _deviceWatcher.Start();
        }

        public static void StopDeviceWatcher()
        {
            _deviceWatcher?.Stop();
            // Clearing the field lets a later StartDeviceWatcher create a new timer.
            _deviceWatcher = null;
        }

        private static void PollDevices()
        {
            try
            {
                // Input and output are checked independently, with at most one disconnect or
                // reconnect each per tick, and names are matched exactly.
                var inNames = GetInputDeviceNames();
                var outNames = GetOutputDeviceNames();

                // Ha épp van kapcsolat és a célnév nincs már az enumerálásban → disconnect (silent)
                if (_inputDevice != null && _lastInputName != null && !inNames.Contains(_lastInputName))
                {
                    Log($"MIDI IN lost: {_lastInputName}");
                    // forget: false keeps _lastInputName for the reconnect branch below. Example:
                    // a cable is pulled, so this tick disconnects; once the port is listed again,
                    // a later tick finds _inputDevice null with the name present and calls
                    // ConnectInput.
                    DisconnectInput(forget: false);
                }
                else if (_inputDevice == null && _lastInputName != null && inNames.Contains(_lastInputName))
                {
                    Log($"MIDI IN reappeared, reconnecting: {_lastInputName}");
                    ConnectInput(_lastInputName);
                }

                if (_outputDevice != null && _lastOutputName != null && !outNames.Contains(_lastOutputName))
                {
                    Log($"MIDI OUT lost: {_lastOutputName}");
                    // The output follows the same rule: the name is kept so a returning port is
                    // reopened, and ConnectOutput then blanks the pads and raises OutputConnected
                    // for a redraw.
                    DisconnectOutput(forget: false);
                }
                else if (_outputDevice == null && _lastOutputName != null && outNames.Contains(_lastOutputName))
                {
                    Log($"MIDI OUT reappeared, reconnecting: {_lastOutputName}");
                    ConnectOutput(_lastOutputName);
                }
            }
            catch (Exception ex)
            {
                // An exception is logged and the timer keeps running, so the next tick tries
                // again.
                Log($"Device watcher error: {ex.Message}");
            }
        }
        
        // ── CC rate-based log limit ─────────────────────────────────────
        /// <summary>
        /// Engedélyezi a CC logolását ha az elmúlt 50 ms-ban nem volt ugyanarról a CC-ről bejegyzés.
        /// Elkerüli a "minden CC-t naplóz" spam-et, miközben rate-limitált módon mégis ad feedback-et.
        /// </summary>
        private static bool ShouldLogCc(int ccNumber)
        {
            // The dictionary is locked because fader CCs reach this method on the MIDI input
            // thread. A timestamp is stored only when logging is allowed, so a steady stream from
            // one CC logs about once every 50 ms.
            long now = DateTime.UtcNow.Ticks;
            lock (_lastCcLogTicks)
            {
                if (_lastCcLogTicks.TryGetValue(ccNumber, out long last) &&
                    (now - last) < CcLogMinIntervalTicks)
                {
                    return false;
                }
                _lastCcLogTicks[ccNumber] = now;
            }
            return true;
        }

        // ── MIDI IN feldolgozás ──────────────────────────────────────────
        private static void OnMidiInEvent(object? sender, MidiEventReceivedEventArgs e)
        {
            var ev = e.Event;
            // The order matters. While capture is on, every event goes only to MidiCapture;
            // otherwise the mapping router gets first claim, and built-in APC handling runs only
            // if the router declines and the built-in flag is set.
            if (MidiCapture.IsCapturing)
            {
                MidiCapture.Observe(ev);
                return;
            }
            if (MidiMappingRouter.TryHandle(ev))
            {
                return;
            }
            if (!MidiMappingStore.BuiltInApcControlEnabled)
            {
                return;
            }

            // CC event → faders (48-56), a többi CC a UI-szálon kerül logolásra
            if (ev.EventType == MidiEventType.ControlChange)
            {
                var cc = (ControlChangeEvent)ev;
                int cc_num = (byte)cc.ControlNumber;
                // CC 48..56 map to faders 1..9 (CC 48 → 1, CC 56 → 9); other CC numbers fall
                // through and are posted to the UI thread, where they are only logged.
                int? fader = (cc_num < 48 || cc_num > 56) ? null : cc_num - 47;
                if (fader is int idx)
                {
                    int val = (byte)cc.ControlValue;
                    double db = MidiToFaderDb(val);
                    // This is handled here, without a post, so fader moves reach subscribers
                    // without waiting for the UI thread; those subscribers therefore run off the
                    // UI thread.
                    AudioMixerFaderRequested?.Invoke(idx, db);
                    if (ShouldLogCc(cc_num))
                        Log($"[CC] {cc_num} Val: {val} → Fader {idx} {db:F2} dB");
                    return;
                }
            }

            // UI-szálon feldolgozzuk, hogy a _pgmLitNote/_pvwLitNote statikus mezők ne
            // kerüljenek race conditionba a SetPgmLitNote hívásokkal.
            Avalonia.Threading.Dispatcher.UIThread.Post(() => ProcessIncomingMidiEvent(ev));
        }

        private static void ProcessIncomingMidiEvent(MidiEvent midiEv)
        {
            // NoteOn (Key gombok)
            if (midiEv.EventType == MidiEventType.NoteOn)
            {
                var noteOn = (NoteOnEvent)midiEv;
                int note = (byte)noteOn.NoteNumber;
                int vel  = (byte)noteOn.Velocity;

                // A NoteOn with velocity 0 means a key release under the MIDI convention, so it is
                // only logged as NoteOff.
                if (vel > 0)
                {
                    // PVW választás: notes 0-7
                    if (note >= 0 && note <= 7)
                    {
                        // The note number is used directly as the index. Example: note 3 lights
                        // pad 3 green and selects PVW index 3, with the LED updated before the
                        // query runs.
                        int pvwIdx = note;
                        Log($"[NoteOn] Note: {note}, Vel: {vel} → PVW[{pvwIdx}]");
                        SetPvwLitNote(note);
                        // APC Key 25 (PVW) gomb → SajatGombsorrend, PVW típus
                        SajatGombsorrendQuery.Execute("PVW", pvwIdx);
                        return;
                    }

                    // PGM választás: notes 8-15
                    if (note >= 8 && note <= 15)
                    {
                        // Example: note 10 lights pad 10 red and selects PGM index 2.
                        int pgmIdx = note - 8;
                        Log($"[NoteOn] Note: {note}, Vel: {vel} → PGM[{pgmIdx}]");
                        SetPgmLitNote(note);
                        // APC Key 25 (PGM) gomb → SajatGombsorrend, PGM típus
                        SajatGombsorrendQuery.Execute("PGM", pgmIdx);
                        return;
                    }

                    // External fader toggle: notes 64-71 → fader 1-8 toggle
                    int? extFader = (note >= 64 && note <= 71) ? note - 63 : null;
                    if (extFader != null)
                    {
                        Log($"[NoteOn] Note: {note}, Vel: {vel} → Fader {extFader.Value} toggle");
                        try { FaderToggleRequested?.Invoke(extFader.Value); }
                        catch (Exception ex) { Log($"FaderToggle handler error: {ex.Message}"); }
                        return;
                    }

                    // Fő gombok
                    MainButton? mb = note switch
                    {
                        98 => MainButton.AutoTransition,
                        82 => MainButton.Live,
                        84 => MainButton.Record,
                        85 => MainButton.IsoRecord,
                        // 83 = SHIFT (APC modifier) — NEM kapcsol Record-ot, csak modifier.
                        _  => null,
                    };
                    if (mb != null)
                    {
                        Log($"[NoteOn] Note: {note}, Vel: {vel} → {mb}");
                        try { MainButtonRequested?.Invoke(mb.Value); }
                        catch (Exception ex) { Log($"MainButton handler error: {ex.Message}"); }
                        return;
                    }

                    // Notes outside every range, including 83, lead to no action and are only
                    // logged.
                    Log($"[NoteOn] Note: {note}, Vel: {vel} (unassigned)");
                }
                else
                {
                    Log($"[NoteOff] Note: {note}");
                }
                return;
            }

            // NoteOff
            if (midiEv.EventType == MidiEventType.NoteOff)
            {
                var noteOff = (NoteOffEvent)midiEv;
                // A real NoteOff carries no action here.
                Log($"[NoteOff] Note: {noteOff.NoteNumber}");
                return;
            }

            // CC event
            if (midiEv.EventType == MidiEventType.ControlChange)
            {
                var cc = (ControlChangeEvent)midiEv;
                // Fader CCs have already returned on the input thread, so only the remaining CC
                // numbers reach this point; they are logged without the rate limit.
                Log($"[CC] {cc.ControlNumber} Val: {cc.ControlValue}");
                return;
            }

            // SysEx (pl. APC SysEx handshake válaszok)
            if (midiEv.EventType == MidiEventType.NormalSysEx)
            {
                var sysEx = (NormalSysExEvent)midiEv;
                // A null Data array is logged as length 0.
                Log($"[SysEx] Len: {sysEx.Data?.Length ?? 0}");
                return;
            }

            Log($"[Other] {midiEv}");
        }

        // ── LED API ──────────────────────────────────────────────────────

        /// <summary>
        /// PGM LED állítás: a megadott note piros, a korábban világító PGM note off.
        /// A note: 8..15 az APC innen vagy null = nincs új PGM LED.
        /// </summary>
        public static void SetPgmLitNote(int? note)
        {
            // With built-in control off, even the lit-note record stays as it was.
            if (!MidiMappingStore.BuiltInApcControlEnabled)
            {
                return;
            }
            if (_outputDevice == null)
            {
                // Without an output only the note is recorded. ConnectOutput blanks all LEDs and
                // clears this record, so the pads are redrawn later by OutputConnected
                // subscribers.
                _pgmLitNote = note;
                return;
            }

            try
            {
                // korábbi note-ot kikapcsolni, ha más jön
                if (_pgmLitNote.HasValue && _pgmLitNote.Value != note)
                {
                    SetLed(_pgmLitNote.Value, LedOff);
                }
                if (note.HasValue)
                {
                    SetLed(note.Value, LedRed);
                }
                // The record changes only if both sends succeed; after an exception the previous
                // note stays recorded.
                _pgmLitNote = note;
            }
            catch (Exception ex)
            {
                Log($"LED error (PGM): {ex.Message}");
            }
        }

        /// <summary>
        /// SIDE LED állapot: 0=off, 1=on (zöld), 2=blink (villogó zöld).
        /// </summary>
        public static void SetSideLed(int note, SideLedState state)
        {
            if (!MidiMappingStore.BuiltInApcControlEnabled)
            {
                return;
            }
            if (_outputDevice == null)
            {
                return;
            }
            if (note < 0 || note > 127)
            {
                return;
            }

            // An integer cast to SideLedState that matches no member falls back to off.
            byte vel = state switch
            {
                SideLedState.Off   => LedSideOff,
                SideLedState.On    => LedSideOn,
                SideLedState.Blink => LedSideBlink,
                SideLedState.Red   => LedRed,
                _                  => LedSideOff,
            };

            try
            {
                SetLed(note, vel);
            }
            catch (Exception ex)
            {
                Log($"LED error (Side {note}): {ex.Message}");
            }
        }

        /// <summary>
        /// Backward-compatible bool SetSideLed hívás — aktív: villogó, inaktív: stabil zöld.
        /// </summary>
        public static void SetSideLed(int note, bool active)
            => SetSideLed(note, active ? SideLedState.Blink : SideLedState.On);

        /// <summary>
        /// PVW LED állítás: a megadott note zöld, a korábban világító PVW note off.
        /// A note: 0..7 az APC innen vagy null = nincs új PVW LED.
        /// </summary>
        public static void SetPvwLitNote(int? note)
        {
            // Works like SetPgmLitNote but with green and its own record, so PGM and PVW pads are
            // tracked separately; using the same note for both would let each call overwrite the
            // other's colour.
            if (!MidiMappingStore.BuiltInApcControlEnabled)
            {
                return;
            }
            if (_outputDevice == null)
            {
                _pvwLitNote = note;
                return;
            }

            try
            {
                // korábbi note-ot kikapcsolni, ha más jön
                if (_pvwLitNote.HasValue && _pvwLitNote.Value != note)
                {
                    SetLed(_pvwLitNote.Value, LedOff);
                }
                if (note.HasValue)
                {
                    SetLed(note.Value, LedGreen);
                }
                _pvwLitNote = note;
            }
            catch (Exception ex)
            {
                Log($"LED error (PVW): {ex.Message}");
            }
        }

        // ── Belső helper ─────────────────────────────────────────────────
        private static void SetLed(int note, byte velocity)
        {
            if (_outputDevice == null)
            {
                return;
            }
            if (note < 0 || note > 127)
            {
                return;
            }
            // The velocity carries the LED colour or state; every caller passes a constant or a
            // value already checked to 0..127.
            var noteOn = new NoteOnEvent((SevenBitNumber)(byte)note, (SevenBitNumber)velocity);
            noteOn.Channel = (FourBitNumber)(byte)0; // Ch 1
            _outputDevice.SendEvent(noteOn);
        }

        public static void SetAllLedsOff()
        {
            if (_outputDevice == null)
            {
                return;
            }
            // APC Key 25 note tartomány: 0x0 - 0x7F (0-127)
            for (int note = 0; note <= 127; note++)
            {
                // Sends 128 NoteOn messages; if any send throws, the lit-note records below are
                // not cleared.
                SetLed(note, LedOff);
            }
            _pgmLitNote = null;
            _pvwLitNote = null;
        }

        /// <summary>Utoljára kiválasztott MIDI bemenet neve (null ha nincs kiválasztva).</summary>
        public static string? ConnectedInputName => _lastInputName;

        /// <summary>Whether a port name is an APC mini (same test as the mapping store).</summary>
        public static bool IsApcMini(string? deviceName) => MidiMappingStore.IsApcMini(deviceName);

        /// <summary>
        /// Minden APC LED-et kikapcsolunk, a _pgmLitNote/_pvwLitNote törlődik, és
        /// kiváltjuk az OutputConnected eseményt, amire a feliratkozók újra kirajzolják
        /// a preset-státuszokat.
        /// </summary>
        public static void RequestLedRefresh()
        {
            // Blanks the pads like SetAllLedsOff, but clears the records first and then raises
            // OutputConnected so subscribers redraw; an exception from a send or a subscriber is
            // logged instead of propagated.
            if (_outputDevice == null) return;
            try
            {
                _pgmLitNote = null;
                _pvwLitNote = null;
                for (int note = 0; note <= 127; note++)
                {
                    SetLed(note, LedOff);
                }
                OutputConnected?.Invoke();
            }
            catch (Exception ex)
            {
                Log($"LED refresh error: {ex.Message}");
            }
        }

        /// <summary>
        /// Mapping szerinti gomb-LED beállítása a megadott note/velocity értékkel.
        /// </summary>
        public static void SetMappingLed(int note, int velocity)
        {
            if (_outputDevice == null) return;
            if (note < 0 || note > 127) return;
            // Out-of-range values are dropped silently, so the cast to byte below can never wrap.
            if (velocity < 0 || velocity > 127) return;
            try { SetLed(note, (byte)velocity); }
            catch (Exception ex) { Log($"LED error (mapping {note}): {ex.Message}"); }
        }

        public static void WriteLog(string message)
        {
            Log(message);
        }

        /// <summary>
        /// Általános Control Change küldés a kimenetre.
        /// </summary>
        public static void SendControlChange(int channel, int number, int value)
        {
            if (_outputDevice == null) return;
            // Invalid arguments are dropped without a log; the channel is the zero-based 0..15
            // value that DryWetMidi uses.
            if (channel < 0 || channel > 15 || number < 0 || number > 127 || value < 0 || value > 127) return;
            try
            {
                var cc = new ControlChangeEvent((SevenBitNumber)(byte)number, (SevenBitNumber)(byte)value)
                {
                    Channel = (FourBitNumber)(byte)channel
                };
                _outputDevice.SendEvent(cc);
            }
            catch (Exception ex) { Log($"LED error (CC {number}): {ex.Message}"); }
        }

        // ── SIDE LED állapot ───────────────────────────────────────────
        public enum SideLedState
        {
            Off   = LedSideOff,     // 0 = nem világít
            On    = LedSideOn,      // 1 = stabil zöld
            Blink = LedSideBlink,   // 2 = villogó zöld
            Red   = LedRed,         // 3 = piros (AUDIO MIX Enable)
        }

        // ── Belső log ───────────────────────────────────────────────────
        private static void Log(string message)
        {
            // UI-szálra ütemezve a Post-mode-ban; minden logger-feliratkozó egy helyről olvas.
            var handler = LogMessage;
            // The handler list is captured before posting, so subscribers added later miss this
            // message; with no subscribers the message is discarded, not queued.
            if (handler == null) return;
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // The handler always runs on the UI thread, whatever thread called Log.
                try { handler(message); }
                catch { /* logger feliratkozó hibája nem állítja meg a UI működését */ }
            });
        }
    }
}
