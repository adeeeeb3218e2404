namespace BrireTo.Modules.VelbeLix.DataAccess
{
    /// <summary>
    /// Transducers.TransducerType, and the transducer type column of the converted test results.
    /// </summary>
    public enum TransducerType
    {
        SupraAural = 0,
        Insert = 1,
        CircumAural = 2,
        Vibrator = 3,
        Speaker = 4
    }
}
