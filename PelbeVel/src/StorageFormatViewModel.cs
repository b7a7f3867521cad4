/*
 * Drives the storage menu, from choosing a disk and starting a format to reporting its progress.
 * It works in one of two modes, fixed by UsesDiskSelection. In the plain mode the user picks a
 * name from Disks. In the disk selection mode the device holds the chosen index and DiskSelections
 * supplies the names. RequestAll asks for the lists. HandleMessage fills them and turns
 * diskFormatStatus and diskFormatError replies into FormatStatus text. FormatSelectedDisk sends
 * the diskFormat command for whichever mode is active.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Threading.Tasks;

namespace PelbeVel;

/// <summary>The storage menu: a disk picker and a format whose progress is reported by the
/// device per the diskFormatStatus protocol (0..100, -1 failed, 100 done).</summary>
public sealed class StorageFormatViewModel : INotifyPropertyChanged
{
    private readonly Func<string, Task> _send;
    public ObservableCollection<string> Disks { get; } = new();
    public ObservableCollection<string> DiskSelections { get; } = new();
    private string _selectedDisk;
    /// <summary>
    /// True while a device reply is being applied, so the DiskSelectionIndex setter does not echo
    /// the value back to the device as a set.
    /// </summary>
    private bool _applying;
    public StorageFormatViewModel(Func<string, Task> send) => _send = send;
    public static bool UsesDiskSelection =>
        MultiSourceViewModel.DeviceType == 20 &&
        ProtocolBinder.IsAvailable("diskSelection", optional:true);
    public bool IsDiskSelectionMode => UsesDiskSelection;
    private int _diskSelectionIndex = -1;
    public int DiskSelectionIndex
    {
        get => _diskSelectionIndex;
        set
        {
            // Negative values are dropped, so a control that clears its selection to -1 never
            // resets the index or sends anything.
            if (_diskSelectionIndex == value || value < 0) return;
            _diskSelectionIndex = value;
            OnPropertyChanged(nameof(DiskSelectionIndex));
            OnPropertyChanged(nameof(FormatTarget));
            OnPropertyChanged(nameof(FormatDiskName));
            // The index goes out as a one-element array, so index 2 sends value [2].
            if (!_applying) _send($"{{\"id\":\"diskSelection\",\"type\":\"set\",\"value\":[{value}]}}");
        }
    }
    public string FormatTarget
    {
        get => _diskSelectionIndex >= 0 && _diskSelectionIndex < DiskSelections.Count
            ? DiskSelections[_diskSelectionIndex]
            : "";
        // The Disk box chooses by name; the blank it passes while the list refills gives -1, which is dropped.
        set => DiskSelectionIndex = DiskSelections.IndexOf(value);
    }
    public string SelectedDisk
    {
        get => _selectedDisk;
        set { if (_selectedDisk == value) return; _selectedDisk = value; OnPropertyChanged(nameof(SelectedDisk)); OnPropertyChanged(nameof(FormatDiskName)); }
    }
    private string _formatStatus = "";
    public string FormatStatus
    {
        get => _formatStatus;
        private set { if (_formatStatus == value) return; _formatStatus = value; OnPropertyChanged(nameof(FormatStatus)); }
    }
    public event PropertyChangedEventHandler PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string name = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    /// <summary>
    /// In selection mode this yields null rather than an empty string when the index is outside
    /// DiskSelections.
    /// </summary>
    public string FormatDiskName => UsesDiskSelection
        ? FormatTarget.Length > 0 ? FormatTarget : null
        : SelectedDisk;
    public void FormatSelectedDisk()
    {
        if (UsesDiskSelection)
        {
            // Nothing is sent until a valid selection index points into DiskSelections.
            if (FormatTarget.Length == 0) return;
            FormatStatus = "Formatting...";
            _send($"{{\"id\":\"diskFormat\",\"type\":\"set\",\"value\":[{_diskSelectionIndex},{ProtocolBinder.QuoteJson(FormatTarget)}]}}");
            return;
        }
        // In the plain mode the index is the selected name's position in Disks, so "Disk B" at
        // position 1 sends value [1,"Disk B"]. A name no longer in the list sends nothing.
        if (SelectedDisk is not { } disk) return;
        int index = Disks.IndexOf(disk);
        if (index < 0) return;
        FormatStatus = "Formatting...";
        _send($"{{\"id\":\"diskFormat\",\"type\":\"set\",\"value\":[{index},{ProtocolBinder.QuoteJson(disk)}]}}");
    }
    public void RequestAll()
    {
        if (ProtocolBinder.IsAvailable("diskList"))
            _send(SettingsHelpers.Get("diskList"));
        // These are raised even when no lists are sent, because UsesDiskSelection depends on
        // capabilities that may have changed since the last call.
        OnPropertyChanged(nameof(IsDiskSelectionMode));
        OnPropertyChanged(nameof(FormatDiskName));
        if (UsesDiskSelection)
        {
            _send(SettingsHelpers.Get("diskSelectionList"));
            _send(SettingsHelpers.Get("diskSelection"));
        }
    }
    public void HandleMessage(GoStreamMessage msg)
    {
        if (msg.Id != "diskList" && msg.Id != "diskFormatStatus" && msg.Id != "diskFormatError" && msg.Id != "diskSelectionList" && msg.Id != "diskSelection") return;
        var args = ProtocolBinder.Flatten(msg.Value);
        switch (msg.Id)
        {
            case "diskList":
                bool populated = ProtocolBinder.FillStringList(Disks, args, "Disk");
                // The current selection is kept if it survives the refresh. Otherwise the first
                // disk is chosen, or null if the list is empty. Nothing changes when
                // FillStringList reports it did not populate.
                if (!populated || (SelectedDisk != null && Disks.Contains(SelectedDisk))) break;
                SelectedDisk = Disks.FirstOrDefault();
                break;
            case "diskSelectionList":
                // Any index change raised while the list is refilled is applied locally and not
                // sent back.
                _applying = true;
                ProtocolBinder.FillStringList(DiskSelections, args, "Disk");
                _applying = false;
                OnPropertyChanged(nameof(DiskSelectionIndex));
                OnPropertyChanged(nameof(FormatTarget));
                OnPropertyChanged(nameof(FormatDiskName));
                break;
            case "diskSelection" when args.Count > 0 && SettingsHelpers.Int(args[0]) is { } selected && selected >= 0:
                _applying = true;
                // Set through the property so its change notifications fire, with _applying
                // suppressing the echo.
                DiskSelectionIndex = selected;
                _applying = false;
                OnPropertyChanged(nameof(FormatDiskName));
                // The disk list is requested again once the device reports a new selection.
                _send(SettingsHelpers.Get("diskList"));
                break;
            case "diskFormatStatus":
                var value = args.Count > 0 ? SettingsHelpers.Int(args[0]) : null;
                // -1 and 100 are the terminal states. Any other integer is shown as progress, so
                // 42 becomes "Formatting... 42%". A missing or non-integer value keeps the current
                // text.
                FormatStatus = value switch
                {
                    -1 => "Format failed",
                    100 => "Format completed",
                    { } progress => $"Formatting... {progress}%",
                    _ => FormatStatus
                };
                // Once formatting completes, the disk list is fetched again so it shows the disk's
                // new state.
                if (value == 100) _send(SettingsHelpers.Get("diskList"));
                break;
            case "diskFormatError":
                // -1 has its own message. Any other code is shown raw, so 3 gives "Format failed
                // (error 3)", and an empty reply gives "Format failed (error )".
                FormatStatus = args.Count > 0 && SettingsHelpers.Int(args[0]) is -1
                    ? "Format failed: the device is in use"
                    : "Format failed (error " + (args.Count > 0 ? args[0].GetRawText() : "") + ")";
                break;
        }
    }
}
