namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>
    /// Baud rates of a meter on a serial (RS-232) port, in the meter's numbering. A rate's name is
    /// "Baud" followed by the rate.
    /// </summary>
    public enum RS232Baud
    {
        Baud1200 = 0,
        Baud2400,
        Baud4800,
        Baud9600,
        Baud19200,
        Baud38400,
        Baud57600,
        Baud115200
    }
}
