/*
 * Turns user actions raised as ViewModel events into JSON command strings and hands each one to
 * GoStreamClient.SendJsonAsync. Each Register* method subscribes lambdas to events on
 * MainViewModel, its Settings, or a MultiSourceViewModel, and nothing is sent for an event until
 * its Register call has run. Almost every handler first checks IsConnected and silently drops the
 * request when offline. JSON is built by string interpolation: FormatJsonDouble gives
 * culture-independent numbers and EscapeJsonString prepares quoted text. Record bitrate changes
 * wait 200 ms and are cancelled by a newer change, while fader and headphone levels pass through
 * pumps that send only the latest level.
 */
using System.Globalization;

namespace PelbeVel;

/// <summary>
/// Bridges UI events (ViewModel) to JSON commands sent to GoStreamClient.
/// </summary>
public sealed class GoStreamCommandBridge
{
    /// <summary>
    /// The client that every handler and pump writes to; the same instance is handed to the fader
    /// and headphone senders and to StillImageService.
    /// </summary>
    private readonly GoStreamClient _client;
    /// <summary>
    /// The source of most events subscribed here, and also the holder of IsReplayActive,
    /// IsRecordActive and Settings, which the handlers read when they run rather than when they
    /// subscribe.
    /// </summary>
    private readonly MainViewModel _vm;
    
    /// <summary>
    /// Holds the token source of the pending delayed bitrate send so that a newer change can cancel
    /// it; it is null until the first bitrate change.
    /// </summary>
    private CancellationTokenSource? _recordBitrateCts;

    /// <summary>
    /// Only stores references and subscribes to nothing. Because subscriptions use +=, calling any
    /// Register method twice attaches a second handler, and each event is then sent twice.
    /// </summary>
    public GoStreamCommandBridge(GoStreamClient client, MainViewModel viewModel)
    {
        _client = client;
        _vm = viewModel;

    }

    /// <summary>
    /// The invariant culture always uses '.' as the decimal separator, so 1.5 becomes "1.50" even
    /// where the local culture would write "1,50" and break the JSON number. The default F2 format
    /// rounds to two decimals, so 0.333 becomes "0.33".
    /// </summary>
    private static string FormatJsonDouble(double value, string format = "F2")
        => value.ToString(format, CultureInfo.InvariantCulture);

    /// <summary>
    /// Backslashes are doubled before quotes are escaped, because reversing the order would double
    /// the backslash inserted in front of each quote. For example, a"b\c becomes a\"b\\c. A null
    /// input returns null, and interpolating null yields an empty string inside the quotes.
    /// </summary>
    private static string? EscapeJsonString(string? value)
        => value?.Replace("\\", "\\\\").Replace("\"", "\\\"");


    /// <summary>
    /// Uses one button event to toggle recording. The choice between stop and start depends on
    /// IsRecordActive at the moment the event fires, not on the value that was passed in.
    /// </summary>
    public void RegisterRecordCommands()
    {
        _vm.OnRecordCommandRequested += async value =>
        {
            if (!_client.IsConnected) return;

            // While replay is active the request is ignored, so neither start nor stop is sent.
            if (_vm.IsReplayActive)
                return;

            if (_vm.IsRecordActive)
            {
                var stopJson = $"{{\"id\":\"recordStop\",\"type\":\"set\"}}";
                await _client.SendJsonAsync(stopJson);
                await RequestRecordStatusAsync();
            }
            else
            {
                // The event value is placed unquoted inside the array, so it must already be a
                // valid JSON literal when rendered.
                var startJson = $"{{\"id\":\"recordStart\",\"type\":\"set\",\"value\":[{value}]}}";
                await _client.SendJsonAsync(startJson);
                // Both branches send a recordStatus get after the set, so a status query always
                // follows a start or stop.
                await RequestRecordStatusAsync();
            }
        };
    }

    /// <summary>
    /// A parameterless get. It is sent only from the record toggle handler, and only after its set
    /// has been awaited.
    /// </summary>
    private async Task RequestRecordStatusAsync()
    {
        var json = "{\"id\":\"recordStatus\",\"type\":\"get\"}";
        await _client.SendJsonAsync(json);
    }

    public void RegisterLiveStreamCommands()
    {
        _vm.OnRequestLiveStreamUrl += async (index) =>
        {
            if (!_client.IsConnected) return;
            // Asks the device for the URL of the output at this index; this handler adds no range
            // check on the index.
            var json = $"{{\"id\":\"liveStreamOutputUrl\",\"type\":\"get\",\"value\":[{index}]}}";
            await _client.SendJsonAsync(json);
        };
    }

    public void RegisterLiveStreamToggleCommands()
    {
        _vm.OnToggleStreamRequested += async (index, enabled) =>
        {
            if (!_client.IsConnected) return;
            int stateValue = enabled ? 1 : 0;
            // The second array element is 1 for enabled and 0 for disabled; enabling output 1, for
            // example, sends [1,1].
            var json = $"{{\"id\":\"liveStreamOutputEnable\",\"type\":\"set\",\"value\":[{index},{stateValue}]}}";
            await _client.SendJsonAsync(json);
        };
    }

