namespace BrireTo.SelmeVex.LDCommon
{
    /// <summary>
    /// Holder of the constants the meter views import with "using static". The baud-rate sets the
    /// serial views list are the enums AnalogModemBaud and RS232Baud.
    /// </summary>
    public static class LDConstants
    {
    }
}
