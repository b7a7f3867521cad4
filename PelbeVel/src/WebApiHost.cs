using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Avalonia.Media;
using Avalonia.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ValsaRo.Manual;
namespace PelbeVel
{
    /// <summary>
    /// Built-in REST API + WebSocket control surface.
    /// Lets an external app (for example a FENVONEX button panel) switch sources,
    /// trigger transitions and listen for events.
    ///
    /// REST
    ///   GET  /api/inputs            -> list all switchable sources (value = GoStream input UID)
    ///   POST /api/pgm/{value}       -> send a source live
    ///   POST /api/pvw/{value}       -> load a source on preview
    ///   POST /api/cut               -> perform CUT transition
    ///   POST /api/auto              -> perform AUTO transition
    ///
    /// WebSocket  ws://&lt;host&gt;:5050/ws
    ///   push: { "type": "pgm", "value": n }  |  { "type": "pvw", "value": n }
    /// </summary>
    public static class WebApiHost
    {
        public static class CurrentDeviceIdProvider
        {
            public static string DeviceId { get; set; } = "";
        }
        private static bool _started;
        private static WebApplication? _app;
        private static CancellationTokenSource? _cts;
        // Connected WebSocket clients (for pushing PGM/PVW)
        private static readonly List<WebSocket> _wsClients = new();
        // Broadcasts are sent one after another, so no socket has two sends outstanding
        private static readonly SemaphoreSlim _wsSendLock = new(1, 1);

        // Clients that asked for no meter values (?meters=0); they do not
        // count towards HasClients, so they never start the meter timer.
        private static int _wsMeterlessClients;
        // ViewModel reference for triggering transitions directly
        private static MainViewModel? _viewModel;

        // 10 Hz meter push (100 ms)
        private const int AudioMeterIntervalMs = 100;
        private static DispatcherTimer? _audioMeterTimer;
        private static int _audioStateTick;
        // Control catalog schema version — bumped on breaking changes
        private const int ControlCatalogVersion = 1;
        // Notifies the host app when WebSocket clients subscribe/unsubscribe
        // (drives the audio meter polling and the web panel's playout state).
        public static event Action? ClientsChanged;

        // ---- Push (called from MainViewModel when virtual switch changes) ----

        public static void BroadcastPgm(int value) => Broadcast(new WsBusMessage("pgm", value));
        public static void BroadcastPvw(int value) => Broadcast(new WsBusMessage("pvw", value));

        private static async void Broadcast(object payload)
        {
            WebSocket[] clients;
            lock (_wsClients) clients = _wsClients.ToArray();
            if (clients.Length == 0) return;

            // Use the typed AOT context; runtime-type serialization would
            // need reflection and fails under NativeAOT ("metadata stripped").
            string json = System.Text.Json.JsonSerializer.Serialize(
                payload, payload.GetType(), WebJsonContext.Default);
            byte[] data = System.Text.Encoding.UTF8.GetBytes(json);

            await _wsSendLock.WaitAsync();
            try
            {
                foreach (var ws in clients)
                {
                    try
                    {
                        if (ws.State == WebSocketState.Open)
                            await ws.SendAsync(data, WebSocketMessageType.Text, true, CancellationToken.None);
                    }
                    catch
                    {
                        // Client dropped mid-send; the /ws handler removes it
                    }
                }
            }
            finally
            {
                _wsSendLock.Release();
            }
        }

        // ---- Inputs list ----
        public static void BroadcastInputs(IEnumerable<MainViewModel.InputDef> inputs)
            => Broadcast(new WsInputsMessage("inputs",
                inputs.Select(i => new InputItem(i.Label, i.Value)).ToArray()));

        // ---- File player panel ----
        // Sends the current Player/File rows and pushes the active player.
        public static void BroadcastPlayerItems(IEnumerable<PlayerStateStore.WebPanelEntry> items)
            => Broadcast(new WsPlayerItemsMessage("playerItems",
                items.Select(i => new PlayerItem(i.Player, i.File)).ToArray()));
        public static void BroadcastPlayerActive(int playerIndex, string fileName)
            => Broadcast(new WsPlayerActiveMessage("playerActive", playerIndex, fileName ?? ""));

        // ---- Playout rundown (Playout window) ----
        // Pushed to WebSocket clients like the panels above: the item list
        // and the compact on-air / next / remaining state.

        /// <summary>Pushes the item list to WebSocket clients (no-op if nobody listens).</summary>
        public static void BroadcastPlayoutItems()
        {
            if (_wsClients.Count == 0) return;
            Broadcast(BuildPlayoutItems());
        }

        /// <summary>Pushes the on-air/next/remaining state to WebSocket clients (no-op if nobody listens).</summary>
        public static void BroadcastPlayoutState()
        {
            if (_wsClients.Count == 0) return;
            Broadcast(BuildPlayoutState());
        }

        // Only items marked for the web panel are listed.
        private static WsPlayoutItemsMessage BuildPlayoutItems()
        {
            var rundown = PlayoutStore.Active;
            var items = rundown.Items.Where(i => i.ShowOnWeb).Select(i =>
            {
                Color c;
                return new PlayoutWebItem(i.Id, i.Number, i.DisplayName,
                    Color.TryParse(i.Color, out c) ? i.Color : "",
                    i.InfoText, i.IsVideo, i.IsMissing, i.IsBlocked);
            }).ToArray();
            return new WsPlayoutItemsMessage("playoutItems", rundown.Name,
                PlayoutStore.Locked, PlayoutStore.WebControl,
                PlayoutStore.WarningSeconds, PlayoutStore.CriticalSeconds, items);
        }

