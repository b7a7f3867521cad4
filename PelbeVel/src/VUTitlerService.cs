/*
 * Talks to a separate titling application over local HTTP. It queries /json for reachability and
 * template data, /commands for the command catalogue, and /control with query parameters to run an
 * action. TitlerConnection holds the single service and polls every two seconds, raising
 * ConnectionChanged on each change and refetching the catalogue when the link returns.
 * SendCommandAsync refuses to send until a check has set IsConnected.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace PelbeVel
{
    /// <summary>
    /// One template entry from /json: its trimmed name, its module names in document order, and
    /// whether it was reported visible.
    /// </summary>
    public sealed class TitlerTemplateInfo
    {
        public string Name { get; set; } = "";
        public List<string> Modules { get; } = new List<string>();
        public bool Visible { get; set; }
    }

    /// <summary>
    /// Client for the FENVONEX Titler HTTP control interface.
    /// </summary>
    public class VUTitlerService
    {
        /// <summary>
        /// Shared by every instance; the 2-second timeout bounds each poll and command, and a
        /// timeout surfaces as an exception that the callers below catch.
        /// </summary>
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };

        string _address = "127.0.0.1:5005";
        public string Address
        {
            get { return _address; }
            set { _address = CleanAddress(value); }
        }

        public string ControlKey { get; set; } = "";

        public bool Enabled { get; set; } = true;

        public bool IsConnected { get; private set; }
        public event Action<bool> ConnectionChanged;

        /// <summary>
        /// Reduces the input to host:port by dropping any scheme and any path,
        /// query or fragment.
        /// </summary>
        public static string CleanAddress(string text)
        {
            string address = (text ?? "").Trim();
            int scheme = address.IndexOf("://", StringComparison.Ordinal);
            if (scheme >= 0) address = address.Substring(scheme + 3);
            int suffix = address.IndexOfAny(new[] { '/', '?', '#' });
            return suffix < 0 ? address : address.Substring(0, suffix);
        }

        /// <summary>
        /// Being disabled, a non-success status, a timeout or a network error all count as
        /// disconnected, and the state is updated through SetConnected either way.
        /// </summary>
        public async Task<bool> CheckConnectionAsync()
        {
            bool ok = false;
            if (Enabled)
            {
                try
                {
                    var resp = await Http.GetAsync("http://" + Address + "/json");
                    ok = resp.IsSuccessStatusCode;
                }
                catch { ok = false; }
            }
            SetConnected(ok);
            return ok;
        }

        void SetConnected(bool ok)
        {
            // Only real changes raise ConnectionChanged, so subscribers see one event per
            // transition rather than one per poll.
            if (ok == IsConnected) return;
            IsConnected = ok;
            ConnectionChanged?.Invoke(ok);
        }

        /// <summary>
        /// Template names with their visible flags and module names, parsed from the
        /// same /json document used by the connection check.
        /// </summary>
        public async Task<List<TitlerTemplateInfo>> GetTemplateInfosAsync()
        {
            var templates = new List<TitlerTemplateInfo>();
            if (!Enabled) return templates;
            try
            {
                string json = await Http.GetStringAsync("http://" + Address + "/json");
                using JsonDocument doc = JsonDocument.Parse(json);
                // A missing or non-array templates property gives an empty list, as does any
                // network or parse error caught below.
                if (!doc.RootElement.TryGetProperty("templates", out JsonElement arr) ||
                    arr.ValueKind != JsonValueKind.Array)
                    return templates;

                foreach (JsonElement t in arr.EnumerateArray())
                {
                    var info = new TitlerTemplateInfo();
                    if (t.TryGetProperty("name", out JsonElement name))
                        info.Name = (name.GetString() ?? "").Trim();
                    // Only a JSON true marks a template visible; a string "true" or the number 1
                    // leaves it false.
                    if (t.TryGetProperty("visible", out JsonElement vis) &&
                        vis.ValueKind == JsonValueKind.True)
                        info.Visible = true;
                    if (t.TryGetProperty("modules", out JsonElement modules) &&
                        modules.ValueKind == JsonValueKind.Array)
                    {
                        foreach (JsonElement m in modules.EnumerateArray())
                        {
                            // Unnamed or empty-named modules are skipped. A module that is not an
                            // object throws here, which ends parsing and returns the templates
                            // gathered so far.
                            if (m.TryGetProperty("name", out JsonElement mn))
                            {
                                string mod = mn.GetString();
                                if (!string.IsNullOrEmpty(mod)) info.Modules.Add(mod);
                            }
                        }
                    }
                    if (info.Name.Length > 0) templates.Add(info);
                }
            }
            catch { }
            return templates;
        }

        public async Task<string> GetCommandsJsonAsync()
        {
            // Null covers disabled, non-success and failed requests alike; the monitor passes it
            // straight to TitlerCommandCatalog.TryApply.
            if (!Enabled) return null;
            try
            {
                var resp = await Http.GetAsync("http://" + Address + "/commands");
                return resp.IsSuccessStatusCode ? await resp.Content.ReadAsStringAsync() : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns null on success and a readable message otherwise. Blank template or module
        /// values are omitted, the action is always sent, and every value is URL-escaped. Example:
        /// template "Lower Third" with action "show" gives
        /// /control?template=Lower%20Third&amp;action=show.
        /// </summary>
        public async Task<string> SendCommandAsync(string template, string module, string action, string value)
        {
            if (!Enabled) return "FENVONEX Titler control is switched off (Settings → Remote)";
            if (!IsConnected) return "FENVONEX Titler is not reachable at " + Address;

            var parts = new List<string>(5);
            if (!string.IsNullOrWhiteSpace(template))
                parts.Add("template=" + Uri.EscapeDataString(template));
            if (!string.IsNullOrWhiteSpace(module))
                parts.Add("module=" + Uri.EscapeDataString(module));
            parts.Add("action=" + Uri.EscapeDataString(action));
            if (!string.IsNullOrEmpty(value))
                parts.Add("value=" + Uri.EscapeDataString(value));
            if (!string.IsNullOrEmpty(ControlKey))
                parts.Add("key=" + Uri.EscapeDataString(ControlKey));

            string url = "http://" + Address + "/control?" + string.Join("&", parts);
            try
            {
                var resp = await Http.GetAsync(url);
                // Success needs both a 2xx status and a body that ReadError accepts, so a 2xx
                // reply of {"ok":false} still reports an error.
                string error = ReadError(await resp.Content.ReadAsStringAsync());
                return resp.IsSuccessStatusCode && error == null
                    ? null
                    : "FENVONEX Titler: " + (error ?? $"HTTP {(int)resp.StatusCode}");
            }
            catch (Exception ex)
            {
                // Only a thrown exception marks the link down here; an HTTP error reply leaves
                // IsConnected unchanged.
                SetConnected(false);
                return "FENVONEX Titler send failed: " + ex.Message;
            }
        }

        /// <summary>
        /// Returns null for a body that is not a parseable JSON object, or that has ok set to true.
        /// Otherwise it returns the error string, or "error" when that is missing or null. Example:
        /// {"ok":false,"error":"no such template"} gives "no such template".
        /// </summary>
        static string ReadError(string body)
        {
            try
            {
                using JsonDocument doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                if (root.TryGetProperty("ok", out JsonElement ok) && ok.ValueKind == JsonValueKind.True)
                    return null;
                return root.TryGetProperty("error", out JsonElement err) ? err.GetString() ?? "error" : "error";
            }
            catch { return null; }
        }
    }

    /// <summary>
    /// One shared connection to FENVONEX Titler for the whole controller, kept fresh
    /// by a background monitor.
    /// </summary>
    public static class TitlerConnection
    {
        public static VUTitlerService Service { get; } = new VUTitlerService();

        static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(2);
        static int _started;

        public static void StartMonitor()
        {
            // Interlocked.Exchange lets only the first caller start the loop; later calls return
            // at once.
            if (Interlocked.Exchange(ref _started, 1) == 1) return;
            // The task is not awaited; the loop never exits and runs for the life of the process.
            MonitorAsync();
        }

        // The command catalogue is refetched whenever the connection comes back up.
        static async Task MonitorAsync()
        {
            bool wasConnected = false;
            for (; ; )
            {
                try
                {
                    bool ok = await Service.CheckConnectionAsync();
                    // The catalogue is fetched only on a false-to-true transition, which includes
                    // the first successful poll.
                    if (ok && !wasConnected)
                        TitlerCommandCatalog.TryApply(await Service.GetCommandsJsonAsync(),
                                                      "the running FENVONEX Titler (" + Service.Address + ")");
                    wasConnected = ok;
                }
                catch { }
                // The delay sits outside the try, so a failing check still waits the full interval
                // before the next attempt.
                await Task.Delay(CheckInterval);
            }
        }
    }
}
