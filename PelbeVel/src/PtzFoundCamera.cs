/*
 * A camera found by the PTZ camera search (ptzList) or the selected camera's own address. Value
 * equality (record) lets PtzViewModel skip rebuilding an unchanged list; Display is the text the
 * found-camera list shows.
 */
namespace PelbeVel;

public sealed record PtzFoundCamera(string Protocol, string Ip, int Port, string Display)
{
    public override string ToString() => Display;
}
