namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>
    /// Baud rates of an HVM100 reached through an analog modem, in the meter's numbering. A rate's
    /// name is "Baud" followed by the rate; the two reserved codes are not rates.
    /// </summary>
    public enum AnalogModemBaud
    {
        Baud300 = 0,
        Baud1200,
        Baud2400,
        Baud4800,
        Baud9600,
        RESERVED1,
        RESERVED2,
        Baud19200,
        Baud38400
    }
}