        private static WsPlayoutStateMessage BuildPlayoutState()
        {
            var onAir = PlayoutEngine.OnAir;
            var next = PlayoutEngine.Next;
            bool hasProgress = PlayoutEngine.TryGetProgress(out int current, out int remaining);
            return new WsPlayoutStateMessage("playoutState",
                onAir?.Id ?? "", onAir != null ? $"{onAir.Number}. {onAir.DisplayName}" : "",
                next?.Id ?? "", next != null ? $"{next.Number}. {next.DisplayName}" : "",
                hasProgress, current, remaining,
                onAir?.IsVideo == true, PlayoutEngine.IsPaused,
                PlayoutEngine.PreviousItem() != null);
        }

        // ---- Macro panel (MacroViewModel) ----
        // Pushed like the input/player panels above: the item list
        // (index + name per macro, macroItems message) plus live
        // running/loop state (macroState message).

        /// <summary>Pushes the macro list to WebSocket clients.</summary>
        public static void BroadcastMacroItems()
            => Broadcast(new WsMacroItemsMessage("macroItems", BuildMacroItems()));

        /// <summary>Pushes running/loop state to WebSocket clients.</summary>
        public static void BroadcastMacroState()
        {
            if (_viewModel == null) return;
            Broadcast(new WsMacroStateMessage("macroState",
                _viewModel.RunningMacroIndex, _viewModel.IsMacroLoopEnabled));
        }

        private static MacroItem[] BuildMacroItems()
        {
            if (_viewModel == null) return Array.Empty<MacroItem>();
            return _viewModel.Macros
                .Select(m => new MacroItem(m.Index, m.DisplayIndex, m.Name))
                .ToArray();
        }

        // ---- Multi-source animation panel (MSAnimationViewModel) ----
        // Pushed like the panels above: the preset catalogue (msAnimationItems)
        // and the active-preset highlight (msAnimationActive).

        /// <summary>Pushes the animation preset catalogue to WebSocket clients.</summary>
        public static void BroadcastMsAnimationItems()
            => Broadcast(new WsMsAnimationMessage("msAnimationItems", BuildMsAnimationItems()));

        private static MsAnimationItem[] BuildMsAnimationItems()
        {
            var presets = MultiSourceAnimationService.Presets;
            var items = new MsAnimationItem[presets.Count];
            for (int i = 0; i < presets.Count; i++)
            {
                var windows = (presets[i].Preset.Windows ?? Array.Empty<VideoInputSnapshot>())
                    .Select(w => new MsAnimationWindow(
                        w.IsEnabled, w.PositionX, w.PositionY, w.Scale,
                        w.CropLeft, w.CropRight, w.CropTop, w.CropBottom, w.CornerRadius))
                    .ToArray();
                items[i] = new MsAnimationItem(i + 1, presets[i].DisplayName, windows);
            }
            return items;
        }

        /// <summary>Pushes the active preset number to WebSocket clients.</summary>
        public static void BroadcastMsAnimationActive()
            => Broadcast(new WsMsAnimationActiveMessage(
                "msAnimationActive", MultiSourceAnimationService.ActivePresetNumber));

        /// <summary>
        /// Pushes the animation busy state to WebSocket clients: the number
        /// of the preset currently animating.
        /// </summary>
        public static void BroadcastMsAnimationBusy()
            => Broadcast(new WsMsAnimationActiveMessage(
                "msAnimationBusy", MultiSourceAnimationService.AnimatingPresetNumber));

        // ---- Audio mixer panel (channels + 10 Hz meters) ----
        // Pushed like the panels above: the mixer channel list (audioChannels)
        // and the meter snapshot (audioMeters).

        /// <summary>True while at least one WebSocket panel that wants meter
        /// values is connected. Meterless panels (?meters=0) do not count,
        /// so their presence never switches the 10 Hz meter stream on.</summary>
        public static bool HasClients => _wsClients.Count > _wsMeterlessClients;

        /// <summary>Pushes the current mixer channel list to WebSocket clients.</summary>
        public static void BroadcastAudioChannels()
            => Broadcast(new WsAudioChannelsMessage("audioChannels", BuildAudioChannels()));

        private static AudioChannelItem[] BuildAudioChannels()
        {
            if (_viewModel == null) return Array.Empty<AudioChannelItem>();
            try
            {
                return _viewModel.AudioMixerChannels
                    .Select(c => new AudioChannelItem(c.ChannelId, c.Label, c.IsPgm, c.IsInput,
                        c.HasAfv, c.IsEnabled, c.IsAfv, c.IsMeterLit, c.Volume,
                        c.IsSeparateAudio, c.MonoToStereoLabel, c.MonoToStereoActive,
                        c.IsHeadphoneSelected))
                    .ToArray();
            }
            catch
            {
                return Array.Empty<AudioChannelItem>();
            }
        }

        // Starts/stops the 10 Hz meter timer based on whether any panel is
        // connected. Called when a WebSocket client subscribes/unsubscribes.
        private static void UpdateAudioMeterTimer()
        {
            bool want = HasClients;
            try { ClientsChanged?.Invoke(); } catch { }
            if (want && _audioMeterTimer == null)
            {
                _audioMeterTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(AudioMeterIntervalMs)
                };
                _audioMeterTimer.Tick += (_, _) =>
                {
                    BroadcastAudioMeters();
                    // The channel list rarely changes; refresh it every
                    // 5th meter tick (500 ms) so it stays reasonably fresh.
                    if (++_audioStateTick >= 5)
                    {
                        _audioStateTick = 0;
                        BroadcastAudioChannels();
                    }
                };
                _audioStateTick = 0;
                _audioMeterTimer.Start();
            }
            else if (!want && _audioMeterTimer != null)
            {
                _audioMeterTimer.Stop();
                _audioMeterTimer = null;
            }
        }

