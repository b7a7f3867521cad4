/*
 * Stand-in for the video switcher's TCP control channel. Frames are EB A6, a type byte, a
 * little-endian length (payload + 2), the payload and a CRC-16/Modbus over everything before it;
 * frames with a bad CRC are dropped whole. Type 0 carries JSON {"id","type":"get"|"set","value":[..]}.
 * The switcher keeps a table of values by id, and by id and index when the first value element is
 * a number used as an index (shortName[input,name], audioMixerFader[channel,dB], ...). A set stores
 * the value and pushes it to every client as a status message; a get answers the stored value, or
 * nothing when none is stored. The program reads only id and value, so replies use type "status".
 * Ids that are actions (cutTransition, recordStart, playOpen, stillBegin, ...) change the values
 * they act on instead. Stills uploaded over binary frames of type 3 are kept in memory; stills
 * named by a "/mnt/..." path are read from the storage folder that the FTP stand-in serves.
 * A set of a field that also stands in a group value (autoSwitchingAudioSource in
 * autoSwitchingAudio[audio, source, threshold], ...) changes its place in the group too.
 * Once a second it pushes recordDuration while recording, and playProgress while a player plays an
 * opened clip, which ends with playStatus [player, 2] after clipLength seconds (one value for all).
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SwitcherStandIn;

public sealed class Switcher
{
    private const int ChunkSize = 0x7800;
    private readonly object _lock = new();
    private readonly Dictionary<string, JsonArray> _values = new();
    private readonly List<Client> _clients = new();
    private readonly Dictionary<int, byte[]> _stillData = new();
    private readonly string _storage;
    private int _clientCount;

    private sealed class Client(int no, NetworkStream stream)
    {
        public int No { get; } = no;
        public NetworkStream Stream { get; } = stream;
        public (int Index, string Name, MemoryStream Data)? Upload;
    }

    /// <summary>Each state entry is a value array, or an array of value arrays that start with their index.</summary>
    public Switcher(JsonObject state, string storage)
    {
        _storage = storage;
        foreach (var (id, node) in state)
        {
            if (node is JsonArray list && list.Count > 0 && list.All(e => e is JsonArray))
                foreach (var entry in list) _values[Key(id, entry![0])] = entry.DeepClone().AsArray();
            else
                _values[id] = node is JsonArray a ? a.DeepClone().AsArray() : new JsonArray(node?.DeepClone());
        }
    }

    public async Task RunAsync(string host, int port)
    {
        var listener = new TcpListener(IPAddress.Parse(host), port);
        listener.Start();
        Console.WriteLine($"switcher: listening on {host}:{port}");
        _ = ClockAsync();
        while (true)
        {
            var tcp = await listener.AcceptTcpClientAsync();
            _ = Task.Run(() => ServeAsync(tcp));
        }
    }

    private async Task ServeAsync(TcpClient tcp)
    {
        var client = new Client(Interlocked.Increment(ref _clientCount), tcp.GetStream());
        Console.WriteLine($"switcher: #{client.No} connected from {tcp.Client.RemoteEndPoint}");
        lock (_lock) _clients.Add(client);
        var buffer = new List<byte>();
        var read = new byte[4096];
        try
        {
            int n;
            while ((n = await client.Stream.ReadAsync(read)) > 0)
            {
                buffer.AddRange(read.AsSpan(0, n));
                // Same cutting rule as the program: a bad header drops one byte, a bad CRC the frame.
                while (buffer.Count >= 5)
                {
                    if (buffer[0] != 0xEB || buffer[1] != 0xA6) { buffer.RemoveAt(0); continue; }
                    int total = 5 + (buffer[3] | buffer[4] << 8);
                    if (buffer.Count < total) break;
                    var frame = buffer.GetRange(0, total).ToArray();
                    buffer.RemoveRange(0, total);
                    if (total < 7 || BitConverter.ToUInt16(frame, total - 2) != Crc16Modbus(frame.AsSpan(0, total - 2)))
                        Console.WriteLine($"switcher: #{client.No} dropped a frame of {total} bytes (bad length or CRC)");
                    else
                        lock (_lock) Receive(client, frame[2], frame.AsSpan(5, total - 7).ToArray());
                }
            }
        }
        catch (IOException) { }
        finally
        {
            lock (_lock) _clients.Remove(client);
            tcp.Dispose();
            Console.WriteLine($"switcher: #{client.No} disconnected");
        }
    }

    private void Receive(Client client, byte type, byte[] payload)
    {
        if (type != 0)
        {
            Console.WriteLine($"<- #{client.No} binary type {type}, {payload.Length} bytes");
            if (type == 3 && client.Upload is { } up)
            {
                up.Data.Write(payload);
                Send(client, "stillDataProgress", new JsonArray(up.Index, up.Data.Length));
            }
            return;
        }
        string text = Encoding.UTF8.GetString(payload).TrimEnd('\0');
        Console.WriteLine($"<- #{client.No} {text}");
        JsonObject? msg;
        try { msg = JsonNode.Parse(text) as JsonObject; } catch (JsonException) { msg = null; }
        string id = Str(msg?["id"]);
        var value = msg?["value"] as JsonArray ?? new JsonArray();
        switch (Str(msg?["type"]))
        {
            case "get": Get(client, id, value); break;
            case "set": if (!Act(client, id, value)) Set(id, value); break;
            default: Console.WriteLine($"   #{client.No}: not a get or set message, ignored"); break;
        }
    }

    private void Get(Client client, string id, JsonArray value)
    {
        if (id == "stillData") { SendStill(client, Int(value, 0), Str(value, 1)); return; }
        if (value.Count > 0 && _values.TryGetValue(Key(id, value[0]), out var indexed)) Send(client, id, indexed);
        else if (_values.TryGetValue(id, out var plain)) Send(client, id, plain);
        else if (value.Count == 0 && Indexed(id).ToList() is { Count: > 0 } all) all.ForEach(v => Send(client, id, v));
        else Console.WriteLine($"   #{client.No}: no value stored for {id}, no answer");
    }

    /// <summary>
    /// Stores and pushes a value. It is kept by index when the id has no plain value and its first
    /// element is a number that indexes (more elements follow, or the id is already indexed).
    /// A set without a value is a trigger that changes nothing here.
    /// </summary>
    private void Set(string id, JsonArray value)
    {
        if (value.Count == 0) { Console.WriteLine($"   {id}: nothing to store"); return; }
        bool byIndex = !_values.ContainsKey(id) && value[0]?.GetValueKind() == JsonValueKind.Number
                       && (value.Count > 1 || Indexed(id).Any());
        _values[byIndex ? Key(id, value[0]) : id] = value.DeepClone().AsArray();
        foreach (var c in _clients) Send(c, id, value);
    }

    /// <summary>Ids that are actions on other values. Returns false for a plain value.</summary>
    private bool Act(Client client, string id, JsonArray v)
    {
        switch (id)
        {
            case "cutTransition": Swap(); return true;
            case "autoTransition": _ = AutoTransitionAsync(); return true;
            case "recordStart":
                Set("recordDuration", new JsonArray(0));
                Set("recordStatus", new JsonArray(Int(v, 0) == 1 ? 2 : 1));
                return true;
            case "recordStop": Set("recordStatus", new JsonArray(0)); return true;
            case "liveStreamOutputEnable":
                Set(id, v);
                Set("liveStreamOutputStatus", new JsonArray(Int(v, 0), Flag(v, 1) ? 2 : 0));
                return true;
            case "playPause": Set("playStatus", new JsonArray(Int(v, 0), Int(v, 1))); return true;
            case "playOpen": Open(Int(v, 0), Str(v, 1)); return true;
            case "playClose":
                Set("playFileName", new JsonArray(Int(v, 0), ""));
                Set("playStatus", new JsonArray(Int(v, 0), 0));
                return true;
            case "playNext": StepFile(Int(v, 0), 1); return true;
            case "playPrev": StepFile(Int(v, 0), -1); return true;
            case "createGroup": MoveFile(Int(v, 0), Str(v, 2), Str(v, 1)); return true;
            case "joinGroup": MoveFile(Int(v, 0), Str(v, 1), Str(v, 2)); return true;
            case "moveGroup": MoveFile(Int(v, 0), Str(v, 1), Str(v, 3)); return true;
            case "renameGroup":
            case "removeGroup":
                var groups = Groups(Int(v, 0));
                int at = groups.FindIndex(g => g.Name == Str(v, 1));
                if (at < 0) return true;
                if (id == "renameGroup") groups[at] = (Str(v, 2), groups[at].Files);
                // A removed group's files stay on the storage, so they go back to the first group.
                else { var files = groups[at].Files; groups.RemoveAt(at); if (groups.Count > 0) groups[0].Files.AddRange(files); }
                SaveGroups(Int(v, 0), groups);
                return true;
            case "macroRunStart": Set("macroRunIndex", new JsonArray(Int(v, 0))); return true;
            case "macroRunStop": Set("macroRunIndex", new JsonArray(-1)); return true;
            case "macroRecordStart": EditMacro(v, keep: true); Set("macroRecordIndex", new JsonArray(Int(v, 0))); return true;
            case "macroRecordStop": Set("macroRecordIndex", new JsonArray(-1)); return true;
            case "macroInfo": EditMacro(v, keep: true); return true;
            case "removeMacro": EditMacro(v, keep: false); return true;
            case "still": _stillData.Remove(Int(v, 0)); return false;
            case "removeStill": _stillData.Remove(Int(v, 0)); Set("still", new JsonArray(Int(v, 0), "")); return true;
            case "stillBegin": client.Upload = (Int(v, 0), Str(v, 1), new MemoryStream()); return true;
            case "stillEnd":
                if (client.Upload is not { } up) return true;
                client.Upload = null;
                _stillData[up.Index] = up.Data.ToArray();
                Set("still", new JsonArray(up.Index, up.Name));
                return true;
            case "ptzPresetRecord": Set("ptzPresetRecordIndex", new JsonArray(Int(v, 0))); return true;
            case "ptzPresetRecordStop":
                int cam = Int(_values.GetValueOrDefault("ptzSelect"), 0, -1);
                int preset = Int(_values.GetValueOrDefault("ptzPresetRecordIndex"), 0, -1);
                if (cam >= 0 && preset >= 0)
                    Set("ptzPreset", new JsonArray(cam, (long)Num(_values.GetValueOrDefault(Key("ptzPreset", cam)), 1) | 1L << preset));
                Set("ptzPresetRecordIndex", new JsonArray(-1));
                return true;
            case "diskFormat": Set("diskFormatStatus", new JsonArray(100)); return true;
            default:
                // [index, value] changes the group kept by that index, [value] the plain group.
                if (GroupFields.TryGetValue(id, out var field) && v.Count > 0
                    && _values.TryGetValue(v.Count > 1 ? Key(field.Group, v[0]) : field.Group, out var group)
                    && v.Count - 1 + field.Place < group.Count)
                    group[v.Count - 1 + field.Place] = v[^1]!.DeepClone();
                return false;
        }
    }

    /// <summary>Fields and their place in the group value, after the group's index.</summary>
    private static readonly Dictionary<string, (string Group, int Place)> GroupFields = new()
    {
        ["autoSwitchingAudioSource"] = ("autoSwitchingAudio", 0),
        ["autoSwitchingAudioThreshold"] = ("autoSwitchingAudio", 1),
        ["autoSwitchingVideoAMapping"] = ("autoSwitchingVideo", 0),
        ["autoSwitchingVideoBMapping"] = ("autoSwitchingVideo", 1),
        ["autoSwitchingVideoABMapping"] = ("autoSwitchingVideo", 2),
        ["autoSwitchingVideoSwitchingPeriod"] = ("autoSwitchingVideo", 3),
        ["autoSwitchingVideoABPriority"] = ("autoSwitchingVideo", 4),
    };

    private void Swap()
    {
        var pgm = _values.GetValueOrDefault("pgmIndex") ?? new JsonArray(0);
        var pvw = _values.GetValueOrDefault("pvwIndex") ?? new JsonArray(0);
        Set("pgmIndex", pvw);
        Set("pvwIndex", pgm);
    }

    /// <summary>Runs for the rate stored for the current transition style, in seconds.</summary>
    private async Task AutoTransitionAsync()
    {
        double rate;
        lock (_lock)
        {
            string style = Str(_values.GetValueOrDefault("transitionStyle"), 0);
            rate = Num(_values.GetValueOrDefault("transition" + (style == "" ? "Mix" : style) + "Rate"), 0, 1);
            Set("transitionStatus", new JsonArray(1));
        }
        await Task.Delay(TimeSpan.FromSeconds(Math.Clamp(rate, 0, 10)));
        lock (_lock) { Swap(); Set("transitionStatus", new JsonArray(0)); }
    }

    // ---- Player groups: playGroups[player, name, count, files..., name, count, files...] ----

    private List<(string Name, List<string> Files)> Groups(int player)
    {
        var list = new List<(string, List<string>)>();
        var a = _values.GetValueOrDefault(Key("playGroups", player)) ?? new JsonArray();
        for (int i = 1; i + 1 < a.Count;)
        {
            string name = Str(a, i);
            int count = Int(a, i + 1);
            i += 2;
            var files = new List<string>();
            for (int j = 0; j < count && i < a.Count; j++) files.Add(Str(a, i++));
            list.Add((name, files));
        }
        return list;
    }

    private void SaveGroups(int player, List<(string Name, List<string> Files)> groups)
    {
        var a = new JsonArray(player);
        foreach (var (name, files) in groups)
        {
            a.Add(name);
            a.Add(files.Count);
            files.ForEach(f => a.Add(f));
        }
        _values[Key("playGroups", player)] = a;
        foreach (var c in _clients) Send(c, "playGroups", a);
    }

    /// <summary>Takes the file out of its group and puts it in the named one, made if missing.</summary>
    private void MoveFile(int player, string file, string group)
    {
        var groups = Groups(player);
        groups.ForEach(g => g.Files.Remove(file));
        int at = groups.FindIndex(g => g.Name == group);
        if (at < 0) { groups.Add((group, new List<string>())); at = groups.Count - 1; }
        groups[at].Files.Add(file);
        SaveGroups(player, groups);
    }

    /// <summary>Opens the next or previous file of the group that holds the open file.</summary>
    private void StepFile(int player, int step)
    {
        string current = Str(_values.GetValueOrDefault(Key("playFileName", player)), 1);
        var files = Groups(player).Select(g => g.Files).FirstOrDefault(f => f.Contains(current));
        if (files == null) return;
        int next = (files.IndexOf(current) + step + files.Count) % files.Count;
        Open(player, files[next]);
    }

    /// <summary>An opened file plays from its start.</summary>
    private void Open(int player, string file)
    {
        Set("playFileName", new JsonArray(player, file));
        Set("playProgress", new JsonArray(player, 0, ClipLength()));
    }

    private int ClipLength() => Int(_values.GetValueOrDefault("clipLength"), 0, 30);

    /// <summary>
    /// Once a second: recordDuration counts up while recordStatus is not 0, and each player that
    /// plays (playStatus 1) an opened file moves one second on, stopping (2) at the clip's end.
    /// Play after the end starts the clip again.
    /// </summary>
    private async Task ClockAsync()
    {
        while (true)
        {
            await Task.Delay(1000);
            lock (_lock)
            {
                if (Int(_values.GetValueOrDefault("recordStatus"), 0) != 0)
                    Set("recordDuration", new JsonArray(Int(_values.GetValueOrDefault("recordDuration"), 0) + 1));
                int length = ClipLength();
                foreach (var status in Indexed("playStatus").ToList())
                {
                    int player = Int(status, 0);
                    if (Int(status, 1) != 1 || Str(_values.GetValueOrDefault(Key("playFileName", player)), 1) == "") continue;
                    int elapsed = Int(_values.GetValueOrDefault(Key("playProgress", player)), 1) % length + 1;
                    Set("playProgress", new JsonArray(player, elapsed, length - elapsed));
                    if (elapsed >= length) Set("playStatus", new JsonArray(player, 2));
                }
            }
        }
    }

    /// <summary>macroInfos is a flat list of [index, name, notes] triples.</summary>
    private void EditMacro(JsonArray v, bool keep)
    {
        var a = _values.GetValueOrDefault("macroInfos") ?? new JsonArray();
        var macros = new SortedDictionary<int, (string, string)>();
        for (int i = 0; i + 2 < a.Count; i += 3) macros[Int(a, i)] = (Str(a, i + 1), Str(a, i + 2));
        if (keep) macros[Int(v, 0)] = (Str(v, 1), Str(v, 2));
        else macros.Remove(Int(v, 0));
        var list = new JsonArray();
        foreach (var (index, (name, notes)) in macros) { list.Add(index); list.Add(name); list.Add(notes); }
        Set("macroInfos", list);
    }

    /// <summary>Answers stillData with stillBegin[index,name,size], type-3 chunks and stillEnd.</summary>
    private void SendStill(Client client, int index, string name)
    {
        if (!_stillData.TryGetValue(index, out var data))
        {
            string path = Str(_values.GetValueOrDefault(Key("still", index)), 1);
            string file = path.StartsWith("/mnt/") ? Path.Combine(_storage, path[5..]) : "";
            data = File.Exists(file) ? File.ReadAllBytes(file) : Array.Empty<byte>();
        }
        Send(client, "stillBegin", new JsonArray(index, name, data.Length));
        for (int at = 0; at < data.Length; at += ChunkSize)
            Write(client, 3, data.AsSpan(at, Math.Min(ChunkSize, data.Length - at)), $"binary type 3, {Math.Min(ChunkSize, data.Length - at)} bytes");
        Send(client, "stillEnd", new JsonArray());
    }

    // ---- Values and framing ----

    private IEnumerable<JsonArray> Indexed(string id) =>
        _values.Where(kv => kv.Key.StartsWith(id + "#", StringComparison.Ordinal)).Select(kv => kv.Value);

    private static string Key(string id, JsonNode? index) => id + "#" + index?.ToJsonString();

    private static string Str(JsonNode? node) =>
        node is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : "";

    private static string Str(JsonArray? a, int i) => a != null && i < a.Count ? Str(a[i]) : "";

    private static double Num(JsonArray? a, int i, double fallback = 0) =>
        a != null && i < a.Count && a[i]?.GetValueKind() == JsonValueKind.Number
            ? double.Parse(a[i]!.ToJsonString(), CultureInfo.InvariantCulture) : fallback;

    private static int Int(JsonArray? a, int i, int fallback = 0) => (int)Num(a, i, fallback);

    private static bool Flag(JsonArray a, int i) =>
        i < a.Count && (a[i]?.GetValueKind() == JsonValueKind.True || Num(a, i) != 0);

    private void Send(Client client, string id, JsonArray value)
    {
        string json = new JsonObject { ["id"] = id, ["type"] = "status", ["value"] = value.DeepClone() }.ToJsonString();
        Write(client, 0, Encoding.UTF8.GetBytes(json), json);
    }

    /// <summary>Called under _lock, so frames to one client never interleave.</summary>
    private static void Write(Client client, byte type, ReadOnlySpan<byte> payload, string shown)
    {
        var frame = new byte[payload.Length + 7];
        frame[0] = 0xEB;
        frame[1] = 0xA6;
        frame[2] = type;
        BitConverter.TryWriteBytes(frame.AsSpan(3), (ushort)(payload.Length + 2));
        payload.CopyTo(frame.AsSpan(5));
        BitConverter.TryWriteBytes(frame.AsSpan(frame.Length - 2), Crc16Modbus(frame.AsSpan(0, frame.Length - 2)));
        try { client.Stream.Write(frame); Console.WriteLine($"-> #{client.No} {shown}"); }
        catch (Exception e) when (e is IOException or ObjectDisposedException) { }
    }

    /// <summary>CRC-16/Modbus: init 0xFFFF, reflected polynomial 0xA001, no final XOR.</summary>
    private static ushort Crc16Modbus(ReadOnlySpan<byte> data)
    {
        ushort crc = 0xFFFF;
        foreach (byte b in data)
        {
            crc ^= b;
            for (int j = 0; j < 8; j++) crc = (crc & 1) != 0 ? (ushort)(crc >> 1 ^ 0xA001) : (ushort)(crc >> 1);
        }
        return crc;
    }
}
