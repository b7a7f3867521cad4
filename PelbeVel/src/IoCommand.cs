/*
 * The protocol ids of the I/O settings page: the commands IoSetupViewModel requests, binds and
 * matches replies against. They are constants so they can serve as case labels. An id ending in
 * List gives the ids a setting exists for, and one ending in Range gives the options of one of them.
 */
namespace PelbeVel;

public static class IoCommand
{
    public const string InputList = "inputList";
    public const string InputModeSource = "inputModeSource";
    public const string InputModeSourceList = "inputModeSourceList";
    public const string InputModeSourceRange = "inputModeSourceRange";
    /// <summary>The port type of an input; "Range" appended gives its options.</summary>
    public const string InputExternalPortType = "inputExternalPortType";
    public const string InputExternalPortTypeRange = "inputExternalPortTypeRange";
    /// <summary>The port type of an aux input (4001-4004); "Range" appended gives its options.</summary>
    public const string AuxType = "auxType";
    public const string AuxTypeRange = "auxTypeRange";
    public const string ColorSpace = "colorSpace";
    public const string ColorSpaceRange = "colorSpaceRange";
    public const string OutFormat = "outFormat";
    public const string OutFormatList = "outFormatList";
    public const string OutSourceList = "outSourceList";
    public const string OutSourceRange = "outSourceRange";
    public const string AudioMixerOutSourceList = "audioMixerOutSourceList";
    public const string AudioMixerOutSourceRange = "audioMixerOutSourceRange";
    public const string AudioMixerInputSourceList = "audioMixerInputSourceList";
    public const string AudioMixerMixMinus = "audioMixerMixMinus";
    public const string LandscapeMode = "landscapeMode";
    public const string LandscapeInputRotate = "landscapeInputRotate";

    public const string RtmpPullInputUrl = "rtmpPullInputUrl";
    public const string RtmpPullInputKey = "rtmpPullInputKey";
    public const string RtmpPullInputBufferDuration = "rtmpPullInputBufferDuration";
    /// <summary>The connection status of an RTMP pull slot.</summary>
    public const string RtmpPullInputValue = "rtmpPullInputValue";
    public const string SrtListenerInputIpAddress = "srtListenerInputIpAddress";
    public const string SrtListenerInputPort = "srtListenerInputPort";
    public const string SrtListenerInputBufferDuration = "srtListenerInputBufferDuration";
    /// <summary>The connection status of an SRT listener slot.</summary>
    public const string SrtListenerInputValue = "srtListenerInputValue";
    public const string SrtCallerInputIpAddress = "srtCallerInputIpAddress";
    public const string SrtCallerInputPort = "srtCallerInputPort";
    public const string SrtCallerInputStreamId = "srtCallerInputStreamId";
    public const string SrtCallerInputBufferDuration = "srtCallerInputBufferDuration";
    /// <summary>The connection status of an SRT caller slot.</summary>
    public const string SrtCallerInputValue = "srtCallerInputValue";
}
