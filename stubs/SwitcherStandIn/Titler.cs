/*
 * Stand-in for the titling program's HTTP control interface (default 127.0.0.1:5005). It holds
 * its templates, their visible states and their text modules in memory, starting from state.json.
 *   GET /json      {"templates":[{"name","visible","modules":[{"name","text"}]}]}
 *   GET /commands  {"commands":[{"name","target","value","description"}]}: the actions below
 *   GET /control?template=&module=&action=&value=[&key=]  {"ok":true} or {"ok":false,"error":..}
 * The key is checked only when the stand-in is started with --key, as the program sends one only
 * when its own key setting is filled in.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace SwitcherStandIn;

public sealed class Titler(JsonObject state, string key)
{
    private readonly object _lock = new();
    private readonly JsonArray _templates = state["templates"]!.DeepClone().AsArray();

    /// <summary>Name, target (global/template/module), value kind and description of each action.</summary>
    private static readonly (string Name, string Target, string Value, string Description)[] Actions =
    {
        ("show", "template", "none", "Shows the template."),
        ("hide", "template", "none", "Hides the template."),
        ("toggle", "template", "none", "Shows the template if hidden, hides it if shown."),
        ("hideall", "global", "none", "Hides every template."),
        ("text", "module", "text", "Sets the text of a module."),
    };

    public async Task RunAsync(string host, int port)
    {
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://{host}:{port}/");
        listener.Start();
        Console.WriteLine($"titler: listening on http://{host}:{port}/");
        while (true)
        {
            var context = await listener.GetContextAsync();
            var request = context.Request;
            var (status, body) = request.Url!.AbsolutePath switch
            {
                "/json" => (200, Json()),
                "/commands" => (200, Commands()),
                "/control" => Control(request.QueryString),
                _ => (404, new JsonObject { ["ok"] = false, ["error"] = "not found" }),
            };
            string text = body.ToJsonString();
            Console.WriteLine($"titler: {request.HttpMethod} {request.Url.PathAndQuery} -> {status} {text}");
            var bytes = Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    private JsonObject Json()
    {
        lock (_lock) return new JsonObject { ["templates"] = _templates.DeepClone() };
    }

    private static JsonObject Commands() => new()
    {
        ["commands"] = new JsonArray(Actions.Select(a => (JsonNode)new JsonObject
        {
            ["name"] = a.Name, ["target"] = a.Target, ["value"] = a.Value, ["description"] = a.Description,
        }).ToArray()),
    };

    private (int, JsonObject) Control(System.Collections.Specialized.NameValueCollection query)
    {
        (int, JsonObject) Fail(int status, string error) => (status, new JsonObject { ["ok"] = false, ["error"] = error });
        if (key.Length > 0 && query["key"] != key) return Fail(403, "wrong key");
        string action = query["action"] ?? "";
        var known = Actions.FirstOrDefault(a => a.Name == action);
        if (known.Name == null) return Fail(400, "unknown action " + action);
        lock (_lock)
        {
            if (action == "hideall")
            {
                foreach (var t in _templates) t!["visible"] = false;
                return (200, new JsonObject { ["ok"] = true });
            }
            var template = _templates.FirstOrDefault(t => (string?)t!["name"] == query["template"]);
            if (template == null) return Fail(404, "no such template " + query["template"]);
            if (action == "text")
            {
                var module = template["modules"]!.AsArray().FirstOrDefault(m => (string?)m!["name"] == query["module"]);
                if (module == null) return Fail(404, "no such module " + query["module"]);
                module["text"] = query["value"] ?? "";
            }
            else
                template["visible"] = action == "show" || (action == "toggle" && template["visible"]?.GetValue<bool>() != true);
        }
        return (200, new JsonObject { ["ok"] = true });
    }
}