        private static void BroadcastAudioMeters()
        {
            if (_viewModel == null || _wsClients.Count == 0) return;
            // Meter polling inactive -> publish no stale meters.
            if (!_viewModel.AudioMeterPollingActive) return;
            AudioMeterItem[] meters;
            try
            {
                meters = _viewModel.AudioMixerChannels
                    .Select(c => new AudioMeterItem(c.ChannelId, c.Left, c.Right))
                    .ToArray();
            }
            catch
            {
                return;
            }
            if (meters.Length == 0) return;
            Broadcast(new WsAudioMetersMessage("audioMeters", meters));
        }

        // ---- Startup ----

        public static void Start(MainViewModel viewModel, GoStreamClient client, int port = 5050)
        {
            // Keep the latest ViewModel reference even when already started
            _viewModel = viewModel;
            if (_started) return;
            _started = true;
            _cts = new CancellationTokenSource();

            // Make the minimal hosting builder AOT-safe too: register our JSON
            // context so endpoint params/returns serialize via generated code
            var builder = WebApplication.CreateBuilder();
            builder.Services.ConfigureHttpJsonOptions(o =>
                o.SerializerOptions.TypeInfoResolverChain.Insert(0, WebJsonContext.Default));

            // Suppress ASP.NET Core error log spam
            builder.Logging.AddFilter("Microsoft.AspNetCore.Server.Kestrel", LogLevel.Warning);
            builder.Logging.AddFilter("Microsoft.AspNetCore.Hosting.Diagnostics", LogLevel.Warning);
            builder.Logging.AddFilter("Microsoft.AspNetCore.Routing.EndpointMiddleware", LogLevel.Warning);
            builder.Logging.AddFilter("Microsoft.AspNetCore.Http.Result", LogLevel.Warning);

            var app = builder.Build();
            _app = app;
            app.UseWebSockets();

            // ---- Static files: serve wwwroot/* ----
            app.Use(async (context, next) =>
            {
                var path = context.Request.Path;
                if (path.StartsWithSegments("/api") ||
                    path.StartsWithSegments("/ws") ||
                    path.StartsWithSegments("/control"))
                {
                    await next();
                    return;
                }

                var file = path.Value?.Trim('/');
                if (string.IsNullOrEmpty(file)) file = "index.html";
                if (!System.IO.Path.HasExtension(file)) file += ".html";

                var assembly = typeof(WebApiHost).Assembly;
                var resPath = "wwwroot." + file.Replace('/', '.');
                var resName = assembly.GetManifestResourceNames()
                    .FirstOrDefault(n => n.EndsWith(resPath, StringComparison.OrdinalIgnoreCase));

                if (resName == null)
                {
                    await next();
                    return;
                }

                context.Response.ContentType = System.IO.Path.GetExtension(file).ToLowerInvariant() switch
                {
                    ".html" => "text/html; charset=utf-8",
                    ".css"  => "text/css; charset=utf-8",
                    ".js"   => "application/javascript; charset=utf-8",
                    ".png"  => "image/png",
                    ".jpeg" => "image/jpeg",
                    ".jpg"  => "image/jpeg",
                    ".svg"  => "image/svg+xml",
                    _       => "application/octet-stream"
                };

                using var stream = assembly.GetManifestResourceStream(resName)!;
                await stream.CopyToAsync(context.Response.Body);
            });

            // ---- GET /api/inputs: list switchable sources ----
            app.MapGet("/api/inputs", () =>
            {
                if (_viewModel == null)
                    return Results.Ok(Array.Empty<InputItem>());
                var inputs = _viewModel.DeviceButtonOrder
                    .Select(i => new InputItem(i.Label, i.Value))
                    .ToArray();
                return Results.Ok(inputs);
            });

            // ---- POST /api/{pgm|pvw}/{value}: switch source ----
            // value = GoStream input UID (int)
            app.MapPost("/api/{bus}/{value:int}", (string bus, int value) =>
            {
                if (_viewModel == null)
                    return Results.BadRequest();

                if (bus == "pvw")
                {
                    var pvwBtn = _viewModel.PreviewButtons.FirstOrDefault(b => b.Value == value);
                    Dispatcher.UIThread.Post(() => pvwBtn?.Command.Execute(pvwBtn));
                    return Results.Ok();
                }
                if (bus == "pgm")
                {
                    var pgmBtn = _viewModel.ProgramButtons.FirstOrDefault(b => b.Value == value);
                    Dispatcher.UIThread.Post(() => pgmBtn?.Command.Execute(pgmBtn));
                    return Results.Ok();
                }
                return Results.BadRequest();
            });

            // ---- POST /api/cut: CUT transition ----
            app.MapPost("/api/cut", async () =>
            {
                await ButtonActionGate.RunAsync(
                    ButtonActionTrigger.Cut,
                    null,
                    () => client.SendJsonAsync("{\"id\":\"cutTransition\",\"type\":\"set\"}"));
                return Results.Ok();
            });

            // ---- POST /api/auto: AUTO transition ----
            app.MapPost("/api/auto", async () =>
            {
                await ButtonActionGate.RunAsync(
                    ButtonActionTrigger.Auto,
                    null,
                    () => client.SendJsonAsync("{\"id\":\"autoTransition\",\"type\":\"set\"}"));
                return Results.Ok();
            });

            // ---- POST /api/query-tally-info: update tally info ----
            // accepts both GET and POST so a plain browser GET also works
            app.MapMethods("/api/query-tally-info", GetPostMethods, async () =>
            {
                await client.SendJsonAsync("{\"id\":\"pgmIndex\",\"type\":\"get\"}");
                await client.SendJsonAsync("{\"id\":\"pvwIndex\",\"type\":\"get\"}");
                return Results.Ok();
            });

            // ---- GET /api/player/items: current Player/File rows for the panel ----
            app.MapGet("/api/player/items", () =>
            {
                var items = Dispatcher.UIThread.Invoke(() => PlayerStateStore.GetWebPanelItems())
                    .Select(e => new PlayerItem(e.Player, e.File))
                    .ToArray();
                return Results.Ok(items);
            });

            // ---- POST /api/player/play: set Player+File in the bridge store, then PLAY ----
            app.MapPost("/api/player/play", async (HttpContext ctx) =>
            {
                PlayerPlayRequest? body;
                try
                {
                    body = await JsonSerializer.DeserializeAsync(
                        ctx.Request.Body, AppJsonContext.Default.PlayerPlayRequest);
                }
                catch { return Results.BadRequest(); }
                if (body == null || string.IsNullOrEmpty(body.File))
                    return Results.BadRequest();
                await PlayerStateStore.PlayWebPanelItemAsync(body.Player, body.File);
                return Results.Ok();
            });

            // ---- GET /api/macros/items: current macro list for the panel ----
            app.MapGet("/api/macros/items", () => Results.Ok(BuildMacroItems()));

            // ---- GET /api/macros/state: running index + loop flag ----
            app.MapGet("/api/macros/state", () =>
                _viewModel != null
                    ? Results.Ok(new WsMacroStateMessage("macroState",
                        _viewModel.RunningMacroIndex, _viewModel.IsMacroLoopEnabled))
                    : Results.Ok(new WsMacroStateMessage("macroState", -1, false)));

            // ---- POST /api/macros/run: run a macro (body: {"index": n}) ----
            app.MapPost("/api/macros/run", async (HttpContext ctx) =>
            {
                if (_viewModel == null) return Results.BadRequest();
                MacroRunRequest? body;
                try
                {
                    body = await JsonSerializer.DeserializeAsync(
                        ctx.Request.Body, WebJsonContext.Default.MacroRunRequest);
                }
                catch { return Results.BadRequest(); }
                if (body == null) return Results.BadRequest();

                var macro = _viewModel.Macros.FirstOrDefault(m => m.Index == body.Index);
                if (macro == null) return Results.BadRequest();

                // Run the command on the UI thread
                Dispatcher.UIThread.Post(() => _viewModel.RunMacroCommand.Execute(macro));
                return Results.Ok();
            });

            // ---- POST /api/macros/stop: stop the running macro ----
            app.MapPost("/api/macros/stop", () =>
            {
                if (_viewModel == null) return Results.BadRequest();
                Dispatcher.UIThread.Post(() =>
                    _viewModel.StopMacroCommand.Execute(null));
                return Results.Ok();
            });

            // ---- POST /api/macros/loop: toggle loop ----
            app.MapPost("/api/macros/loop", () =>
            {
                if (_viewModel == null) return Results.BadRequest();
                Dispatcher.UIThread.Post(() =>
                    _viewModel.ToggleMacroLoopCommand.Execute(null));
                return Results.Ok();
            });

            // ---- Playout rundown (Playout window) ----
            app.MapGet("/api/playout/items", () =>
                Results.Ok(Dispatcher.UIThread.Invoke(BuildPlayoutItems)));

            app.MapGet("/api/playout/state", () =>
                Results.Ok(Dispatcher.UIThread.Invoke(BuildPlayoutState)));

            // Item switches give the lock-confirm handshake: the first tap
            // while LOCKED only asks for confirmation (409 with the on-air
            // item), the second tap (body carries "confirmed": true) switches.
            app.MapPost("/api/playout/play", async (HttpContext ctx) => await PlayoutStartAsync(
                ctx, "play", body => PlayoutStore.Active.Items
                    .FirstOrDefault(i => i.Id == body.Id && i.ShowOnWeb) is { } it
                    ? (it, null) : (null, "this item is not on the web panel")));
            app.MapPost("/api/playout/prev", async (HttpContext ctx) => await PlayoutStartAsync(
                ctx, "previous", body => PlayoutEngine.PreviousItem() is { } prev
                    ? (prev, null) : (null, "there is no previous item")));
            app.MapPost("/api/playout/next", async (HttpContext ctx) => await PlayoutStartAsync(
                ctx, "next", body => (PlayoutEngine.Next
                    ?? (PlayoutEngine.OnAir == null
                        ? PlayoutStore.Active.Items.FirstOrDefault() : null))
                    is { } nxt ? (nxt, null) : (null, "there is no next item")));

            app.MapPost("/api/playout/stop", async () =>
            {
                if (!PlayoutStore.WebControl)
                    return ControlResult(false, WebControlSwitchedOff, 403);
                await PlayoutEngine.StopAsync();
                return ControlResult(true, null, 200);
            });
            app.MapPost("/api/playout/pause", async () =>
            {
                if (!PlayoutStore.WebControl)
                    return ControlResult(false, WebControlSwitchedOff, 403);
                var error = await PlayoutEngine.PauseAsync();
                return ControlResult(error == null, error, 200);
            });
            app.MapPost("/api/playout/resume", async () =>
            {
                if (!PlayoutStore.WebControl)
                    return ControlResult(false, WebControlSwitchedOff, 403);
                var error = await PlayoutEngine.ResumeAsync();
                return ControlResult(error == null, error, 200);
            });

            // ---- Multi-source animation panel (MSAnimationViewModel) ----
            // GET the preset catalogue + active highlight, POST {"number":n}
            // to play preset n.
            app.MapGet("/api/msanimation/items", () => Results.Ok(BuildMsAnimationItems()));
            app.MapGet("/api/msanimation/active", () =>
                Results.Ok(new WsMsAnimationActiveMessage(
                    "msAnimationActive", MultiSourceAnimationService.ActivePresetNumber)));

            // ---- Audio mixer panel (MixerViewModel) ----
            // GET the channel list.
            app.MapGet("/api/audio/channels", () => Results.Ok(BuildAudioChannels()));

            // POST {"channelId": n, "db": d} — set a channel's fader value.
            // Mutations run on the UI thread.
            app.MapPost("/api/audio/fader", async (HttpContext ctx) =>
            {
                var req = await JsonSerializer.DeserializeAsync(
                    ctx.Request.Body, WebJsonContext.Default.AudioFaderRequest);
                if (req == null || _viewModel == null) return Results.BadRequest();
                Dispatcher.UIThread.Post(() =>
                {
                    var ch = _viewModel.AudioMixerChannels
                        .FirstOrDefault(c => c.ChannelId == req.ChannelId);
                    if (ch != null) ch.Volume = req.Db;
                });
                return Results.Ok();
            });

            // POST {"channelId": n, "on": bool} — switch a channel on/off.
            app.MapPost("/api/audio/enable", async (HttpContext ctx) =>
            {
                var req = await JsonSerializer.DeserializeAsync(
                    ctx.Request.Body, WebJsonContext.Default.AudioEnableRequest);
                if (req == null || _viewModel == null) return Results.BadRequest();
                Dispatcher.UIThread.Post(() =>
                {
                    var ch = _viewModel.AudioMixerChannels
                        .FirstOrDefault(c => c.ChannelId == req.ChannelId);
                    if (ch != null) ch.IsEnabled = req.On;
                });
                return Results.Ok();
            });

            // POST {"channelId": n, "on": bool} — switch AFV state, only for
            // channels that have an AFV button.
            app.MapPost("/api/audio/afv", async (HttpContext ctx) =>
            {
                var req = await JsonSerializer.DeserializeAsync(
                    ctx.Request.Body, WebJsonContext.Default.AudioEnableRequest);
                if (req == null || _viewModel == null) return Results.BadRequest();
                Dispatcher.UIThread.Post(() =>
                {
                    var ch = _viewModel.AudioMixerChannels
                        .FirstOrDefault(c => c.ChannelId == req.ChannelId);
                    if (ch != null && ch.HasAfv) ch.IsAfv = req.On;
                });
                return Results.Ok();
            });

            // POST {"channelId": n, "on": bool} — switch SEP state, only for
            // inputs.
            app.MapPost("/api/audio/separate", async (HttpContext ctx) =>
            {
                var req = await JsonSerializer.DeserializeAsync(
                    ctx.Request.Body, WebJsonContext.Default.AudioEnableRequest);
                if (req == null || _viewModel == null) return Results.BadRequest();
                Dispatcher.UIThread.Post(() =>
                {
                    var ch = _viewModel.AudioMixerChannels
                        .FirstOrDefault(c => c.ChannelId == req.ChannelId);
                    if (ch != null && ch.IsInput) ch.IsSeparateAudio = req.On;
                });
                return Results.Ok();
            });

            // POST {"channelId": n} — cycle the mono->stereo mapping, only
            // for inputs.
            app.MapPost("/api/audio/mono", async (HttpContext ctx) =>
            {
                var req = await JsonSerializer.DeserializeAsync(
                    ctx.Request.Body, WebJsonContext.Default.AudioChannelRequest);
                if (req == null || _viewModel == null) return Results.BadRequest();
                Dispatcher.UIThread.Post(() =>
                {
                    var ch = _viewModel.AudioMixerChannels
                        .FirstOrDefault(c => c.ChannelId == req.ChannelId);
                    if (ch != null && ch.IsInput) ch.CycleMonoToStereo();
                });
                return Results.Ok();
            });

            // POST {"channelId": n} — select the channel for headphone-bus
            // preview. Any channel type.
            app.MapPost("/api/audio/phone", async (HttpContext ctx) =>
            {
                var req = await JsonSerializer.DeserializeAsync(
                    ctx.Request.Body, WebJsonContext.Default.AudioChannelRequest);
                if (req == null || _viewModel == null) return Results.BadRequest();
                Dispatcher.UIThread.Post(() =>
                    _viewModel.AudioMixerChannels
                        .FirstOrDefault(c => c.ChannelId == req.ChannelId)
                        ?.SelectAsHeadphone());
                return Results.Ok();
            });

            // ---- POST /api/msanimation/play (body {"number": n}): play preset n ----
            app.MapPost("/api/msanimation/play", async (HttpContext ctx) =>
            {
                MsAnimationPlayRequest? body;
                try
                {
                    body = await JsonSerializer.DeserializeAsync(
                        ctx.Request.Body, WebJsonContext.Default.MsAnimationPlayRequest);
                }
                catch { return Results.BadRequest(); }
                if (body == null) return Results.BadRequest();

                await MultiSourceAnimationService.AnimateToNumberAsync(body.Number);
                return Results.Ok();
            });

            // ---- /control sender remote control ----
            // GET /control?cmd=<urlencoded command> runs one or more controller
            // commands; for POST the plain-text body works too. Responds with
            // JSON {"ok":true} or {"ok":false,"error":"..."}. Gated by the
            // remote control switch and key; skipped by the static-file
            // middleware.
            app.MapMethods("/control", GetPostMethods, async (HttpContext ctx) =>
            {
                if (CheckControlAccess(ctx) is { } deny) return deny;

                string cmd = ctx.Request.Query["cmd"].ToString();
                if (string.IsNullOrWhiteSpace(cmd) && HttpMethods.IsPost(ctx.Request.Method))
                    using (var reader = new StreamReader(ctx.Request.Body, Encoding.UTF8))
                        cmd = await reader.ReadToEndAsync();

                if (string.IsNullOrWhiteSpace(cmd))
                    return ControlResult(false, ControlNoCommand, 400);

                var (steps, errors) = ControllerScript.Parse(cmd);
                if (errors.Count > 0)
                    return ControlResult(false,
                        string.Join("; ", errors.Select(e => e.ToString())), 400);

                // Playout lock applies across every trigger path: an item start
                // is refused while locked (transport control stays allowed).
                if (PlayoutStore.Locked && steps.Any(s =>
                        s.Command is "playitem" or "nextitem" or "previtem"))
                    return ControlResult(false, ControlLockedItem, 200);

                var outcome = await ControllerScriptRunner.RunAsync(steps);
                return outcome.Ok ? ControlResult(true, null, 200)
                                  : ControlResult(false, outcome.ToString(), 200);
            });

            // GET /api/control/catalog: everything a remote UI needs to build
            // its command picker from this app's config (key-gated like
            // /control) — the command catalog with argument schema plus the
            // title lists.
            app.MapGet("/api/control/catalog", async (HttpContext ctx) =>
            {
                if (CheckControlAccess(ctx) is { } deny) return deny;
                return Results.Json(await BuildControlCatalogAsync(), WebJsonContext.Default.ControlCatalog);
            });

            // ---- GET /manual: user manual (AOT-safe full-page response) ----
            app.MapGet("/manual", async (HttpContext context) =>
            {
                context.Response.ContentType = "text/html; charset=utf-8";
                context.Response.Headers.CacheControl = "no-cache,no-store";
                await context.Response.WriteAsync(ManualPage());
            });

            // ---- WebSocket: /ws ----
            app.Map("/ws", async context =>
            {
                if (!context.WebSockets.IsWebSocketRequest)
                {
                    context.Response.StatusCode = 400;
                    return;
                }

                var ws = await context.WebSockets.AcceptWebSocketAsync();
                bool meterless = context.Request.Query["meters"] == "0";
                if (meterless) Interlocked.Increment(ref _wsMeterlessClients);
                lock (_wsClients) _wsClients.Add(ws);
                Dispatcher.UIThread.Post(() => UpdateAudioMeterTimer());

                // Keep alive: block on receive so the socket never closes silently
                byte[] buffer = new byte[256];
                try
                {
                    while (ws.State == WebSocketState.Open)
                    {
                        var result = await ws.ReceiveAsync(buffer, CancellationToken.None);
                        if (result.MessageType == WebSocketMessageType.Close) break;
                    }
                }
                catch (WebSocketException ex) when (ex.InnerException is System.Net.Sockets.SocketException)
                {
                    // Normal disconnect — browser closed tab/refreshed
                }
                finally
                {
                    lock (_wsClients) _wsClients.Remove(ws);
                    if (meterless) Interlocked.Decrement(ref _wsMeterlessClients);
                    Dispatcher.UIThread.Post(() => UpdateAudioMeterTimer());
                    if (ws.State == WebSocketState.Open || ws.State == WebSocketState.CloseReceived)
                    {
                        try
                        {
                            await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "",
                                CancellationToken.None);
                        }
                        catch
                        {
                            // Already closed or aborted
                        }
                    }
                }
            });

