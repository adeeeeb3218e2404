/*
 * Overlays every equipment record at offset zero, like a C union, so the struct is as large as its
 * largest member and writing one member overwrites the others; the reader must know which member
 * was stored.
 */
using System.Runtime.InteropServices;

namespace BrireTo.Modules.VelbeLix
{
    [StructLayout(LayoutKind.Explicit)]
    public struct EquipUnion
    {
        [FieldOffset(0)]
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 41)]
        public string CalTechnician;

        [FieldOffset(0)]
        public CalibratorInfo Calibrator;

        [FieldOffset(0)]
        public SlmInfo Slm;

        [FieldOffset(0)]
        public PreampInfo Preamp;

        [FieldOffset(0)]
        public EarphoneInfo Phone;

        [FieldOffset(0)]
        public MicrophoneInfo Mic;

        [FieldOffset(0)]
        public AudiometerInfo Audiometer;

        [FieldOffset(0)]
        public SpeakerInfo Speaker;

        [FieldOffset(0)]
        public VibratorInfo Vibrator;

        [FieldOffset(0)]
        public MastoidInfo Mastoid;
    }
}
