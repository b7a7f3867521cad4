// Stand-in for the Melanchall.DryWetMidi library (MIDI ports are a device, and no registry here
// serves the package). It holds only the members the program calls. GetAll lists one virtual
// input port and one virtual output port; a caller feeds events into the input with Feed, and
// reads back what the program sent to the output from Sent.
using System.Collections.Concurrent;
using Melanchall.DryWetMidi.Core;

namespace Melanchall.DryWetMidi.Common
{
    public readonly struct SevenBitNumber
    {
        private readonly byte _value;
        public SevenBitNumber(byte value)
        {
            if (value > 127) throw new ArgumentOutOfRangeException(nameof(value));
            _value = value;
        }
        public static explicit operator SevenBitNumber(byte value) => new(value);
        public static implicit operator byte(SevenBitNumber number) => number._value;
        public override string ToString() => _value.ToString();
    }

    public readonly struct FourBitNumber
    {
        private readonly byte _value;
        public FourBitNumber(byte value)
        {
            if (value > 15) throw new ArgumentOutOfRangeException(nameof(value));
            _value = value;
        }
        public static explicit operator FourBitNumber(byte value) => new(value);
        public static implicit operator byte(FourBitNumber number) => number._value;
        public override string ToString() => _value.ToString();
    }
}

namespace Melanchall.DryWetMidi.Core
{
    using Melanchall.DryWetMidi.Common;

    /// <summary>
    /// Only four event kinds are declared here. DryWetMidi's MidiEventType has many more, such as
    /// program change and pitch bend.
    /// </summary>
    public enum MidiEventType { NoteOff, NoteOn, ControlChange, NormalSysEx }

    public abstract class MidiEvent
    {
        protected MidiEvent(MidiEventType eventType) => EventType = eventType;
        public MidiEventType EventType { get; }
    }

    public abstract class ChannelEvent : MidiEvent
    {
        protected ChannelEvent(MidiEventType eventType) : base(eventType) { }
        public FourBitNumber Channel { get; set; }
    }

    public sealed class NoteOnEvent : ChannelEvent
    {
        public NoteOnEvent(SevenBitNumber noteNumber, SevenBitNumber velocity) : base(MidiEventType.NoteOn)
        {
            NoteNumber = noteNumber;
            Velocity = velocity;
        }
        public SevenBitNumber NoteNumber { get; set; }
        public SevenBitNumber Velocity { get; set; }
        public override string ToString() => $"Note On [{Channel}] ({NoteNumber}, {Velocity})";
    }

    public sealed class NoteOffEvent : ChannelEvent
    {
        public NoteOffEvent(SevenBitNumber noteNumber, SevenBitNumber velocity) : base(MidiEventType.NoteOff)
        {
            NoteNumber = noteNumber;
            Velocity = velocity;
        }
        public SevenBitNumber NoteNumber { get; set; }
        public SevenBitNumber Velocity { get; set; }
        public override string ToString() => $"Note Off [{Channel}] ({NoteNumber}, {Velocity})";
    }

    public sealed class ControlChangeEvent : ChannelEvent
    {
        public ControlChangeEvent(SevenBitNumber controlNumber, SevenBitNumber controlValue) : base(MidiEventType.ControlChange)
        {
            ControlNumber = controlNumber;
            ControlValue = controlValue;
        }
        public SevenBitNumber ControlNumber { get; set; }
        public SevenBitNumber ControlValue { get; set; }
        public override string ToString() => $"Control Change [{Channel}] ({ControlNumber}, {ControlValue})";
    }

    public sealed class NormalSysExEvent : MidiEvent
    {
        public NormalSysExEvent(byte[] data) : base(MidiEventType.NormalSysEx) => Data = data;
        public byte[] Data { get; set; }
    }
}

namespace Melanchall.DryWetMidi.Multimedia
{
    using Melanchall.DryWetMidi.Core;

    public sealed class MidiEventReceivedEventArgs : EventArgs
    {
        public MidiEventReceivedEventArgs(MidiEvent midiEvent) => Event = midiEvent;
        public MidiEvent Event { get; }
    }

    /// <summary>The one virtual input port. Feed delivers an event to the listeners while listening.</summary>
    public sealed class InputDevice : IDisposable
    {
        public static readonly InputDevice Virtual = new("APC MINI (virtual)");
        private bool _listening;

        private InputDevice(string name) => Name = name;
        public string Name { get; }
        public bool IsListeningForEvents => _listening;
        public event EventHandler<MidiEventReceivedEventArgs>? EventReceived;

        /// <summary>
        /// This stub always returns the one virtual port. DryWetMidi's GetAll lists the MIDI input
        /// ports found on the system.
        /// </summary>
        public static IEnumerable<InputDevice> GetAll() => new[] { Virtual };
        public void StartEventsListening() => _listening = true;
        public void StopEventsListening() => _listening = false;

        /// <summary>Delivers an event as if it arrived on the port; dropped when nobody listens.</summary>
        public bool Feed(MidiEvent midiEvent)
        {
            if (!_listening) return false;
            EventReceived?.Invoke(this, new MidiEventReceivedEventArgs(midiEvent));
            return true;
        }

        public void Dispose()
        {
            _listening = false;
            EventReceived = null;
        }
    }

    /// <summary>The one virtual output port. Every event sent to it is kept in Sent.</summary>
    public sealed class OutputDevice : IDisposable
    {
        public static readonly OutputDevice Virtual = new("APC MINI (virtual)");

        private OutputDevice(string name) => Name = name;
        public string Name { get; }
        public ConcurrentQueue<MidiEvent> Sent { get; } = new();

        public static IEnumerable<OutputDevice> GetAll() => new[] { Virtual };
        /// <summary>
        /// The event is only queued in Sent. DryWetMidi's SendEvent sends it out through the MIDI
        /// output port.
        /// </summary>
        public void SendEvent(MidiEvent midiEvent) => Sent.Enqueue(midiEvent);
        /// <summary>
        /// Dispose does nothing here, and Sent keeps its events. DryWetMidi's Dispose releases the
        /// output port.
        /// </summary>
        public void Dispose() { }
    }
}
