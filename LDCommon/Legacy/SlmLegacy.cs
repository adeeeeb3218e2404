namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    public static class SlmLegacy
    {
        /// <summary>
        /// The name of a preamp as the calibration history shows it. The 831 family's own preamp
        /// has the meter family in its name.
        /// </summary>
        public static string GetPreampName(MeterType meterType, PreampType preampType)
        {
            switch (preampType)
            {
                case PreampType.LDPrm2103:
                    return "PRM2103";
                case PreampType.PT_FREE_HALFIN_CLASS1A:
                    return "1/2\" free-field Class 1A";
                case PreampType.PT_BODY_1P5IN_CSR:
                    return meterType == MeterType.M831 ? "831 body 1.5\" CSR" : "Body 1.5\" CSR";
                default:
                    return "Preamp " + (int)preampType;
            }
        }
    }
}
