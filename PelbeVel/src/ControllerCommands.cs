/*
 * Holds what the controller's remote commands act on: the main view model, the switcher client and
 * a way to ask for the device's host. The main window hands these over once at start-up.
 */
using System;
using System.Threading.Tasks;

namespace PelbeVel.WebApi;

public static class ControllerCommands
{
    public static MainViewModel? ViewModel { get; private set; }

    public static GoStreamClient? Client { get; private set; }

    /// <summary>Gives the host of the connected device, resolving the address box when needed.</summary>
    public static Func<Task<string?>>? GetDeviceHostAsync { get; private set; }

    public static void Initialize(MainViewModel viewModel, GoStreamClient client, Func<Task<string?>> getDeviceHost)
    {
        ViewModel = viewModel;
        Client = client;
        GetDeviceHostAsync = getDeviceHost;
    }
}
