/*
 * Forwards row input to the AudioParam in DataContext: the reset button calls ResetToDefault, and
 * wheel events on the numeric box or slider become one StepBy call with a direction and the
 * Ctrl/Shift state.
 */
using Avalonia.Controls;
using Avalonia.Input;

namespace PelbeVel.Controls
{
    public partial class AudioParamRow : UserControl
    {
        public AudioParamRow()
        {
            InitializeComponent();
            // Scroll-wheel adjustments on the numeric box and the slider (the
            // slider otherwise swallows wheel events). Ctrl and Shift select
            // larger steps.
            ValueNumeric.AddHandler(InputElement.PointerWheelChangedEvent,
                OnValueWheel, Avalonia.Interactivity.RoutingStrategies.Tunnel);
            ValueSlider.AddHandler(InputElement.PointerWheelChangedEvent,
                OnValueWheel, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        }

        private void OnResetClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            (DataContext as AudioParam)?.ResetToDefault();
        }

        private void OnValueWheel(object? sender, PointerWheelEventArgs e)
        {
            // Touchpads can emit horizontal wheel; prefer vertical when present.
            double wheelDelta = e.Delta.Y != 0 ? e.Delta.Y : e.Delta.X;
            // With no AudioParam bound, or a zero delta, the event is left unhandled.
            if (DataContext is not AudioParam param || wheelDelta == 0) return;

            // Only the sign counts, so a delta of 3.0 still gives one step of +1.
            int direction = wheelDelta > 0 ? 1 : -1;
            bool ctrl  = e.KeyModifiers.HasFlag(KeyModifiers.Control);
            bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
            param.StepBy(direction, ctrl, shift);
            // Marking the event handled during tunnelling keeps the slider or box from reacting to
            // it again.
            e.Handled = true;
        }
    }
}
