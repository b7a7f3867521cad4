/*
 * Holds remote-control and titler settings: RemoteSettings is the stored form, Apply copies it
 * into RemoteControl and the shared TitlerConnection service, and Build reads them back into a new
 * RemoteSettings. The URI and URL helpers put the command path and optional key onto the web panel
 * address.
 */
using System;
using System.Net.Sockets;
using System.Text.Json;

namespace PelbeVel;

public class RemoteSettings
{
    public bool ControlEnabled { get; set; }
    public bool TitlerEnabled { get; set; } = true;
    public string TitlerAddress { get; set; } = "127.0.0.1:5005";
    public string TitlerKey { get; set; } = "";
    public string ControlKey { get; set; } = "";
}

public static class RemoteControl
{
    public static bool ControlEnabled { get; set; }

    // Kljuc se dodaje u kontrolni URL. Prazan = bez zastite (lan/test).
    public static string ControlKey { get; set; } = "";

    public static string BuildControlUri(string commands)
    {
        // Example: commands "a b" give /control?cmd=a%20b, followed by an escaped key parameter
        // when a key is set.
        var uri = $"/control?cmd={Uri.EscapeDataString(commands)}";
        if (!string.IsNullOrEmpty(ControlKey))
            uri += $"&key={Uri.EscapeDataString(ControlKey)}";
        return uri;
    }

    public static string BuildControlUrl(MainViewModel vm, string uri)
        => (vm?.WebPanelUrl ?? "http://localhost:5050").TrimEnd('/') + uri;

    // Svi API poslovi i Preferences metod jednako primenjuju status kroz ovu tacku.
    public static void Apply(RemoteSettings settings)
    {
        // A null argument applies the defaults of a new RemoteSettings.
        settings ??= new RemoteSettings();
        var service = TitlerConnection.Service;
        service.Enabled = settings.TitlerEnabled;
        // A blank titler address falls back to the same default RemoteSettings uses; others are
        // trimmed.
        service.Address = string.IsNullOrWhiteSpace(settings.TitlerAddress) ? "127.0.0.1:5005" : settings.TitlerAddress.Trim();
        service.ControlKey = settings.TitlerKey ?? "";
        ControlEnabled = settings.ControlEnabled;
        ControlKey = settings.ControlKey ?? "";
    }

    public static RemoteSettings Build()
    {
        var service = TitlerConnection.Service;
        return new RemoteSettings
        {
            TitlerEnabled = service.Enabled,
            TitlerAddress = service.Address,
            TitlerKey = service.ControlKey,
            ControlEnabled = ControlEnabled,
            ControlKey = ControlKey
        };
    }
}