    public void RegisterLiveStreamStatusCommands()
    {
        _vm.OnRequestLiveStreamStatus += async (index) =>
        {
            if (!_client.IsConnected) return;
            var json = $"{{\"id\":\"liveStreamOutputStatus\",\"type\":\"get\",\"value\":[{index}]}}";
            await _client.SendJsonAsync(json);
        };
    }

    /// <summary>
    /// Debounces user bitrate edits so that only a value left unchanged for 200 ms is sent.
    /// </summary>
    public void RegisterRecordBitrateCommand()
    {
        _vm.Settings.OnBitrateChangedByUser += (bitrateMbps) =>
        {
            // Cancelling the earlier token makes its pending Task.Delay throw
            // TaskCanceledException, which the catch below absorbs. With edits at 0, 100 and 250
            // ms, the first two are cancelled and only the third is sent, at about 450 ms.
            _recordBitrateCts?.Cancel();
            _recordBitrateCts = new CancellationTokenSource();
            var token = _recordBitrateCts.Token;

            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(200, token);
                    // Cancellation can arrive after the delay has already completed; this check
                    // stops a value that is no longer the latest from being sent.
                    if (token.IsCancellationRequested) return;

                    if (!_client.IsConnected) return;

                    // Converts megabits to bits per second and rounds to a whole number, so 12.5
                    // becomes 12500000.
                    var bitrateBps = (long)Math.Round(bitrateMbps * 1_000_000);
                    // The embedded CR LF and indentation are whitespace between JSON tokens, so
                    // the payload text spans several lines but parses the same as a compact one.
                    var json = $"{{\"id\":\"recordVideoBitrate\",\r\n" +
                        $"                        \"type\":\"set\",\r\n" +
                        $"                        \"value\":[{bitrateBps}]}}";
                    await _client.SendJsonAsync(json);
                }
                catch (TaskCanceledException) { }
            });
        };
    }

    public void RegisterIsoChannelStateCommands()
    {
        _vm.OnRequestIsoChannelStates += async (channelIds) =>
        {
            if (!_client.IsConnected) return;
            // Sends one get per channel, in the order the sequence yields them, and waits for each
            // send before starting the next; an empty sequence sends nothing.
            foreach (var channelId in channelIds)
            {
                var json = $"{{\"id\":\"recordISOChannel\"," +
                           $"\r\n                    \"type\":\"get\"," +
                           $"\r\n                    \"value\":[{channelId}]}}";
                await _client.SendJsonAsync(json);
            }
        };

        _vm.Settings.OnRequestSetIsoChannel += async (channelId, enabled) =>
        {
            if (!_client.IsConnected) return;
            // Encodes the flag as 1 or 0 next to the channel id, for example [3,1] to enable
            // channel 3.
            int stateValue = enabled ? 1 : 0;
            var json = $"{{\"id\":\"recordISOChannel\"," +
                $"\r\n            \"type\":\"set\",\r\n" +
                $"            \"value\":[{channelId},{stateValue}]}}";
            await _client.SendJsonAsync(json);
        };
    }
    
    public void RegisterRecordFileNameCommand()
    {
        _vm.Settings.OnRequestSetRecordFileName += async (name) =>
        {
            if (!_client.IsConnected) return;
            // The file name is escaped so that quotes or backslashes in it do not end the JSON
            // string early.
            var escapedName = EscapeJsonString(name);
            var json = "{\"id\":\"recordFileName\"," +
                $"\r\n                 \"type\":\"set\"," +
                $"\r\n                 \"value\":[\"{escapedName}\"]}}";
            await _client.SendJsonAsync(json);
        };
    }

    public void RegisterRecordFormatCommand()
    {
        _vm.Settings.OnRequestSetRecordFormat += async (fmt) =>
        {
            if (!_client.IsConnected) return;
            // The format value is interpolated between quotes without passing through
            // EscapeJsonString.
            var json = "{\"id\":\"recordFormat\"," +
                $"\r\n                 \"type\":\"set\"," +
                $"\r\n                 \"value\":[\"{fmt}\"]}}";
            await _client.SendJsonAsync(json);
        };
    }

    public void RegisterOtherStorageDeviceCommand()
    {
        _vm.Settings.OnRequestSetOtherStorageDevice += async (device) =>
        {
            if (!_client.IsConnected) return;
            var json = "{\"id\":\"otherStorageDevice\"," +
                $"\r\n                 \"type\":\"set\"," +
                $"\r\n                 \"value\":[\"{device}\"]}}";
            await _client.SendJsonAsync(json);
        };
    }

    public void RegisterStillCommand()
    {
        // A new StillImageService is created on every call and replaces the one held by the
        // ViewModel.
        var stillImages = new StillImageService(_client);
        _vm.StillImages = stillImages;

        // OnRequestSetStill receives two handlers. This one runs synchronously to invalidate the
        // entry for the index and path, and the later one sends the set command.
        _vm.OnRequestSetStill += (index, path) =>
        {
            stillImages.Invalidate(index, path);
        };

        _vm.OnRequestRemoveStill += async (index) =>
        {
            if (!_client.IsConnected) return;
            // The entry for the index is invalidated with an empty path before the removeStill
            // command is sent, but only when connected, because the connection check comes first.
            stillImages.Invalidate(index, "");
            var json = $"{{\"id\":\"removeStill\",\"type\":\"set\",\"value\":[{index}]}}";
            await _client.SendJsonAsync(json);
        };

        _vm.OnRequestSetStill += async (index, path) =>
        {
            if (!_client.IsConnected) return;
            // This does the same escaping as EscapeJsonString, inlined here; path is dereferenced
            // directly, so it has to be non-null.
            var escapedPath = path.Replace("\\", "\\\\").Replace("\"", "\\\"");
            var json = $"{{\"id\":\"still\",\r\n                 " +
                       $"\"type\":\"set\",\r\n                 \"value\":[{index},\"{escapedPath}\"]}}";
            await _client.SendJsonAsync(json);
        };

        _vm.OnRequestGetStill += async (index) =>
        {
            if (!_client.IsConnected) return;
            var json = $"{{\"id\":\"still\",\"type\":\"get\",\"value\":[{index}]}}";
            await _client.SendJsonAsync(json);
        };
    }
    
    public void RegisterISORecordStorageDeviceCommand()
    {
        _vm.Settings.OnRequestSetISORecordStorageDevice += async (device) =>
        {
            if (!_client.IsConnected) return;
            var json = "{\"id\":\"ISORecordStorageDevice\"," +
                       $"\r\n                 \"type\":\"set\"," +
                       $"\r\n                 \"value\":[\"{device}\"]}}";
            await _client.SendJsonAsync(json);
        };
    }

    public void RegisterStreamBitrateCommand()
    {
        _vm.Settings.OnStreamBitrateChangedByUser += async (mbps) =>
        {
            if (!_client.IsConnected) return;
            // Unlike the record bitrate, this conversion is sent immediately on every change
            // without a debounce; 6 Mbps becomes 6000000.
            var bps = (long)Math.Round(mbps * 1_000_000);
            var json = $"{{\"id\":\"liveStreamOutputVideoBitrate\",\r\n" +
                       $"                 \"type\":\"set\",\r\n" +
                       $"                 \"value\":[{bps}]}}";
            await _client.SendJsonAsync(json);
        };
    }
    public void RegisterStreamServerCommand()
    {
        _vm.OnRequestSetStreamServer += async (index, serverUrl) =>
        {
            if (!_client.IsConnected) return;
            // Only indices 0, 1 and 2 are accepted; any other index is dropped without a message.
            if (index < 0 || index > 2) return;
            var escapedUrl = EscapeJsonString(serverUrl);
            var json = $"{{\"id\":\"liveStreamOutputUrl\",\r\n" +
                       $"                 \"type\":\"set\",\r\n" +
                       $"                 \"value\":[{index},\"{escapedUrl}\"]}}";
            await _client.SendJsonAsync(json);
        };
    }

    public void RegisterStreamKeyCommand()
    {
        _vm.OnRequestSetStreamKey += async (index, key) =>
        {
            if (!_client.IsConnected) return;
            // The same 0 to 2 bound as the server URL, and the key is escaped before it goes into
            // the quoted string.
            if (index < 0 || index > 2) return;
            var escapedKey = EscapeJsonString(key);
            var json = $"{{\"id\":\"liveStreamOutputKey\",\r\n" +
                       $"                 \"type\":\"set\",\r\n" +
                       $"                 \"value\":[{index},\"{escapedKey}\"]}}";
            await _client.SendJsonAsync(json);
        };
    }

    /// <summary>
    /// The value string goes in unquoted after the window index, so the caller must pass a JSON
    /// literal such as 1 or "0.50".
    /// </summary>
    public async Task SendMultiSourceWindowValueAsync(string id, int windowIndex, string value)
    {
        if (!_client.IsConnected) return;
        var json = $"{{\"id\":\"{id}\",\"type\":\"set\",\"value\":[{windowIndex},{value}]}}";
        await _client.SendJsonAsync(json);
    }

    /// <summary>
    /// Formats with two decimals in the invariant culture before delegating, so 0.125 is sent as
    /// "0.13" (the double lies slightly above the midpoint) and 0.5 as "0.50".
    /// </summary>
    public Task SendMultiSourceWindowValueAsync(string id, int windowIndex, double value)
        => SendMultiSourceWindowValueAsync(id, windowIndex, FormatJsonDouble(value));

    public async Task SendMultiSourcePlaceInAsync(string placeIn)
    {
        if (!_client.IsConnected) return;
        // The placement value is interpolated between quotes without being escaped.
        var json = $"{{\"id\":\"multiSourcePlaceIn\",\"type\":\"set\",\"value\":[\"{placeIn}\"]}}";
        await _client.SendJsonAsync(json);
    }

    public async Task SendMultiSourceFillSourceAsync(int sourceId)
    {
        if (!_client.IsConnected) return;
        var json = $"{{\"id\":\"multiSourceFillSource\",\"type\":\"set\",\"value\":[{sourceId}]}}";
        await _client.SendJsonAsync(json);
    }

    /// <summary>
    /// Requests the whole picture-in-picture state: two global gets, then 14 per-window gets for
    /// windows 0 to 3, which makes 58 commands in total. Each send is awaited, so they leave in a
    /// fixed order.
    /// </summary>
    public async Task RequestMultiSourceStateAsync()
    {
        if (!_client.IsConnected) return;

        string[] ids =
        [
            "multiSourceWindowEnable",
            "multiSourceWindowSource",
            "multiSourceWindowXPosition",
            "multiSourceWindowYPosition",
            "multiSourceWindowSize",
            "multiSourceWindowCropLeft",
            "multiSourceWindowCropRight",
            "multiSourceWindowCropTop",
            "multiSourceWindowCropBottom",
            "multiSourceWindowCornerRadius",
            "multiSourceWindowBorderWidth",
            "multiSourceWindowBorderHue",
            "multiSourceWindowBorderSaturation",
            "multiSourceWindowBorderBrightness"
        ];

        await _client.SendJsonAsync("{\"id\":\"multiSourcePlaceIn\",\"type\":\"get\"}");
        await _client.SendJsonAsync("{\"id\":\"multiSourceFillSource\",\"type\":\"get\"}");

        // The window count of four is fixed here; any window beyond index 3 is never queried.
        for (var windowIndex = 0; windowIndex < 4; windowIndex++)
        {
            foreach (var id in ids)
            {
                await _client.SendJsonAsync($"{{\"id\":\"{id}\",\"type\":\"get\",\"value\":[{windowIndex}]}}");
            }
        }
    }

     /// <summary>
     /// Subscribes one handler per picture-in-picture property. Position, size and crop values go
     /// through FormatJsonDouble, while corner radius and the border values are interpolated as
     /// they arrive.
     /// </summary>
     public void RegisterMultiSourceCommands(MultiSourceViewModel multiSourceVm)
    {
        multiSourceVm.OnRequestSetWindowEnable += async (windowIndex, enabled) =>
        {
            if (!_client.IsConnected) return;
            // Enable becomes 1 or 0 after the window index, for example [2,0] to disable window 2.
            var v = enabled ? 1 : 0;
            var json = $"{{\"id\":\"multiSourceWindowEnable\",\"type\":\"set\",\"value\":[{windowIndex},{v}]}}";
            await _client.SendJsonAsync(json);
        };

        multiSourceVm.OnRequestSetWindowSource += async (windowIndex, sourceId) =>
        {
            if (!_client.IsConnected) return;
            var json = $"{{\"id\":\"multiSourceWindowSource\",\"type\":\"set\",\"value\":[{windowIndex},{sourceId}]}}";
            await _client.SendJsonAsync(json);
        };

        multiSourceVm.OnRequestSetWindowXPosition += async (windowIndex, xPosition) =>
        {
            if (!_client.IsConnected) return;
            // Positions are sent with two decimals, so -0.4567 becomes "-0.46".
            var formattedXPosition = FormatJsonDouble(xPosition);
            var json = $"{{\"id\":\"multiSourceWindowXPosition\",\"type\":\"set\",\"value\":[{windowIndex},{formattedXPosition}]}}";
            await _client.SendJsonAsync(json);
        };

        multiSourceVm.OnRequestSetWindowYPosition += async (windowIndex, yPosition) =>
        {
            if (!_client.IsConnected) return;
            var formattedYPosition = FormatJsonDouble(yPosition);
            var json = $"{{\"id\":\"multiSourceWindowYPosition\",\"type\":\"set\",\"value\":[{windowIndex},{formattedYPosition}]}}";
            await _client.SendJsonAsync(json);
        };

        multiSourceVm.OnRequestSetWindowSize += async (windowIndex, scale) =>
        {
            if (!_client.IsConnected) return;
            var formattedScale = FormatJsonDouble(scale);
            var json = $"{{\"id\":\"multiSourceWindowSize\",\"type\":\"set\",\"value\":[{windowIndex},{formattedScale}]}}";
            await _client.SendJsonAsync(json);
        };

        multiSourceVm.OnRequestSetWindowCropLeft += async (windowIndex, cropLeft) =>
        {
            if (!_client.IsConnected) return;
            var formattedValue = FormatJsonDouble(cropLeft);
            var json = $"{{\"id\":\"multiSourceWindowCropLeft\",\"type\":\"set\",\"value\":[{windowIndex},{formattedValue}]}}";
            await _client.SendJsonAsync(json);
        };

        multiSourceVm.OnRequestSetWindowCropRight += async (windowIndex, cropRight) =>
        {
            if (!_client.IsConnected) return;
            var formattedValue = FormatJsonDouble(cropRight);
            var json = $"{{\"id\":\"multiSourceWindowCropRight\",\"type\":\"set\",\"value\":[{windowIndex},{formattedValue}]}}";
            await _client.SendJsonAsync(json);
        };

        multiSourceVm.OnRequestSetWindowCropTop += async (windowIndex, cropTop) =>
        {
            if (!_client.IsConnected) return;
            var formattedValue = FormatJsonDouble(cropTop);
            var json = $"{{\"id\":\"multiSourceWindowCropTop\",\"type\":\"set\",\"value\":[{windowIndex},{formattedValue}]}}";
            await _client.SendJsonAsync(json);
        };

        multiSourceVm.OnRequestSetWindowCropBottom += async (windowIndex, cropBottom) =>
        {
            if (!_client.IsConnected) return;
            var formattedValue = FormatJsonDouble(cropBottom);
            var json = $"{{\"id\":\"multiSourceWindowCropBottom\",\"type\":\"set\",\"value\":[{windowIndex},{formattedValue}]}}";
            await _client.SendJsonAsync(json);
        };

        multiSourceVm.OnRequestSetWindowCornerRadius += async (windowIndex, cornerRadius) =>
        {
            if (!_client.IsConnected) return;
            // No formatting helper is used for this value, so its default ToString output goes
            // straight into the JSON.
            var json = $"{{\"id\":\"multiSourceWindowCornerRadius\",\"type\":\"set\",\"value\":[{windowIndex},{cornerRadius}]}}";
            await _client.SendJsonAsync(json);
        };

        multiSourceVm.OnRequestSetWindowBorderWidth += async (windowIndex, borderWidth) =>
        {
            if (!_client.IsConnected) return;
            var json = $"{{\"id\":\"multiSourceWindowBorderWidth\",\"type\":\"set\",\"value\":[{windowIndex},{borderWidth}]}}";
            await _client.SendJsonAsync(json);
        };

        multiSourceVm.OnRequestSetWindowBorderHue += async (windowIndex, borderHue) =>
        {
            if (!_client.IsConnected) return;
            var json = $"{{\"id\":\"multiSourceWindowBorderHue\",\"type\":\"set\",\"value\":[{windowIndex},{borderHue}]}}";
            await _client.SendJsonAsync(json);
        };

        multiSourceVm.OnRequestSetWindowBorderSaturation += async (windowIndex, borderSaturation) =>
        {
            if (!_client.IsConnected) return;
            var json = $"{{\"id\":\"multiSourceWindowBorderSaturation\",\"type\":\"set\",\"value\":[{windowIndex},{borderSaturation}]}}";
            await _client.SendJsonAsync(json);
        };

        multiSourceVm.OnRequestSetWindowBorderBrightness += async (windowIndex, borderBrightness) =>
        {
            if (!_client.IsConnected) return;
            var json = $"{{\"id\":\"multiSourceWindowBorderBrightness\",\"type\":\"set\",\"value\":[{windowIndex},{borderBrightness}]}}";
            await _client.SendJsonAsync(json);
        };

        multiSourceVm.OnRequestSetPlaceIn += async (placeInValue) =>
        {
            if (!_client.IsConnected) return;
            // The place-in value is quoted but not escaped, the same as in
            // SendMultiSourcePlaceInAsync.
            var json = $"{{\"id\":\"multiSourcePlaceIn\",\"type\":\"set\",\"value\":[\"{placeInValue}\"]}}";
            await _client.SendJsonAsync(json);
        };

        multiSourceVm.OnRequestSetFillSource += async (sourceId) =>
        {
            if (!_client.IsConnected) return;
            var json = $"{{\"id\":\"multiSourceFillSource\",\"type\":\"set\",\"value\":[{sourceId}]}}";
            await _client.SendJsonAsync(json);
        };
        multiSourceVm.OnRequestSetMultiSourceEnable += async (enabled) =>
        {
            if (!_client.IsConnected) return;
            var v = enabled ? 1 : 0;
            var json = $"{{\"id\":\"multiSourceEnable\",\"type\":\"set\",\"value\":[{v}]}}";
            await _client.SendJsonAsync(json);
        };

        multiSourceVm.OnRequestSetMultiSourceControlStyle += async (styleId) =>
        {
            if (!_client.IsConnected) return;
            var json = $"{{\"id\":\"multiSourceControlStyle\",\"type\":\"set\",\"value\":[{styleId}]}}";
            await _client.SendJsonAsync(json);
        };

        multiSourceVm.OnRequestSetMultiSourceControlYPosition += async (yPos) =>
        {
            if (!_client.IsConnected) return;
            var formattedYPos = FormatJsonDouble(yPos);
            // Plain concatenation gives a compact single-line payload, for example
            // {"id":"multiSourceControlYPosition","type":"set","value":[0.25]} for 0.25.
            var json = "{\"id\":\"multiSourceControlYPosition\"," +
                               "\"type\":\"set\"," +
                               "\"value\":[" + formattedYPos + "]}";
            await _client.SendJsonAsync(json);
        };
    }

    /// <summary>
    /// Each channel gets its own AudioFaderSender, so a fast drag on one channel never delays or
    /// overwrites the level sent for another.
    /// </summary>
    public void RegisterAudioMixerFaderCommand()
    {
        _vm.OnRequestSetAudioMixerFader += (channelIndex, db) =>
        {
            if (!_client.IsConnected) return;
            AudioFaderSender? sender;
            // The lock makes the check-then-add atomic, so two events arriving together for a new
            // channel cannot create two senders; Push itself runs after the lock is released.
            lock (_audioFaderSendersLock)
            {
                if (!_audioFaderSenders.TryGetValue(channelIndex, out sender))
                {
                    sender = new AudioFaderSender(channelIndex, _client);
                    _audioFaderSenders[channelIndex] = sender;
                }
            }
            sender.Push(db);
        };
    }

    public void RegisterAudioMixerHeadphoneCommand()
    {
        // Every headphone level goes through one lazily created HeadphoneSender that is shared for
        // the lifetime of the bridge.
        _vm.OnRequestSetAudioMixerHeadphone += (db) =>
        {
            if (!_client.IsConnected) return;
            HeadphoneSender sender;
            lock (_headphoneSenderLock)
            {
                _headphoneSender ??= new HeadphoneSender(_client);
                sender = _headphoneSender;
            }
            sender.Push(db);
        };
    }

    /// <summary>
    /// Subscribes two events: the first sets the source channel and then the enable flag, and the
    /// second changes only the enable flag.
    /// </summary>
    public void RegisterSeparateStereoCommand()
    {
        _vm.OnRequestSetSeparateStereo += async (channelId, enabled) =>
        {
            if (!_client.IsConnected) return;
            // The source set is awaited before the enable set is built, so the device always
            // receives the channel before the flag.
            var sourceJson = $"{{\"id\":\"audioSeparateStereoSource\",\"type\":\"set\",\"value\":[{channelId}]}}";
            await _client.SendJsonAsync(sourceJson);
            var enableJson = $"{{\"id\":\"audioSeparateStereoEnable\",\"type\":\"set\",\"value\":[{(enabled ? 1 : 0)}]}}";
            await _client.SendJsonAsync(enableJson);
        };

        _vm.OnRequestSetSeparateStereoEnable += async (enabled) =>
        {
            if (!_client.IsConnected) return;
            var json = $"{{\"id\":\"audioSeparateStereoEnable\",\"type\":\"set\",\"value\":[{(enabled ? 1 : 0)}]}}";
            await _client.SendJsonAsync(json);
        };
    }

    public void RegisterMonoToStereoCommand()
    {
        _vm.OnRequestSetMonoToStereo += async (channelId, state) =>
        {
            if (!_client.IsConnected) return;
            // The state value is interpolated unchanged next to the channel id.
            var json = $"{{\"id\":\"audioMonoToStereo\",\"type\":\"set\",\"value\":[{channelId},{state}]}}";
            await _client.SendJsonAsync(json);
        };
    }

    /// <summary>
    /// Wires the router-level generic send seams to this bridge so router-
    /// assigned controls whose interface id has no static
    /// <c>OnRequestSet*</c> handler still reach the device. The commands route through
    /// the same <see cref="GoStreamClient.SendJsonAsync"/> pipe as the static bridges above.
    /// </summary>
    public void RegisterGenericMappingCommand()
    {
        // These assignments overwrite static delegates on MidiMappingRouter, so the bridge
        // registered last receives every generic send, and earlier registrations are replaced.
        MidiMappingRouter.SendCommand = (interfaceId, values, intFlags) =>
        {
            // The connection is checked when the router calls in, and the send itself is
            // discarded, so the router never waits on a send or sees its failure.
            if (!_client.IsConnected) return;
            // Fire-and-forget; the bridge doesn't surface per-send errors.
            _ = SendGenericAsync(interfaceId, values, intFlags);
        };
        MidiMappingRouter.SendRawCommand = (interfaceId, rawValues) =>
        {
            if (!_client.IsConnected) return;
            _ = SendRawAsync(interfaceId, rawValues);
        };
        MidiMappingRouter.SendGetCommand = (interfaceId, context) =>
        {
            if (!_client.IsConnected) return;
            _ = SendGetAsync(interfaceId, context);
        };
    }

    /// <summary>
    /// With an empty context the get has no value array. Otherwise each entry within 1e-9 of a
    /// whole number is written as an integer and every other entry with two decimals.
    /// </summary>
    private async Task SendGetAsync(string interfaceId, IReadOnlyList<double> context)
    {
        try
        {
            string json;
            if (context.Count == 0)
            {
                json = $"{{\"id\":\"{interfaceId}\",\"type\":\"get\"}}";
            }
            else
            {
                // For example, context [3.0000000001, 2.5] renders as "3" and "2.50", giving
                // [3,2.50].
                var rendered = context.Select(v => Math.Abs(v - Math.Round(v)) < 1e-9
                    ? ((long)Math.Round(v)).ToString(CultureInfo.InvariantCulture)
                    : FormatJsonDouble(v)).ToArray();
                json = $"{{\"id\":\"{interfaceId}\",\"type\":\"get\",\"value\":[{string.Join(",", rendered)}]}}";
            }
            await _client.SendJsonAsync(json);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Joins the raw values verbatim with commas and adds no quotes or escaping, so each entry must
    /// already be a JSON literal. An empty list gives a set with no value field.
    /// </summary>
    private async Task SendRawAsync(string interfaceId, IReadOnlyList<string> rawValues)
    {
        try
        {
            var json = rawValues.Count == 0
                ? $"{{\"id\":\"{interfaceId}\",\"type\":\"set\"}}"
                : $"{{\"id\":\"{interfaceId}\",\"type\":\"set\",\"value\":[{string.Join(",", rawValues)}]}}";
            await _client.SendJsonAsync(json);
        }
        catch (Exception)
        {
            // Best-effort, matching SendGenericAsync.
        }
    }

    /// <summary>
    /// Each value is rendered as an integer when its flag is true and with two decimals otherwise.
    /// Missing flags count as false, so values [1, 0.75] with flags [true] produce [1,0.75].
    /// </summary>
    private async Task SendGenericAsync(string interfaceId, IReadOnlyList<double> values, IReadOnlyList<bool> intFlags)
    {
        try
        {
            var rendered = new List<string>(values.Count);
            for (var i = 0; i < values.Count; i++)
            {
                // The bounds check lets intFlags be shorter than values without throwing.
                var isInt = i < intFlags.Count && intFlags[i];
                rendered.Add(isInt
                    ? ((long)Math.Round(values[i])).ToString(CultureInfo.InvariantCulture)
                    : FormatJsonDouble(values[i]));
            }
            var json = $"{{\"id\":\"{interfaceId}\",\"type\":\"set\",\"value\":[{string.Join(",", rendered)}]}}";
            await _client.SendJsonAsync(json);
        }
        catch (Exception)
        {
            // Best-effort; nothing to surface from a single failed generic send.
        }
    }

    // ==========================================================
    // Audio Mixer Fader + Headphone background send pumps
    // ==========================================================

    private readonly Dictionary<int, AudioFaderSender> _audioFaderSenders = new();
    /// <summary>
    /// Guards only the dictionary lookup and insert; each sender has its own lock for its pending
    /// value.
    /// </summary>
    private readonly object _audioFaderSendersLock = new();
    /// <summary>
    /// Stays null until the first headphone event arrives while connected.
    /// </summary>
    private HeadphoneSender? _headphoneSender;
    private readonly object _headphoneSenderLock = new();

    /// <summary>
    /// Coalesces fader levels for one channel. Push records the newest level, and a single
    /// PumpAsync loop sends levels one after another until nothing new is waiting, so values that
    /// arrive during a send are replaced by later ones.
    /// </summary>
    private sealed class AudioFaderSender
    {
        private readonly int _channelIndex;
        private readonly GoStreamClient _client;

        /// <summary>
        /// The newest level pushed; an older unsent value is simply overwritten.
        /// </summary>
        private double _latestValue;
        /// <summary>
        /// True while _latestValue has not yet been taken by the pump.
        /// </summary>
        private bool _hasPending;
        /// <summary>
        /// True while a pump loop owns sending. It keeps at most one PumpAsync running per sender.
        /// </summary>
        private bool _sending;
        private readonly object _lock = new();

        public AudioFaderSender(int channelIndex, GoStreamClient client)
        {
            _channelIndex = channelIndex;
            _client = client;
        }

        /// <summary>
        /// If a pump is already running, Push returns after storing the value and that pump picks
        /// it up. With -10, -8 and -6 pushed while -10 is being sent, only -10 and then -6 are
        /// sent.
        /// </summary>
        public void Push(double db)
        {
            lock (_lock)
            {
                _latestValue = db;
                _hasPending = true;
                if (_sending)
                    return;
                _sending = true;
            }
            // The pump starts outside the lock and is not awaited; it runs on the caller's thread
            // until its first await.
            _ = PumpAsync();
        }

        private async Task PumpAsync()
        {
            while (true)
            {
                double v;
                lock (_lock)
                {
                    // _sending is cleared under the same lock that Push uses, so a Push that
                    // arrives after this check starts a new pump instead of leaving its value
                    // stranded.
                    if (!_hasPending)
                    {
                        _sending = false;
                        break;
                    }
                    v = _latestValue;
                    // The flag is cleared as the value is taken, so a Push during the following
                    // await marks a fresh value for the next pass.
                    _hasPending = false;
                }

                try
                {
                    // Levels are sent with two decimals in the invariant culture, so -12.345 goes
                    // out as -12.35 after the channel index.
                    var value = GoStreamCommandBridge.FormatJsonDouble(v, "F2");
                    var json = $"{{\"id\":\"audioMixerFader\"," +
                               $"\"type\":\"set\"," +
                               $"\"value\":[{_channelIndex},{value}]}}";
                    // Each send is awaited before the loop reads the next value, so at most one
                    // fader command per channel is in flight at a time.
                    await _client.SendJsonAsync(json);
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Works the same way as AudioFaderSender but has no channel, and each level is wrapped in a
    /// fixed headphone command.
    /// </summary>
    private sealed class HeadphoneSender
    {
        private readonly GoStreamClient _client;

        private double _latestValue;
        private bool _hasPending;
        private bool _sending;
        private readonly object _lock = new();

        public HeadphoneSender(GoStreamClient client)
        {
            _client = client;
        }

        /// <summary>
        /// Stores the newest level and starts the pump only when none is running, so a burst of
        /// headphone moves sends at most the level in flight plus the latest one.
        /// </summary>
        public void Push(double db)
        {
            lock (_lock)
            {
                _latestValue = db;
                _hasPending = true;
                if (_sending)
                    return;
                _sending = true;
            }
            _ = PumpAsync();
        }

        private async Task PumpAsync()
        {
            while (true)
            {
                double v;
                lock (_lock)
                {
                    // The same handoff as the fader pump: _sending is cleared under the lock only
                    // when nothing is pending, so no pushed value is lost.
                    if (!_hasPending)
                    {
                        _sending = false;
                        break;
                    }
                    v = _latestValue;
                    _hasPending = false;
                }

                try
                {
                    var dbValue = GoStreamCommandBridge.FormatJsonDouble(v, "F2");
                    var json = "{\"id\":\"audioMixerHeadphone\"," +
                               "\"type\":\"set\"," +
                               $"\"value\":[2301,{dbValue},10010]}}";
                    await _client.SendJsonAsync(json);
                }
                catch
                {
                    // Best-effort; the next write retries.
                }
            }
        }
    }

}

/// <summary>
/// Description of a command that is sent directly by its interface id.
/// <see cref="IndexMin"/>/<see cref="IndexMax"/> bound the numeric
/// indices the user can pick from.
/// </summary>
public sealed class GoStreamDirectCommand
{
    /// <summary>Interface id sent on the wire.</summary>
    public string InterfaceId { get; init; } = "";
    /// <summary>Friendly name shown in the picker.</summary>
    public string DisplayName { get; init; } = "";
    /// <summary>Inclusive lower bound for the user-selectable numeric index.</summary>
    public int IndexMin { get; init; }
    /// <summary>Inclusive upper bound for the user-selectable numeric index.</summary>
    public int IndexMax { get; init; }
    /// <summary>
    /// Set at initialization only and never read by the code in this class.
    /// </summary>
    public bool IsLocal { get; init; }
    public string? RequiresInterfaceId { get; init; }
    /// <summary>
    /// Tokenised value list. A <c>null</c> entry is an index placeholder
    /// filled by the user's pick; every other entry is emitted verbatim.
    /// Empty array means the command takes no value.
    /// </summary>
    public IReadOnlyList<string?> ValueTemplate { get; init; } = Array.Empty<string?>();
    /// <summary>Display label for the index field (defaults to "Index").</summary>
    public string IndexLabel { get; init; } = "Index";
    /// <summary>
    /// True for descriptors that declare at least one index placeholder in
    /// their value template.
    /// </summary>
    public bool HasIndex => ValueTemplate.Any(v => v is null);

    /// <summary>
    /// Renders this command's value template into concrete <c>value</c> array
    /// entries for the outgoing JSON line. Each placeholder slot becomes the
    /// index; literal tokens are emitted unchanged.
    /// </summary>
    public IReadOnlyList<string> BuildRawValues(int index)
    {
        // Every null slot becomes the same index, and other tokens pass through unchanged. For
        // example, template [null, "1"] with index 4 yields ["4","1"], and an empty template
        // yields an empty list.
        return ValueTemplate
            .Select(v => v ?? index.ToString(CultureInfo.InvariantCulture))
            .ToList();
    }

    /// <summary>
    /// List controls that display items through ToString show the display name instead of the type
    /// name.
    /// </summary>
    public override string ToString() => DisplayName;
}
