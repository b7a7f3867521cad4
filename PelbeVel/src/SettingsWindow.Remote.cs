/*
 * Puts the code-built templates of SettingsWindow.Templates and SettingsWindow.Builders into the
 * window's resources, where the tab layout picks them up by key, and holds the Remote tab's
 * switch, connection and close handlers that InitRemoteTab attaches.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using PelbeVel.Controls;

namespace PelbeVel;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Hands this window to the builders as the root object, as the XAML loader would.
    /// </summary>
    private sealed class RootProvider : IServiceProvider, IRootObjectProvider
    {
        public RootProvider(object root) => RootObject = root;
        public object RootObject { get; }
        public object IntermediateRootObject => RootObject;
        public object? GetService(Type serviceType) => serviceType == typeof(IRootObjectProvider) ? this : null;
    }

    /// <summary>
    /// The layout refers to these keys as dynamic resources, so they apply as soon as they are
    /// added here.
    /// </summary>
    private void AddBuiltTemplates()
    {
        var root = new RootProvider(this);
        Resources["WrapItemsPanel"] = new FuncTemplate<Panel?>(WrapItemsPanel);
        Resources["InfoRowTemplate"] = Row();
        Resources["BottomBarItemTemplate"] = new FuncDataTemplate<object>((_, _) => HotkeyRow());
        Resources["BottomBarGroupTemplate"] = new FuncDataTemplate<object>((_, _) => HotkeyGroup());
        Resources["NdiTitleTemplate"] = new FuncDataTemplate<object>((_, _) => (Control)NdiAndIsoTemplates.BuildNdiTitle(root));
        Resources["NdiSlotTemplate"] = new FuncDataTemplate<object>((_, _) => (Control)NdiAndIsoTemplates.BuildNdiSlot(root));
        Resources["IsoChannelsPanel"] = new FuncTemplate<Panel?>(() => (Panel)NdiAndIsoTemplates.BuildIsoChannelsPanel(root));
        Resources["IsoChannelTemplate"] = new FuncDataTemplate<object>((_, _) => (Control)NdiAndIsoTemplates.BuildIsoChannel(root));
    }

    private void OnTitlerToggle(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property != CustomToggle.IsCheckedProperty) return;
        TitlerConnection.Service.Enabled = Toggle_Titler.IsChecked == true;
        _saveSettingsCallback?.Invoke();
        _ = CheckTitlerAsync();
    }

    private void OnControlToggle(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property != CustomToggle.IsCheckedProperty) return;
        RemoteControl.ControlEnabled = Toggle_Control.IsChecked == true;
        _saveSettingsCallback?.Invoke();
        RefreshControlExample();
    }

    // The monitor raises this from a background task.
    private void OnTitlerConnectionChanged(bool connected)
    {
        Dispatcher.UIThread.Post(RefreshTitlerStatus);
    }

    private void OnCloseRemoteHandlers(object? sender, EventArgs e)
    {
        Toggle_Titler.PropertyChanged -= OnTitlerToggle;
        Toggle_Control.PropertyChanged -= OnControlToggle;
        TitlerConnection.Service.ConnectionChanged -= OnTitlerConnectionChanged;
    }
}
