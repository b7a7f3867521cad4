/*
 * Refreshes the selection highlight when groups change and detaches static listeners when the
 * window closes.
 */
#pragma warning disable CS0168

using System;
using System.Collections.Concurrent;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using PelbeVel.Controls;
using ValsaRo.Licensing;

namespace PelbeVel
{
 public partial class PlayerWindow : Window
 {
   /// <summary>
   /// Platform-specific string format that tags dragged player-file data.
   /// </summary>
   private static readonly DataFormat<string> PlayerFileFormat = DataFormat.CreateStringPlatformFormat("lorsatix-player-file");

   private void OnGroupsChanged(int playerIndex)
   {
     // Posting queues the refresh on the UI thread, whatever thread raised the change.
     Avalonia.Threading.Dispatcher.UIThread.Post(() => ApplySelectionVisual(playerIndex));
   }

   /// <summary>
   /// Static events would otherwise keep the closed window reachable; the null check skips removal
   /// when no handler was stored.
   /// </summary>
   private void OnWindowClosed(object? sender, EventArgs e){ if(_groupsChangedHandler!=null){ PlayerStateStore.GroupsChanged-=_groupsChangedHandler; } DeviceCapabilities.Changed-=OnDeviceCapabilitiesChanged;}
 }
}
