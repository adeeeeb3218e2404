using System;

namespace BrireTo.Modules.VelbeLix
{
    /// <summary>
    /// Not marshaled with explicit attributes, so default layout rules apply.
    /// </summary>
    [Serializable]
    public struct EnvironmentInfo
    {
        public float Temperature; // Degrees C
        public short Humidity; // Percent Relative Humidity
        public float Pressure; 
    }
}
