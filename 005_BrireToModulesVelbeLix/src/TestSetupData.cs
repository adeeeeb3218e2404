using System;
using System.Runtime.InteropServices;

namespace BrireTo.Modules.VelbeLix
{
    /// <summary>
    /// The equipment of one audiometer test. Mic holds one microphone per legacy coupler slot,
    /// Phone the supra-aural, insert and circumaural earphones in that order.
    /// </summary>
    [Serializable]
    public struct TestSetupData
    {
        public SlmInfo Slm;
        public PreampInfo Preamp;
        public CalibratorInfo Calibrator;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)]
        public MicrophoneInfo[] Mic;

        public MastoidInfo Mastoid;
        public AudiometerInfo Audiometer;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public EarphoneInfo[] Phone;

        public VibratorInfo Vibrator;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public SpeakerInfo[] Speaker;
    }
}
