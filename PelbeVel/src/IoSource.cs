/*
 * Source and port ids of the I/O settings page, the keys of its name table. Inputs are 1-8 and the
 * aux inputs 4001-4004; internal sources sit above 99 so that they are never taken for physical
 * inputs; outputs are 2xxxx (SDI 20001/20002, HDMI 21001/21002, USB 22001) and the headphone
 * channel is 2301, as the mix-minus grid and the audio mixer use them.
 */
namespace PelbeVel;

public static class IoSource
{
    public const int Black = 0;
    public const int Input1 = 1;
    public const int Input2 = 2;
    public const int Input3 = 3;
    public const int Input4 = 4;
    public const int Input5 = 5;
    public const int Input6 = 6;
    public const int Input7 = 7;
    public const int Input8 = 8;

    public const int ColorBar = 1000;
    public const int Color = 2001;
    public const int Color2 = 2002;
    public const int MP = 3001;
    public const int MPK = 3002;
    public const int MP2 = 3011;
    public const int MP2K = 3012;
    public const int Aux = 4001;
    public const int Aux2 = 4002;
    public const int Aux3 = 4003;
    public const int Aux4 = 4004;
    public const int MultiSource = 5001;
    public const int Multiview = 9001;
    public const int Program = 10010;
    public const int Preview = 10011;
    public const int Clean = 10012;

    public const int SdiOut = 20001;
    public const int SdiOut2 = 20002;
    public const int HdmiOut = 21001;
    public const int HdmiOut2 = 21002;
    public const int UsbOut = 22001;
    public const int StreamingOut = 23001;
    public const int DpOut = 24001;

    public const int Mic1 = 1301;
    public const int Mic2 = 1302;
    public const int Mic3 = 1303;
    public const int Mic4 = 1304;
    public const int Headphone = 2301;
}
