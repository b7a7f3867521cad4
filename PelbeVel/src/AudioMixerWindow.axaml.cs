/*
 * Keeps each channel strip's meter height matched to the window height and turns clicks, typing
 * and wheel input on the strip controls into changes on the channel view models. Window open and
 * size events, plus size events of the input list and program host, schedule one deferred
 * UpdateMeterHeight. That method forces a layout pass, pads spacers so the phone buttons line up,
 * and measures the tallest strip minus its meter as overhead. It then sets MinHeight and the view
 * model's MeterHeight, which the template binds to every scale, meter and fader. Typed and wheel
 * values are clamped, rounded and written back to the channel, and one settings window is reused
 * for all channels.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PelbeVel.Controls;

namespace PelbeVel;

public partial class AudioMixerWindow : Window
{
    /// <summary>
    /// Matches the fader slider's Minimum and Maximum in the template; wheel steps and typed
    /// volumes are clamped to this range.
    /// </summary>
    private const double FaderMin = -75;
    private const double FaderMax = 10;
    /// <summary>
    /// Floor for the meter height; the window's minimum height is this plus the strip overhead plus
    /// the root margins.
    /// </summary>
    private const double MinMeterHeight = 400;

    /// <summary>
    /// The one settings window, or null when none is open; its own Closed handler clears it, and
    /// closing the mixer closes it.
    /// </summary>
    private AudioSettingsWindow? _audioSettingsWindow;

    /// <summary>
    /// Largest non-meter strip height measured so far; it only ever grows.
    /// </summary>
    private double _stripOverhead;

    /// <summary>
    /// True while an update is queued on the dispatcher, so a burst of triggers runs the sizing
    /// only once.
    /// </summary>
    private bool _meterHeightUpdatePending;

    public AudioMixerWindow()
    {
        InitializeComponent();
        FieldNavigation.Attach(this);

        Opened += (_, _) => ScheduleMeterHeightUpdate();
        SizeChanged += (_, _) => ScheduleMeterHeightUpdate();
        // The list and the program host change size when strips are realized or their rows are
        // shown or hidden, which changes the overhead.
        InputChannelsList.SizeChanged += (_, _) => ScheduleMeterHeightUpdate();
        PgmChannelHost.SizeChanged += (_, _) => ScheduleMeterHeightUpdate();
        Closed += (_, _) => _audioSettingsWindow?.Close();
    }

    /// <summary>
    /// Coalesce open/size triggers. Sizing is deferred until the next
    /// layout pass so the strip heights the pass computes are the current ones.
    /// </summary>
    private void ScheduleMeterHeightUpdate()
    {
        if (_meterHeightUpdatePending)
        {
            return;
        }

        _meterHeightUpdatePending = true;
        Dispatcher.UIThread.Post(() =>
        {
            // Cleared before the update runs, so a resize caused by the update itself can queue a
            // later pass.
            _meterHeightUpdatePending = false;
            UpdateMeterHeight();
        });
    }

    private void UpdateMeterHeight()
    {
        var vm = DataContext as MainViewModel;
        if (vm == null)
        {
            return;
        }

        // Materialise a pending sizing pass first, otherwise every strip measures as 0.
        UpdateLayout();

        // Must come before the overhead is measured, because the spacer padding is part of each
        // strip's height.
        AlignPhoneButtons();
        // Everything in the tallest strip except the meter, rounded up to a whole pixel; e.g. a
        // strip of 629.4 with MeterHeight 400 gives 230.
        var overhead = Math.Ceiling(MeasureStripOverhead(vm.MeterHeight));
        // A non-positive overhead, such as when no strip has been measured yet, leaves MinHeight
        // and MeterHeight unchanged.
        if (overhead <= 0)
        {
            return;
        }

        // Monotonic: growing enlarges the parent's desired height, which re-renders the
        // meter taller next pass and grows this again -- a feedback loop.
        _stripOverhead = Math.Max(_stripOverhead, overhead);
        var verticalMargin = MixerRoot.Margin.Top + MixerRoot.Margin.Bottom;
        // Example: MixerRoot margin 10 on each side gives 20, so with overhead 230 the minimum is
        // 400 + 230 + 20 = 650.
        var minWindowHeight = MinMeterHeight + _stripOverhead + verticalMargin;
        if (Math.Abs(MinHeight - minWindowHeight) > 0.5)
        {
            MinHeight = minWindowHeight;
        }

        if (ClientSize.Height < minWindowHeight)
        {
            Height = minWindowHeight;
        }

        // Fit the meter to the height the window actually has (kept >= the floor).
        var layoutHeight = Math.Max(ClientSize.Height, minWindowHeight);
        // Example: ClientSize height 800 gives 800 - 20 - 230 = 550; a height of 600 is raised to
        // 650 first and gives the 400 floor.
        vm.MeterHeight = Math.Max(
            MinMeterHeight,
            Math.Floor(layoutHeight - verticalMargin - _stripOverhead));
    }

    /// <summary>
    /// Pads every strip's spacer so all phone buttons land on one row at the
    /// tallest strip.
    /// </summary>
    private void AlignPhoneButtons()
    {
        // The program strip comes first, then every realized input strip; items without a realized
        // container are not measured or padded.
        var strips = new List<StackPanel>();
        if (PgmChannelHost.Presenter?.Child is StackPanel pgmStrip)
        {
            strips.Add(pgmStrip);
        }

        foreach (var container in InputChannelsList.GetRealizedContainers())
        {
            if (container is ContentPresenter presenter
                && presenter.Child is StackPanel inputStrip)
            {
                strips.Add(inputStrip);
            }
        }

        var targets = new List<(Border Spacer, double Extra)>();
        foreach (var strip in strips)
        {
            // Only a direct Border child named PhoneAlignSpacer is padded; a strip without one is
            // left out.
            var spacer = strip.Children.OfType<Border>().FirstOrDefault(b => b.Name == "PhoneAlignSpacer");
            if (spacer != null)
            {
                // Subtracting the current padding gives the strip's natural height, so earlier
                // padding does not feed into the new target.
                targets.Add((spacer, MeasureStripHeight(strip) - spacer.Height));
            }
        }

        if (targets.Count == 0)
        {
            return;
        }

        var targetExtra = targets.Max(t => t.Extra);
        var changed = false;
        foreach (var (spacer, extra) in targets)
        {
            // Example: natural heights of 300 for the program strip and 260 for an input strip
            // give the input spacer 40 and the program spacer 0.
            var padding = Math.Max(0, Math.Round(targetExtra - extra));
            // Changes under half a pixel are skipped, which avoids layout passes that change
            // nothing.
            if (Math.Abs(spacer.Height - padding) < 0.5)
            {
                continue;
            }

            spacer.Height = padding;
            changed = true;
        }

        if (changed)
        {
            // Re-runs layout so the overhead measured next includes the new padding.
            UpdateLayout();
        }
    }

    private double MeasureStripOverhead(double meterHeight)
    {
        var tallest = 0.0;

        if (PgmChannelHost.Presenter?.Child is StackPanel pgmStrip)
        {
            tallest = Math.Max(tallest, MeasureStripHeight(pgmStrip));
        }

        foreach (var container in InputChannelsList.GetRealizedContainers())
        {
            if (container is ContentPresenter presenter
                && presenter.Child is StackPanel inputStrip)
            {
                tallest = Math.Max(tallest, MeasureStripHeight(inputStrip));
            }
        }

        // Written as a negation so NaN is also treated as nothing measured.
        if (!(tallest > 0))
        {
            return 0;
        }

        return tallest - meterHeight;
    }

    /// <summary>
    /// Adds the DesiredSize of visible children plus one Spacing per gap, the same way a vertical
    /// StackPanel stacks them. Example: children of 20, 300 and 25 with Spacing 6 give 345 + 12 =
    /// 357.
    /// </summary>
    private static double MeasureStripHeight(StackPanel strip)
    {
        var height = 0.0;
        var visibleChildren = 0;
        foreach (var child in strip.Children)
        {
            if (!child.IsVisible)
            {
                continue;
            }

            height += child.DesiredSize.Height;
            visibleChildren++;
        }

        if (visibleChildren > 1)
        {
            height += strip.Spacing * (visibleChildren - 1);
        }

        return height;
    }

    private void OnAudioSettingsClick(object? sender, RoutedEventArgs e)
    {
        // Needs both the clicked button's channel and the window's MainViewModel; otherwise the
        // click does nothing.
        if (sender is not Button { DataContext: MainViewModel.AudioMixerChannelVm channel }
            || DataContext is not MainViewModel vm)
        {
            return;
        }

        if (_audioSettingsWindow == null)
        {
            // Topmost is copied only when the window is created.
            _audioSettingsWindow = new AudioSettingsWindow(vm)
            {
                Topmost = Topmost
            };
            // Clearing the field lets the next click create a new window.
            _audioSettingsWindow.Closed += (_, _) => _audioSettingsWindow = null;
            _audioSettingsWindow.ShowChannel(channel.ChannelId, channel.Label);
            _audioSettingsWindow.Show();
            return;
        }

        // The view is switched only when a different channel's button was clicked; either way the
        // window is restored and activated.
        if (_audioSettingsWindow.SourceId != channel.ChannelId)
        {
            _audioSettingsWindow.ShowChannel(channel.ChannelId, channel.Label);
        }

        if (_audioSettingsWindow.WindowState == WindowState.Minimized)
        {
            _audioSettingsWindow.WindowState = WindowState.Normal;
        }

        _audioSettingsWindow.Activate();
    }

    private void OnFadeValueKeyDown(object? sender, KeyEventArgs e)
    {
        // Enter commits and then moves focus to the first TextBlock reading "sec" in the visual
        // tree, so the box loses focus.
        if (e.Key == Key.Enter && sender is TextBox tb)
        {
            CommitFadeValue(tb);
            this.GetVisualDescendants()
                .OfType<TextBlock>()
                .FirstOrDefault(t => t.Text == "sec")
                ?.Focus();
            e.Handled = true;
        }
    }

    private void OnFadeValueLostFocus(object? sender, RoutedEventArgs e)
    {
        if (sender is TextBox tb)
        {
            CommitFadeValue(tb);
        }
    }

    private void OnFadeValueWheel(object? sender, PointerWheelEventArgs e)
    {
        if (sender is not TextBox { DataContext: MainViewModel.AudioMixerChannelVm channel })
        {
            return;
        }

        // Ctrl steps by 0.5 s and otherwise by 0.1 s; a zero delta counts as up. Example: 1.0 s
        // scrolled down once gives 0.9, and 0.1 s scrolled down stays 0.1.
        var step = e.KeyModifiers.HasFlag(KeyModifiers.Control) ? 0.5 : 0.1;
        var direction = e.Delta.Y >= 0 ? 1 : -1;
        var value = Math.Clamp((double)channel.FadeSeconds + direction * step, FadeMin, FadeMax);
        // Rounding to one decimal removes the drift that the double arithmetic adds before the
        // value goes back to decimal.
        channel.FadeSeconds = (decimal)Math.Round(value, 1);
        e.Handled = true;
    }

    private const double FadeMin = 0.1;
    private const double FadeMax = 5.0;

    private static void CommitFadeValue(TextBox tb)
    {
        if (tb.DataContext is not MainViewModel.AudioMixerChannelVm channel)
        {
            return;
        }

        // The current culture is tried first and the invariant culture second, so "1.5" also
        // parses where the comma is the decimal separator. Thousands separators and exponents are
        // rejected.
        var text = tb.Text?.Trim() ?? string.Empty;
        const NumberStyles styles = NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint;
        if (double.TryParse(text, styles, CultureInfo.CurrentCulture, out var value)
            || double.TryParse(text, styles, CultureInfo.InvariantCulture, out value))
        {
            channel.FadeSeconds = (decimal)Math.Round(Math.Clamp(value, FadeMin, FadeMax), 1);
        }

        // The text binding is OneWay, so the box is rewritten here; input that does not parse is
        // replaced by the unchanged value.
        tb.Text = channel.FadeSeconds.ToString("0.0", CultureInfo.CurrentCulture);
    }

    private const double PhoneMin = -31;
    private const double PhoneMax = 0;

    private void OnPhoneLevelWheel(object? sender, PointerWheelEventArgs e)
    {
        // Only while focused: bare hover-wheel must keep scrolling whichever scrollable pane
        // the cursor is over.
        if (sender is not Slider { IsFocused: true }
            || DataContext is not MainViewModel vm)
        {
            return;
        }

        var direction = e.Delta.Y >= 0 ? 1 : -1;
        // One step per wheel notch, rounded to whole steps and kept within the Phone level
        // slider's range.
        vm.HeadphoneLevel = Math.Clamp(Math.Round(vm.HeadphoneLevel + direction), PhoneMin, PhoneMax);
        e.Handled = true;
    }

    private void OnMonoToStereoClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: MainViewModel.AudioMixerChannelVm channel })
        {
            channel.CycleMonoToStereo();
        }
    }

    private void OnAfvClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: MainViewModel.AudioMixerChannelVm channel })
        {
            channel.IsAfv = !channel.IsAfv;
        }
    }

    private void OnHeadphoneClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: MainViewModel.AudioMixerChannelVm channel })
        {
            channel.SelectAsHeadphone();
        }
    }

    private void OnFaderValueKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && sender is TextBox tb)
        {
            CommitFaderValue(tb);
            // Move focus away from the textbox
            this.GetVisualDescendants()
                .OfType<TextBlock>()
                .FirstOrDefault(t => t.Text == "dB")
                ?.Focus();
            e.Handled = true;
        }
    }

    private void OnFaderValueLostFocus(object? sender, RoutedEventArgs e)
    {
        if (sender is TextBox tb)
        {
            CommitFaderValue(tb);
        }
    }

    private void OnFaderValueWheel(object? sender, PointerWheelEventArgs e)
    {
        if (sender is not TextBox { DataContext: MainViewModel.AudioMixerChannelVm channel })
        {
            return;
        }

        // Unlike the slider, this text box takes wheel input without being focused.
        ApplyWheelStep(channel, e);
        e.Handled = true;
    }

    private void OnSliderWheel(object? sender, PointerWheelEventArgs e)
    {
        if (sender is not Slider slider)
        {
            return;
        }

        // Hover-wheel keeps the mixer's scroll; focus opts a slider into wheel adjustment.
        if (!slider.IsFocused)
        {
            return;
        }

        if (slider.DataContext is not MainViewModel.AudioMixerChannelVm channel)
        {
            return;
        }

        ApplyWheelStep(channel, e);
        e.Handled = true;
    }

    private void ApplyWheelStep(MainViewModel.AudioMixerChannelVm channel, PointerWheelEventArgs e)
    {
        // Ctrl gives 1 dB and Shift gives 5 dB; Ctrl wins when both are held. Example: -72 with
        // Shift scrolled down gives -77, which is clamped to -75.
        var step = 0.1;
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            step = 1.0;
        }
        else if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
        {
            step = 5.0;
        }

        var direction = e.Delta.Y >= 0 ? 1 : -1;
        var value = channel.Volume + direction * step;
        // Rounding to two decimals stops repeated 0.1 steps from drifting and matches the F2 text.
        channel.Volume = Math.Clamp(Math.Round(value, 2), FaderMin, FaderMax);
    }

    private static void CommitFaderValue(TextBox tb)
    {
        if (tb.DataContext is not MainViewModel.AudioMixerChannelVm channel)
        {
            return;
        }

        var text = tb.Text?.Trim() ?? string.Empty;
        const NumberStyles styles = NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint;
        if (double.TryParse(text, styles, CultureInfo.CurrentCulture, out var v)
            || double.TryParse(text, styles, CultureInfo.InvariantCulture, out v))
        {
            // A typed value is clamped but not rounded; the text below shows it with two decimals.
            channel.Volume = Math.Clamp(v, FaderMin, FaderMax);
        }

        // Restore formatted text
        tb.Text = channel.Volume.ToString("F2", CultureInfo.CurrentCulture);
    }
}