            _ = app.RunAsync($"http://0.0.0.0:{port}");
        }

        public static async Task StopAsync()
        {
            if (!_started || _app == null)
                return;

            _started = false;
            WebSocket[] open;
            lock (_wsClients) open = _wsClients.ToArray();
            foreach (var ws in open)
            {
                try
                {
                    if (ws.State == WebSocketState.Open)
                        await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "App closing", CancellationToken.None);
                }
                catch
                {
                    // Socket may already be gone
                }
            }
            lock (_wsClients) _wsClients.Clear();

            _cts?.Cancel();
            await _app.StopAsync();
            _cts?.Dispose();
            _cts = null;
            _app = null;
        }

        private static string ManualPage() =>
            ManualService.RenderFile("PelbeVel_UserGuide.md",
                "FENVONEX GoStream Controller - User Guide", null);

        // ---- DTOs ----

        internal sealed record WsBusMessage(string Type, int Value);
        // Active player and the file it plays
        internal sealed record WsPlayerActiveMessage(string Type, int Player, string File);
        internal sealed record WsInputsMessage(string Type, InputItem[] Items);
        internal sealed record WsPlayerItemsMessage(string Type, PlayerItem[] Items);
        internal sealed record InputItem(string Label, int Value);
        internal sealed record PlayerItem(int Player, string File);
        internal sealed record MacroItem(int Index, int DisplayIndex, string Name);
        internal sealed record WsMacroItemsMessage(string Type, MacroItem[] Items);
        // Macros panel sync state (index of running entry, Loop toggle)
        internal sealed record WsMacroStateMessage(string Type, int RunningIndex, bool Loop);
        internal sealed class PlayerPlayRequest
        {
            public int Player { get; set; }
            public string File { get; set; } = string.Empty;
        }
        public sealed class MacroRunRequest
        {
            /// <summary>Macro index as listed in macroItems</summary>
            public int Index { get; set; }
        }
        internal sealed record MsAnimationItem(int Number, string Name, MsAnimationWindow[] Windows);
        internal sealed record MsAnimationWindow(bool Enabled, double X, double Y, double Scale,
            double CropLeft, double CropRight, double CropTop, double CropBottom, int CornerRadius);
        // Multi-source animation panel sync state
        internal sealed record WsMsAnimationMessage(string Type, MsAnimationItem[] Items);
        internal sealed record WsMsAnimationActiveMessage(string Type, int Number);
        // Audio mixer panel sync state (10 Hz meters + channel list)
        internal sealed record AudioChannelItem(int Id, string Label, bool IsPgm, bool IsInput,
            bool HasAfv, bool Enabled, bool Afv, bool MeterLit, double Volume,
            bool Separate, string MonoLabel, bool MonoActive, bool Headphone);
        internal sealed record WsAudioChannelsMessage(string Type, AudioChannelItem[] Channels);
        internal sealed record AudioMeterItem(int Id, double L, double R);
        internal sealed record WsAudioMetersMessage(string Type, AudioMeterItem[] Meters);
        // {"channelId": n, "db": -6.0} — fader control from the web panel
        public sealed class AudioFaderRequest
        {
            public int ChannelId { get; set; }
            public double Db { get; set; }
        }
        // {"channelId": n, "on": true} — on/off switches from the web panel
        public sealed class AudioEnableRequest
        {
            public int ChannelId { get; set; }
            public bool On { get; set; }
        }
        // {"channelId": n} — mono->stereo cycle or headphone select
        public sealed class AudioChannelRequest
        {
            public int ChannelId { get; set; }
        }
        public sealed class MsAnimationPlayRequest
        {
            public int Number { get; set; }
        }

        // ---- Playout rundown DTOs (Playout window) ----
        internal sealed record PlayoutWebItem(string Id, int Number, string Name, string Color,
            string Info, bool IsVideo, bool Missing, bool Blocked);
        internal sealed record WsPlayoutItemsMessage(string Type, string ListName, bool Locked,
            bool WebControl, int WarningSeconds, int CriticalSeconds, PlayoutWebItem[] Items);
        // HasProgress=false -> no progress counter
        internal sealed record WsPlayoutStateMessage(string Type, string OnAirId, string OnAirName,
            string NextId, string NextName, bool HasProgress, int Current, int Remaining,
            bool OnAirIsVideo, bool Paused, bool HasPrevious);
        // {"id": "item-id"} — start an item on air from the web panel
        public sealed class PlayoutPlayRequest
        {
            public string Id { get; set; } = "";
            /// <summary>True: second tap of the lock-confirm handshake.</summary>
            public bool Confirmed { get; set; }
        }

        // ---- /control command and title catalog (sender remote control) ----
        internal sealed record ControlCatalogArg(string Name, bool Required, string Kind);
        internal sealed record ControlCatalogCommand(string Name, string Syntax, string Description,
            string Group, ControlCatalogArg[] Args);
        internal sealed record ControlCatalogMacro(int Number, string Name);
        internal sealed record ControlCatalogTemplate(string Name, bool Visible, string[] Modules);
        internal sealed record ControlCatalog(int Version, ControlCatalogCommand[] Commands,
            InputItem[] Inputs, int ActivePgm, int ActivePvw, string PlayoutList,
            PlayoutWebItem[] PlayoutItems, ControlCatalogMacro[] Macros, string[] MsAnimations,
            string[] AudioChannels, string[] Videos, int PlayerCount,
            bool TitlerConnected, ControlCatalogTemplate[] TitlerTemplates);
        internal sealed record ControlResponse(bool Ok,
            [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Error);

        private const string WebControlSwitchedOff = "web control is switched off in the Playout window";
        private const string ControlDisabled = "control disabled";
        private const string ControlForbidden = "forbidden";
        private const string ControlNoCommand = "no command — use /control?cmd=<command>";
        private const string ControlLockedItem = "Playout is locked (LOCK), the item was not started";

        private static async Task<IResult> PlayoutStartAsync(
            HttpContext ctx, string what,
            Func<PlayoutPlayRequest, (PlayoutItem? Item, string? Error)> pick)
        {
            if (!PlayoutStore.WebControl)
                return ControlResult(false, WebControlSwitchedOff, 403);
            PlayoutPlayRequest body;
            try
            {
                body = ctx.Request.ContentLength is null or > 0
                    ? await JsonSerializer.DeserializeAsync(
                          ctx.Request.Body, WebJsonContext.Default.PlayoutPlayRequest)
                      ?? new PlayoutPlayRequest()
                    : new PlayoutPlayRequest();
            }
            catch (JsonException) { body = new PlayoutPlayRequest(); }

            // Resolution and engine start run on the UI thread.
            var (error, lockAsk) = await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                var (item, pickError) = pick(body);
                if (item == null) return (pickError, false);
                var onAir = PlayoutEngine.OnAir;
                if (PlayoutStore.Locked && !body.Confirmed
                    && onAir != null && !ReferenceEquals(onAir, item))
                    return ($"{onAir.Number}. {onAir.DisplayName}", true);
                var startError = await PlayoutEngine.PlayAsync(item);
                return (startError, false);
            });
            // Locked: the client gets 409 with the on-air item and asks for confirmation.
            if (lockAsk)
                return ControlResult(false, error, 409);
            return ControlResult(error == null, error, 200);
        }

        private static IResult ControlResult(bool ok, string? error, int statusCode) =>
            Results.Json(new ControlResponse(ok, error), WebJsonContext.Default.ControlResponse,
                statusCode: statusCode);

        private static IResult? CheckControlAccess(HttpContext ctx)
        {
            if (!RemoteControl.ControlEnabled)
                return ControlResult(false, ControlDisabled, 403);
            string key = RemoteControl.ControlKey;
            if (!string.IsNullOrEmpty(key) &&
                !string.Equals(ctx.Request.Query["key"].ToString(), key, StringComparison.Ordinal))
                return ControlResult(false, ControlForbidden, 403);
            return null;
        }

        private static readonly string[] GetPostMethods = new[] { "GET", "POST" };

        // ---- /api/control/catalog builder ----

        private static async Task<ControlCatalog> BuildControlCatalogAsync()
        {
            var catalog = await Dispatcher.UIThread.InvokeAsync(BuildControlCatalog);
            if (!TitlerConnection.Service.IsConnected)
                return catalog;
            try
            {
                var templates = await TitlerConnection.Service.GetTemplateInfosAsync();
                return catalog with
                {
                    TitlerConnected = true,
                    TitlerTemplates = templates
                        .Select(t => new ControlCatalogTemplate(t.Name, t.Visible, t.Modules.ToArray()))
                        .ToArray()
                };
            }
            catch (Exception)
            {
                return catalog; // best effort
            }
        }

        private static ControlCatalog BuildControlCatalog()
        {
            var vm = _viewModel;
            var rundown = PlayoutStore.Active;
            return new ControlCatalog(
                Version: ControlCatalogVersion,
                Commands: ControllerScript.Commands.Select(c => new ControlCatalogCommand(
                    c.Name, c.Syntax, c.Description, GroupName(c.Group), BuildCommandArgs(c))).ToArray(),
                Inputs: vm?.DeviceButtonOrder.Select(i => new InputItem(i.Label, i.Value)).ToArray()
                        ?? Array.Empty<InputItem>(),
                ActivePgm: vm?.ActivePgm ?? -1,
                ActivePvw: vm?.ActivePvw ?? -1,
                PlayoutList: rundown.Name,
                PlayoutItems: rundown.Items.Select(i =>
                {
                    Color c;
                    return new PlayoutWebItem(i.Id, i.Number, i.DisplayName,
                        Color.TryParse(i.Color, out c) ? i.Color : "",
                        i.InfoText, i.IsVideo, i.IsMissing, i.IsBlocked);
                }).ToArray(),
                Macros: vm?.Macros.Select(m =>
                    new ControlCatalogMacro(m.Index + 1, m.Name)).ToArray()
                        ?? Array.Empty<ControlCatalogMacro>(),
                MsAnimations: MultiSourceAnimationService.Presets
                    .Select(p => p.DisplayName).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
                AudioChannels: vm?.AudioMixerChannels.Select(c => c.Label)
                                   .Where(l => !string.IsNullOrWhiteSpace(l))
                                   .Distinct(StringComparer.OrdinalIgnoreCase).ToArray()
                               ?? Array.Empty<string>(),
                Videos: PlayerStateStore.Groups0.Concat(
                            PlayerStateStore.HasSecondPlayer ? PlayerStateStore.Groups1
                                                             : Enumerable.Empty<PlayerGroupItem>())
                    .SelectMany(g => g.OriginalMembers)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                    .ToArray(),
                PlayerCount: PlayerStateStore.HasSecondPlayer ? 2 : 1,
                TitlerConnected: false,
                TitlerTemplates: Array.Empty<ControlCatalogTemplate>());
        }

        private static string GroupName(ScriptCommandGroup group) => group switch
        {
            ScriptCommandGroup.Titler => "titler",
            ScriptCommandGroup.Script => "script",
            ScriptCommandGroup.Playout => "playout",
            _ => "controller"
        };

        private static ControlCatalogArg[] BuildCommandArgs(ScriptCommandInfo c)
        {
            // Argument names in positional order: titler commands derive the
            // names from MaxArgs (template, module, amount...), controller
            // commands parse them out of the syntax string
            var names = new List<string>();
            if (c.Group == ScriptCommandGroup.Titler)
            {
                if (c.TitlerTarget is TitlerTarget.Template or TitlerTarget.Module)
                    names.Add("template");
                if (c.TitlerTarget == TitlerTarget.Module)
                    names.Add("module");
                if (c.MaxArgs > names.Count)
                    names.Add(c.ValueKind == "counter" ? "amount" : c.ValueKind);
            }
            else
            {
                foreach (Match m in Regex.Matches(c.Syntax, @"[<\[]([^>\]]+)[>\]]"))
                    names.Add(m.Groups[1].Value);
            }
            return names.Select((name, i) => new ControlCatalogArg(
                name, i < c.MinArgs, ArgKind(c, name))).ToArray();
        }

        // Picker kind for a positional argument (empty = free text)
        private static string ArgKind(ScriptCommandInfo c, string name)
        {
            if (c.Group == ScriptCommandGroup.Titler)
                return name is "template" or "module" or "onoff" ? name : "";
            return c.Name switch
            {
                "pgm" or "pvw" => "input",
                "macro" => "macro",
                "msanim" => "msanimation",
                "audioon" or "audiooff" => "audio",
                "videoload" => "video",
                "videoplay" or "videostop" or "videopause" => "player",
                "playitem" => "playoutitem",
                _ => ""
            };
        }
    }
}
