namespace Keyence.AR.VncClient.Protocol
{
    /// <summary>
    /// Bank or burst number whose code positions are kept; kNotDraw singles out none and keeps all.
    /// </summary>
    internal enum BankNumber
    {
        kNotDraw = -1,
        kBank0 = 0,
        kBank1 = 1,
        kBank2 = 2,
        kBank3 = 3,
        kBank4 = 4,
        kBank5 = 5,
        kBank6 = 6,
        kBank7 = 7,
        kBank8 = 8,
        kBank9 = 9,
        kBank10 = 10,
        kBank11 = 11,
        kBank12 = 12,
        kBank13 = 13,
        kBank14 = 14,
        kBank15 = 15,
    }
}
