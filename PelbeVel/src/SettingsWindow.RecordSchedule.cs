/*
 * Backs a settings window that reflects this device's licence state, opens web pages in the system
 * browser, and edits the record log flags and the automatic recording schedule. The record log
 * toggles write straight into VUWriteTimetoLog and save through _saveSettingsCallback.
 * InitRecordSchedule wires the schedule side once: LoadRecordSchedule copies
 * RecordScheduler.Current into the controls. Edits come back through CommitRecordSchedule, which
 * normalizes the text, calls RecordScheduler.Update and shows the normalized values again. The
 * shared _loadingSchedule flag stops control writes made by this code from being taken as user
 * edits, and a one-second timer keeps the field states and status line current until the window
 * closes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Input;
using Avalonia.Controls.Shapes;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Path = System.IO.Path;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using PelbeVel.Controls;
using Melanchall.DryWetMidi.Multimedia;
using System.IO;
using Avalonia.Controls.Primitives;
using Avalonia.Platform.Storage;
using Melanchall.DryWetMidi.Common;
namespace PelbeVel;

public partial class SettingsWindow : Window
{
    // ---- Licensing -----------------------------------------------------

    /// <summary>Reflect whether this machine is currently activated, and enable the
    /// Activate/Deactivate buttons to match.</summary>
    private void RefreshLicenseStatus()
    {
        // IsActivated is read once, so the label and the two buttons always agree, and exactly one
        // of Activate or Deactivate is enabled.
        bool on = VuLicense.IsActivated;
        LblLicenseStatus.Text = on ? "Activated on this device" : "Not activated (limited mode)";
        BtnActivate.IsEnabled   = !on;
        BtnDeactivate.IsEnabled =  on;
    }

    private async void OnActivate(object? sender, RoutedEventArgs e)
    {
        // Topmost is copied from this window so that a topmost settings window cannot cover the
        // activation dialog.
        var dlg = new ActivationWindow { Topmost = this.Topmost };
        await dlg.ShowDialog(this);
        // The await lasts until the dialog closes, so the status is read again whatever the dialog
        // ended with.
        RefreshLicenseStatus();
    }

    private async void OnDeactivate(object? sender, RoutedEventArgs e)
    {
        var r = await MessageBox.Show(this,
            "Deactivate this device? You'll switch to limited mode until you activate again.",
            "Deactivate", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        // Any answer other than Yes, including closing the box, returns before the status is
        // refreshed.
        if (r != MessageBoxResult.Yes) return;
        await VuLicense.DeactivateAsync();
        VuLicense.NotifyStateChanged();
        RefreshLicenseStatus();
    }

    // ---- About tab -------------------------------------------------------

    private void OnAboutWebLinkClick(object? sender, PointerPressedEventArgs e)
    {
        OpenUrl("https://vendor.example");
    }

    private void OnAboutFacebookLinkClick(object? sender, PointerPressedEventArgs e)
    {
        OpenUrl("https://www.facebook.com/groups/examplegroup");
    }

    private void OnAboutCoffeeLinkClick(object? sender, PointerPressedEventArgs e)
    {
        OpenUrl("https://buymeacoffee.com/examplecreator");
    }

    private static void OpenUrl(string url)
    {
        try
        {
            // With UseShellExecute the operating system opens the URL with its default handler;
            // without it the URL would be treated as a program path and fail to start.
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch (Exception)
        {
            // Silently ignore if browser can't be launched.
        }
    }

    // ---- "Record file" tab -> "Record log" (PGM times + Markers) ----

    /// <summary>
    /// Wires the Record-tab "Record log" toggles (PgmLog / Markers) into the matching
    /// <see cref="VUWriteTimetoLog"/> flags and saves the settings on each change, then loads the
    /// record schedule and keeps its editor and status line current while the window is open.
    /// </summary>
    private void InitRecordSchedule()
    {
        // The initial state is set before the handler is attached, so loading it neither writes
        // the flag back nor saves.
        RecordLogToggle.IsChecked = VUWriteTimetoLog.LogPgm;
        RecordLogToggle.PropertyChanged += (_, e) =>
        {
            // The comparison with the current flag skips the save when the new value already
            // matches it.
            if (e.Property == CustomToggle.IsCheckedProperty
                && e.NewValue is bool b && b != VUWriteTimetoLog.LogPgm)
            {
                VUWriteTimetoLog.LogPgm = b;
                _saveSettingsCallback?.Invoke();
            }
        };

        RecordLogMarkersToggle.IsChecked = VUWriteTimetoLog.LogMarkers;
        RecordLogMarkersToggle.PropertyChanged += (_, e) =>
        {
            if (e.Property == CustomToggle.IsCheckedProperty
                && e.NewValue is bool b && b != VUWriteTimetoLog.LogMarkers)
            {
                VUWriteTimetoLog.LogMarkers = b;
                _saveSettingsCallback?.Invoke();
            }
        };

        // Loading comes before the enable toggle's handler is attached, and runs under
        // _loadingSchedule, so filling the editor never commits.
        LoadRecordSchedule();

        // Switching the schedule on or off commits at once. (OnScheduleKeyDown handles Enter in
        // the boxes.)
        ScheduleEnabledToggle.PropertyChanged += (_, e) =>
        {
            // Without the _loadingSchedule check, LoadRecordSchedule and the refill at the end of
            // a commit would commit again while the controls are only half set.
            if (e.Property == CustomToggle.IsCheckedProperty && !_loadingSchedule)
                CommitRecordSchedule();
        };

        // Reload the editor when the schedule changes elsewhere; the change may be raised on
        // another thread, so reload on the UI thread. Unhooked once the window is closed.
        Action onChanged = () => Dispatcher.UIThread.Post(LoadRecordSchedule);
        // Changed is an event on the RecordScheduler type, so the handler is kept in a local that
        // the Closed handler can remove.
        RecordScheduler.Changed += onChanged;

        // Refresh the editor state and the status readout once a second.
        _scheduleStatusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // UpdateScheduleFields runs on every tick, so the ISO item follows connection and device
        // changes that raise no event here.
        _scheduleStatusTimer.Tick += (_, _) =>
        {
            UpdateScheduleFields();
            UpdateScheduleStatus();
        };

        _scheduleStatusTimer.Start();

        // Removing the handler stops RecordScheduler keeping a reference to this closed window,
        // and stopping the timer ends the ticks.
        Closed += (_, _) =>
        {
            RecordScheduler.Changed -= onChanged;
            _scheduleStatusTimer?.Stop();
        };
    }

    /// <summary>Fills the controls from the saved schedule, and shows where the scheduler
    /// currently is.</summary>
    private void LoadRecordSchedule()
    {
        var s = RecordScheduler.Current;
        // Every control write below raises a change event whose handler would commit, so the flag
        // is held for the whole block and cleared in finally even if a write throws.
        _loadingSchedule = true;
        try
        {
            ScheduleEnabledToggle.IsChecked = s.Enabled;
            ScheduleDailyBox.IsChecked = s.Daily;

            // Fall back to today when the saved start date doesn't parse.
            var date = DateTime.TryParseExact(s.StartDate, "yyyy-MM-dd",
                           System.Globalization.CultureInfo.InvariantCulture,
                           System.Globalization.DateTimeStyles.None, out var parsed)
                ? parsed : DateTime.Today;
            // The date text is always written in invariant "yyyy-MM-dd", even when it came from
            // the today fallback.
            ScheduleDateBox.Text = date.ToString("yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture);
            ScheduleCalendar.SelectedDate = date;
            ScheduleCalendar.DisplayDate = date; // open on the month of the date being shown

            ScheduleStartTimeBox.Text = s.StartTime;
            ScheduleModeCombo.SelectedIndex = s.Iso ? 1 : 0;
            // The stop combo's item order must match the RecordStopMode values, because the index
            // and the enum are cast to each other directly.
            ScheduleStopCombo.SelectedIndex = (int)s.StopMode;
            ScheduleStopTimeBox.Text = s.StopTime;
            // A saved value outside 1 to 1440 is shown at the nearest bound; a saved 0 shows as 1,
            // and the next commit stores that 1.
            ScheduleStopMinutesBox.Value = Math.Clamp(s.StopAfterMinutes, 1, 1440);
        }
        finally { _loadingSchedule = false; }

        UpdateScheduleFields();
        UpdateScheduleStatus();
    }

    /// <summary>Enables/shows the schedule editor parts that depend on the current choices; the
    /// status readout is written by UpdateScheduleStatus.</summary>
    private void UpdateScheduleFields()
    {
        var daily = ScheduleDailyBox.IsChecked == true;
        ScheduleDatePanel.IsEnabled = !daily;
        ScheduleNowButton.IsEnabled = ScheduleEnabledToggle.IsChecked != true;

        // Math.Max turns the -1 of an empty selection into 0, the first RecordStopMode value.
        var stop = (RecordStopMode)Math.Max(0, ScheduleStopCombo.SelectedIndex);
        ScheduleStopTimeBox.IsVisible = stop == RecordStopMode.At;
        ScheduleStopMinutesBox.IsVisible = ScheduleMinutesLabel.IsVisible = stop == RecordStopMode.After;

        // While connected, ISO mode is only offered when the device supports ISO recording.
        ScheduleIsoItem.IsEnabled = !_vm.IsConnected || DeviceCapabilities.Current.SupportsIsoRecord;
    }

    /// <summary>One line showing where the scheduler currently is.</summary>
    private void UpdateScheduleStatus() => ScheduleStatusText.Text = RecordScheduler.Describe(DateTime.Now, false);

    /// <summary>Saves the schedule from the controls straight away.</summary>
    private void OnScheduleCommit(object? sender, RoutedEventArgs e) => CommitRecordSchedule();

    /// <summary>Picking a day in the scheduler's drop-down calendar: fills the Date box from it,
    /// closes the drop-down and commits.</summary>
    private void OnScheduleCalendarChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_loadingSchedule || ScheduleCalendar.SelectedDate is not { } date) return;
        ScheduleDateBox.Text = date.ToString("yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture);
        // Flyout is null-conditional because the button may have no flyout attached.
        ScheduleDateButton.Flyout?.Hide();
        CommitRecordSchedule();
    }

    /// <summary>The "…now" shortcut next to the Date box: the date and time this PC clock says
    /// right now.</summary>
    private void OnScheduleNowClick(object? sender, RoutedEventArgs e)
    {
        var now = DateTime.Now;
        ScheduleDateBox.Text = now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        // Seconds are included so the start time matches the "HH:mm:ss" form that
        // NormalizeScheduleTime produces.
        ScheduleStartTimeBox.Text = now.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        CommitRecordSchedule();
    }

    private void OnScheduleMinutesChanged(object? sender, NumericUpDownValueChangedEventArgs e)
        => CommitRecordSchedule();

    private void OnScheduleKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) CommitRecordSchedule();
    }

    private void CommitRecordSchedule()
    {
        if (_loadingSchedule) return; // the LoadRecordSchedule() sync passes shouldn't write

        // Start from the saved schedule, then overlay the editor's choices.
        var s = RecordScheduler.Current;
        // Each control overwrites one field; a date or time that doesn't parse keeps the field's
        // value from Current.
        s.Enabled = ScheduleEnabledToggle.IsChecked == true;
        s.Daily = ScheduleDailyBox.IsChecked == true;
        s.StartDate = NormalizeScheduleDate(ScheduleDateBox.Text, s.StartDate);
        s.StartTime = NormalizeScheduleTime(ScheduleStartTimeBox.Text, s.StartTime);
        s.Iso = ScheduleModeCombo.SelectedIndex == 1;
        s.StopMode = (RecordStopMode)Math.Max(0, ScheduleStopCombo.SelectedIndex);
        s.StopTime = NormalizeScheduleTime(ScheduleStopTimeBox.Text, s.StopTime);
        // An empty minutes box stores 60, and the cast to int drops any fractional part.
        s.StopAfterMinutes = (int)ScheduleStopMinutesBox.Value.GetValueOrDefault(60);

        RecordScheduler.Update(s);

        // Re-show the normalized date/time text (zero-padded on save).
        _loadingSchedule = true;
        // The flag stops these writes from coming back through OnScheduleCalendarChanged or the
        // toggle handler and calling this method again.
        ScheduleDateBox.Text = s.StartDate;
        if (DateTime.TryParseExact(s.StartDate, "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var parsed))
        {
            ScheduleCalendar.SelectedDate = parsed;
            ScheduleCalendar.DisplayDate = parsed;
        }
        ScheduleStartTimeBox.Text = s.StartTime;
        ScheduleStopTimeBox.Text = s.StopTime;
        _loadingSchedule = false;

        // The fields and status are refreshed after the flag is cleared, so they describe the
        // schedule as just saved.
        UpdateScheduleFields();
        UpdateScheduleStatus();
    }

    /// <summary>The stored date text ("yyyy-MM-dd"): the box's date (tolerating "."/"/"
    /// separators and unpadded parts), keeping the previous value when it doesn't parse, or
    /// today when there is no previous value.</summary>
    private static string NormalizeScheduleDate(string? text, string previous)
    {
        // "." and "/" become "-" and a trailing separator is trimmed, so "yyyy/M/d." turns into
        // "yyyy-M-d" before parsing.
        var t = (text ?? "").Trim().Replace('.', '-').Replace('/', '-').TrimEnd('-');
        // "yyyy-M-d" accepts one- or two-digit month and day, so unpadded input parses and is then
        // written back padded.
        string[] formats = ["yyyy-MM-dd", "yyyy-M-d"];
        if (DateTime.TryParseExact(t, formats, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var d))
            return d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

        // An empty previous value happens only when no date was ever stored; then today's date is
        // used.
        return previous.Length > 0
            ? previous
            : DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>The stored time of day ("HH:mm:ss", shown by this window's Start/Stop
    /// time boxes): the box's time of day, keeping the previous value when it doesn't parse.</summary>
    private static string NormalizeScheduleTime(string? text, string previous)
    {
        // A bare "5" parses as five days and fails the range check, while "9:5" gives 09:05:00;
        // negative spans are rejected too.
        if (TimeSpan.TryParse((text ?? "").Trim(),
                System.Globalization.CultureInfo.InvariantCulture, out var ts)
            && ts >= TimeSpan.Zero && ts < TimeSpan.FromDays(1))
            return ts.ToString("hh\\:mm\\:ss",
                System.Globalization.CultureInfo.InvariantCulture);

        // Text that fails to parse or is out of range leaves the stored time unchanged, so the box
        // shows the old value again after the commit.
        return previous;
    }
}
