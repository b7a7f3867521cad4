/*
 * Lets the operator drag a still or a whole slot between tiles, and loads images into the
 * GoStream's still slots. Two pointer-move handlers start a drag only after the pointer travels 4
 * pixels from the recorded press point with the left button held. The drag carries either the
 * still's remote path or the slot's device index as text. LoadItemsAsync hands a list to
 * StillsLoader and turns its result into status text. UploadJobsAsync uploads jobs one at a time
 * itself, with one retry. Both share _stillLoadCts and the Cancel and Load All buttons, which they
 * flip while running and restore in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;


namespace PelbeVel {
   /// <summary>
   /// All the GoStream still slots.
   /// </summary>
   public partial class StillsMemoryWindow : Window {
      /// <summary>
      /// One still to load into the GoStream: the slot it goes into, the name to store it
      /// under, where it comes from, and how to read its bytes.
      /// </summary>
      private sealed record StillUploadJob( StillSlotItem Slot, string Name, string Source,
                                            Func<CancellationToken, Task<byte[]>> ReadAsync );

      private async void OnTilePointerMoved( object? sender, PointerEventArgs e ) {
         // Parent tiles never start a still drag here, and a drag already under way blocks a
         // second one.
         if ( !_pressPoint.HasValue || _isDragging || _pressItem is null || _pressEventArgs is null || IsParentTile( _pressItem ) ) {
            return;
         }

         if ( !e.GetCurrentPoint( this ).Properties.IsLeftButtonPressed ) {
            return;
         }

         Point current = e.GetPosition( this );
         double dx = current.X - _pressPoint.Value.X;
         double dy = current.Y - _pressPoint.Value.Y;
         // Compares the squared distance with 16, so no square root is needed and the threshold is
         // 4 pixels. For example, dx 3 and dy 2 give 13 and no drag, while dx 3 and dy 3 give 18
         // and start one.
         if ( dx * dx + dy * dy < 16 ) {
            return;
         }

         // Set before the await, so move events that arrive during the drag stop at the guard
         // above.
         _isDragging = true;
         var data = new DataTransfer();
         var item = new DataTransferItem();
         // The payload is only the remote path string under StillImageFormat, and the drop target
         // resolves it from there.
         item.Set( StillImageFormat, _pressItem.RemotePath );
         data.Add( item );

         try {
            // No Move flag: dropping must copy, not move, the still.
            await DragDrop.DoDragDropAsync( _pressEventArgs, data, DragDropEffects.Copy );
         }
         catch {
            // The drag was cancelled or ended badly.
         }
         finally {
            // Runs whether the drag completes, is cancelled or throws, so a failed drag cannot
            // leave the press state set.
            ResetPressState();
         }
      }

      /// <summary>
      /// Drags a whole slot (its device index) once the pointer has moved past the threshold,
      /// so it can be dropped onto another slot.
      /// </summary>
      private async void OnTileSlotPointerMoved( object? sender, PointerEventArgs e ) {
         if ( !_slotPressPoint.HasValue || _isSlotDragging || _slotPressItem is null || _slotPressEventArgs is null ) {
            return;
         }

         if ( !e.GetCurrentPoint( this ).Properties.IsLeftButtonPressed ) {
            return;
         }

         Point current = e.GetPosition( this );
         double dx = current.X - _slotPressPoint.Value.X;
         double dy = current.Y - _slotPressPoint.Value.Y;
         if ( dx * dx + dy * dy < 16 ) {
            return;
         }

         _isSlotDragging = true;
         var data = new DataTransfer();
         var item = new DataTransferItem();
         // The index is written with the invariant culture, so the text does not depend on the
         // user's locale settings.
         item.Set( StillSlotFormat, _slotPressItem.DeviceIndex.ToString( System.Globalization.CultureInfo.InvariantCulture ) );
         data.Add( item );

         try {
            // No Move flag: dropping must copy, not move, the still.
            await DragDrop.DoDragDropAsync( _slotPressEventArgs, data, DragDropEffects.Copy );
         }
         catch {
            // The drag was cancelled or ended badly.
         }
         finally {
            ResetSlotPressState();
            // Clears every player's drop-target flag once the drag ends, so no highlight stays on
            // after a cancelled or failed drop.
            foreach ( StillsPlayerItem player in _players ) {
               player.IsDropTarget = false;
            }
         }
      }

      /// <summary>
      /// Loads the given items into the GoStream as one sequence (see
      /// <see cref="StillsLoader.LoadSequenceAsync"/>), showing progress and a summary in the
      /// status bar. Returns null when nothing was started.
      /// </summary>
      private async Task<StillsLoader.StillLoadResult?> LoadItemsAsync( List<StillsLoader.StillLoadItem> items, string target ) {
         if ( _viewModel == null ) {
            return null;
         }

         // Refuses to start while another sequence runs. The InvalidOperationException catch below
         // gives the same message if a sequence starts between this check and the call.
         if ( StillsLoader.IsSequenceRunning ) {
            SetStatus( "Another load is running. Wait for it to finish, or press Cancel." );
            return null;
         }

         // The token source is shared with UploadJobsAsync, so the Cancel button always cancels
         // the load started last.
         _stillLoadCts?.Dispose();
         _stillLoadCts = new CancellationTokenSource();
         CancelLoadButton.IsVisible = true;
         LoadAllButton.IsEnabled = false;

         StillsLoader.StillLoadResult result;
         try {
            // The callback reports sent and confirmed counts separately, because up to MaxInFlight
            // images can be sent but not yet confirmed.
            result = await StillsLoader.LoadSequenceAsync( _viewModel, items,
               ( sent, confirmed, total, item ) => SetStatus(
                  $"Loading - {confirmed} of {total} confirmed by the GoStream, {sent} sent " +
                  $"(at most {StillsLoader.MaxInFlight} at a time). Last: slot {item.SlotNumber}, {item.Name}. " +
                  "Cancel sends no more images." ),
               _stillLoadCts.Token );
         }
         catch ( InvalidOperationException ) {
            SetStatus( "Another load is running. Wait for it to finish, or press Cancel." );
            return null;
         }
         finally {
            // Restores the buttons even when the loader throws or refuses the sequence.
            CancelLoadButton.IsVisible = false;
            LoadAllButton.IsEnabled = true;
         }

         // Only the first matching case is reported, in this order: disconnection, cancel, stall,
         // per-slot failures, success.
         if ( result.Disconnected ) {
            SetStatus( $"The GoStream disconnected - {result.Confirmed} of {items.Count} image(s) were loaded." );
         }
         else if ( result.Cancelled ) {
            SetStatus( $"Cancelled - {result.Confirmed} of {items.Count} image(s) were loaded. An image sent last may still finish loading on the GoStream." );
         }
         else if ( result.Stalled ) {
            SetStatus( $"The GoStream stopped answering - {result.Confirmed} of {items.Count} image(s) were loaded, the rest were not sent. " +
                       "Check the GoStream, then load the missing images again." );
         }
         else if ( result.Unconfirmed.Count > 0 ) {
            // For example, 5 items with slots 3 and 7 unconfirmed could read "3 of 5 image(s)
            // loaded into … Slot(s) 3, 7 did not load".
            SetStatus( $"{result.Confirmed} of {items.Count} image(s) loaded into {target}. Slot(s) {string.Join( ", ", result.Unconfirmed )} did not load - check them, or load them again." );
         }
         else {
            SetStatus( $"{result.Confirmed} image(s) loaded into {target}." );
         }

         return result;
      }

      /// <summary>
      /// Uploads the jobs to their slots, in order, with a pause between images. A failed
      /// upload retries once after a delay; the rest still load if one fails. Cancel stops
      /// after the current image. Each loaded slot shows the new image.
      /// </summary>
      private async Task UploadJobsAsync( List<StillUploadJob> jobs, string target ) {
         // Both the view model and its image service must exist before anything is changed.
         StillImageService? images = _viewModel?.StillImages;
         if ( _viewModel == null || images == null ) {
            SetStatus( "Not connected to a GoStream device." );
            return;
         }

         int count = jobs.Count;
         _isUploading = true;
         // The hold is a counter paired with the decrement in finally, so it is released on every
         // exit path.
         _holdImageDownloads++;
         _stillLoadCts?.Dispose();
         _stillLoadCts = new CancellationTokenSource();
         CancellationToken token = _stillLoadCts.Token;
         CancelLoadButton.IsVisible = true;
         LoadAllButton.IsEnabled = false;

         int loaded = 0;
         var failed = new List<int>();
         bool cancelled = false;
         try {
            for ( int i = 0; i < jobs.Count; i++ ) {
               // Cancellation is checked only between images, so an upload already started runs to
               // its end.
               if ( token.IsCancellationRequested ) {
                  cancelled = true;
                  break;
               }

               // A disconnect ends the loop without marking it cancelled, so the final status
               // reports the disconnection.
               if ( !_viewModel.IsConnected ) {
                  break;
               }

               StillSlotItem slot = jobs[i].Slot;
               string name = jobs[i].Name;
               // The prefix appears only for several jobs. For example, i = 1 of 3 gives "Image 2
               // of 3, ".
               string prefix = count > 1 ? $"Image {i + 1} of {count}, " : "";
               SetStatus( $"{prefix}slot {slot.Number}: {name} - reading..." );

               byte[] bytes;
               try {
                  bytes = await jobs[i].ReadAsync( token );
               }
               catch ( OperationCanceledException ) {
                  cancelled = true;
                  break;
               }
               catch ( Exception ex ) {
                  // A file that cannot be read is logged and counted as failed, and the loop moves
                  // on to the next job.
                  StillsDiagnostics.Write( jobs[i].Source + " cannot be read: " + ex.Message );
                  SetStatus( name + " cannot be read: " + ex.Message );
                  failed.Add( slot.Number );
                  continue;
               }

               SetStatus( $"{prefix}slot {slot.Number}: {name} - loading into the GoStream memory..." );
               // Math.Max keeps a zero total from dividing by zero. For example, Done 512 of Total
               // 2048 shows 25%.
               var slotProgress = new Progress<(long Done, long Total)>( p => SetStatus(
                  $"{prefix}slot {slot.Number}: {name} - {p.Done * 100L / Math.Max( 1L, p.Total )}%" +
                  ( count > 1 ? ". Cancel stops after this image." : "" ) ) );

               // Pauses before every image except the first.
               if ( i > 0 ) {
                  await Task.Delay( UploadPauseMs );
               }

               bool ok = await images.UploadAsync( slot.DeviceIndex, name, bytes, slotProgress );
               // Retries only once, and only while still connected, after UploadRetryDelayMs.
               if ( !ok && _viewModel.IsConnected ) {
                  StillsDiagnostics.Write( $"{jobs[i].Source} → slot {slot.Number}: failed, retrying" );
                  SetStatus( $"{prefix}slot {slot.Number}: {name} - the GoStream did not take it, trying again..." );

                  await Task.Delay( UploadRetryDelayMs );
                  ok = await images.UploadAsync( slot.DeviceIndex, name, bytes, slotProgress );
               }

               StillsDiagnostics.Write( $"{jobs[i].Source} → slot {slot.Number}: {( ok ? "loaded" : "FAILED" )}" );
               if ( !ok ) {
                  failed.Add( slot.Number );
                  // On failure the expected name is cleared and the slot's still is requested from
                  // the device, so the tile shows what the slot really holds.
                  slot.ExpectedName = null;
                  _viewModel.RequestGetStill( slot.DeviceIndex );
                  continue;
               }

               // Counts the image as loaded once the device accepts it, before the local preview
               // is decoded.
               loaded++;
               try {
                  // Decoding runs on the thread pool at SlotDecodeWidth so the window stays
                  // responsive. The name fields are set only if decoding succeeds.
                  slot.Image = await Task.Run( () => {
                     using var stream = new MemoryStream( bytes );
                     return Bitmap.DecodeToWidth( stream, SlotDecodeWidth, BitmapInterpolationMode.HighQuality );
                  } );
                  slot.ProvisionalName = null;
                  slot.ImageName = name;
               }
               catch {
               }
            }
         }
         finally {
            _holdImageDownloads--;
            CancelLoadButton.IsVisible = false;
            LoadAllButton.IsEnabled = true;
            _isUploading = false;
         }

         // Same priority as LoadItemsAsync: disconnection first, then cancel, then failures.
         if ( !_viewModel.IsConnected ) {
            SetStatus( $"The GoStream disconnected - {loaded} of {count} image(s) were loaded." );
         }
         else if ( cancelled ) {
            SetStatus( $"Cancelled - {loaded} of {count} image(s) were loaded." );
         }
         else if ( failed.Count > 0 ) {
            SetStatus( $"{loaded} of {count} image(s) loaded. Slot(s) {string.Join( ", ", failed )} did not load - check them, or load them again." );
         }
         else {
            // A single job names its slot, and several jobs name the target.
            SetStatus( count == 1 ? $"Loaded into slot {jobs[0].Slot.Number}." : $"{loaded} image(s) loaded into {target}." );
         }
      }

      private static StackPanel CreateHorizontalPanel() {
         return new StackPanel {
            Orientation = Orientation.Horizontal,
            Spacing = 5
         };
      }
   }
}
