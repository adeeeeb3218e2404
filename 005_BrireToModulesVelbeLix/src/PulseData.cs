/*
 * Pulse timing and level results as plain floats, followed by a set number and two short flags.
 */
using System;

namespace BrireTo.Modules.VelbeLix
{
    [Serializable]
    public struct PulseData
    {
        public float RiseTime; // milli-seconds
        public float FallTime;
        public float OnTime;
        public float OffTime;
        public float PlateauTime;
        public float Overshoot; // %
        public float Level; // dB
        public int SetNumber;
        public short Flag0;
        public short Flag1;
    }
}
