/*
 * Holds one switcher found by discovery, with its address and whether it is on USB; ToString puts
 * a non-blank device name before the display name.
 */
namespace PelbeVel;

public sealed class DiscoveredDevice
{
    public DiscoveredDevice(string address, bool isUsb, string displayName)
    {
        Address = address;
        IsUsb = isUsb;
        DisplayName = displayName;
    }

    public string Address { get; }
    public bool IsUsb { get; }
    public string DisplayName { get; }
    public string? DeviceName { get; set; }

    public override string ToString()
    {
        if (!string.IsNullOrWhiteSpace(DeviceName) )
            return $"{DeviceName} – {DisplayName}";
        return DisplayName;
    }
}
