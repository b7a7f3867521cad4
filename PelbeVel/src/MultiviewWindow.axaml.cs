/*
 * Connects the multiview window to a view model that sends through the main view model. Device
 * messages go to the view model. A device change makes it request all settings again, posted to
 * the UI thread. Short-name text boxes commit through the item they are bound to, on Enter or when
 * focus is lost. The Closed handler removes the subscriptions made in the constructor.
 */
using System;
using System.Threading.Tasks;

using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace PelbeVel;

public partial class MultiviewWindow : Window
{
    private readonly MainViewModel _mainViewModel;
    private readonly MultiviewViewModel _viewModel;

    /// <summary>
    /// Its view model's sends do nothing, and it makes no subscriptions, so _mainViewModel stays
    /// null, which OnWindowClosed checks.
    /// </summary>
    public MultiviewWindow()
    {
        InitializeComponent();
        _viewModel = new MultiviewViewModel(_ => Task.CompletedTask);
        DataContext = _viewModel;
    }

    public MultiviewWindow(MainViewModel mainViewModel)
    {
        InitializeComponent();
        _mainViewModel = mainViewModel;
        _viewModel = new MultiviewViewModel(mainViewModel.SendJsonAsyncFromVm);
        DataContext = _viewModel;

        _mainViewModel.DeviceMessageReceived += OnDeviceMessage;
        DeviceCapabilities.Changed += OnDeviceChanged;
        // Without this cleanup, a closed window would keep reacting to device events.
        Closed += OnWindowClosed;

        if(DeviceCapabilities.Current.DeviceType == DeviceTypes.IPRO)
        {
            Width = 1120;
            Height = 700;
        }

        _viewModel.RequestAll();
    }

    private void OnDeviceMessage(GoStreamMessage msg)
    {
        _viewModel.HandleMessage(msg);
    }

    private void OnDeviceChanged()
    {
        // Posting runs RequestAll on the UI thread whatever thread raised Changed.
        Dispatcher.UIThread.Post(_viewModel.RequestAll);
    }

    private void OnShortNameKeyDown(object? sender, KeyEventArgs e)
    {
        if(e.Key != Key.Enter || sender is not TextBox textBox)
        {
            return;
        }

        CommitShortName(textBox);
        // Marks Enter as consumed so it is not routed further.
        e.Handled = true;
    }

    private void OnShortNameLostFocus(object? sender, RoutedEventArgs e)
    {
        if(sender is TextBox textBox)
        {
            CommitShortName(textBox);
        }
    }

    private void CommitShortName(TextBox textBox)
    {
        if(textBox.DataContext is MultiviewWindowItem item)
        {
            // A null text is committed as an empty name.
            _viewModel.CommitShortName(item, textBox.Text ?? "");
        }
    }

    private void OnWindowClosed(object? sender, EventArgs e)
    {
        if(_mainViewModel != null)
        {
            _mainViewModel.DeviceMessageReceived -= OnDeviceMessage;
        }

        DeviceCapabilities.Changed -= OnDeviceChanged;
    }
}
