/*
 * Hosts the I/O settings view model in a window and wires it to the device connection. The device
 * constructor builds the view model around the main view model's send method, subscribes to
 * incoming device messages and capability changes, then requests every setting. Closing the window
 * removes both subscriptions and disposes the current view model. Changes that restart the device
 * go through a confirmation dialog, whose answer is passed back to the view model. Slot buttons
 * and text fields find their network slot through the control's Tag.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;

namespace PelbeVel;

/// <summary>
/// Dedicated window for the device's I/O settings: inputs, outputs,
/// landscape mode and the network input slots.
/// </summary>
public partial class IoSetupWindow : Window
{
    /// <summary>
    /// Null only when the designer constructor is used, which is why OnWindowClosed checks it
    /// before unsubscribing.
    /// </summary>
    private readonly MainViewModel? _mainViewModel;
    private IoSetupViewModel _viewModel;

    /// <summary>Designer support.</summary>
    public IoSetupWindow()
    {
        InitializeComponent();
        // The send delegate completes immediately, so the designer instance never sends anything
        // and subscribes to no events.
        _viewModel = new IoSetupViewModel(_ => Task.CompletedTask);
        DataContext = _viewModel;
    }

    public IoSetupWindow(MainViewModel mainViewModel)
    {
        InitializeComponent();
        _mainViewModel = mainViewModel;
        _viewModel = CreateViewModel();
        _mainViewModel.DeviceMessageReceived += OnDeviceMessage;
        DeviceCapabilities.Changed += OnDeviceChanged;
        Closed += OnWindowClosed;
        _viewModel.RequestAll();
    }

    private IoSetupViewModel CreateViewModel()
    {
        // The null-forgiving operator relies on this being called only after _mainViewModel is
        // set. Assigning DataContext here lets a rebuilt view model replace the window's bindings.
        var vm = new IoSetupViewModel(_mainViewModel!.SendJsonAsyncFromVm);
        vm.InputModeChangeRequested += OnInputModeChangeRequested;
        vm.OutFormatChangeRequested += OnOutFormatChangeRequested;
        DataContext = vm;
        return vm;
    }

    private async void OnInputModeChangeRequested()
    {
        // The answer is always passed back, whether OK or not, so the view model can finish or
        // drop the pending change.
        bool confirmed = await ConfirmWindow.ShowAsync(this, "Input Mode",
            "Changing the input mode restarts the device. Continue?", "OK");
        _viewModel.ConfirmInputMode(confirmed);
    }

    private async void OnOutFormatChangeRequested()
    {
        bool confirmed = await ConfirmWindow.ShowAsync(this, "Output Format",
            "Changing the output format restarts the device. Continue?", "OK");
        _viewModel.ConfirmOutFormat(confirmed);
    }

    /// <summary>
    /// Reads the field on each message, so messages reach whichever view model is current after a
    /// rebuild.
    /// </summary>
    private void OnDeviceMessage(GoStreamMessage msg) => _viewModel.HandleMessage(msg);

    private void OnDeviceChanged()
    {
        // Posted to the UI thread because the rebuild replaces DataContext. The old view model is
        // disposed first, and the new one is refilled by RequestAll.
        Dispatcher.UIThread.Post(() =>
        {
            _viewModel.Dispose();
            _viewModel = CreateViewModel();
            _viewModel.RequestAll();
        });
    }

    private void OnSlotFieldKeyDown(object? sender, KeyEventArgs e)
    {
        // The text box's Tag is bound to the enclosing slot's DataContext, so a control without a
        // slot is ignored.
        if (sender is not Control { Tag: NetworkInputSlot slot })
        {
            return;
        }
        if (e.Key == Key.Enter)
        {
            slot.Confirm();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            slot.Cancel();
            e.Handled = true;
        }
    }

    private void OnSlotConfirmClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { Tag: NetworkInputSlot slot })
        {
            slot.Confirm();
        }
    }

    private void OnSlotCancelClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { Tag: NetworkInputSlot slot })
        {
            slot.Cancel();
        }
    }

    private void OnSlotClearClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { Tag: NetworkInputSlot slot })
        {
            slot.Clear();
        }
    }

    /// <summary>
    /// Copies the status text of a slot to the clipboard. The button
    /// carries the text in Tag.
    /// </summary>
    private async void OnCopyStatusClick(object? sender, RoutedEventArgs e)
    {
        if (GetTopLevel(this)?.Clipboard is not { } clipboard)
        {
            return;
        }
        // Tag carries the bound status text; null or a non-string value is copied as an empty
        // string.
        if (sender is not Control { Tag: var tag })
        {
            return;
        }

        try
        {
            var item = new DataTransferItem();
            item.Set(DataFormat.Text, tag as string ?? string.Empty);
            var transfer = new DataTransfer();
            transfer.Add(item);
            await clipboard.SetDataAsync(transfer);
        }
        catch
        {
        }
    }

    private void OnWindowClosed(object? sender, EventArgs e)
    {
        if (_mainViewModel is not null)
        {
            _mainViewModel.DeviceMessageReceived -= OnDeviceMessage;
        }
        // DeviceCapabilities.Changed is static, so without this the window would stay reachable
        // after closing.
        DeviceCapabilities.Changed -= OnDeviceChanged;
        _viewModel.Dispose();
    }
}
