/*
 * Device-type numbers that some windows compare with DeviceCapabilities.Current.DeviceType. None of
 * them is a key of the device profile table.
 */
namespace PelbeVel;

public static class DeviceTypes
{
    public const int Whitebox = 8;
    public const int WhiteboxOG = 9;
    public const int Full = 10;
    public const int ViewerOnly = 11;
    public const int IPRO = 13;
}
