/*
 * Chart kinds; Frequency is another name for FFT, both value 0.
 */
namespace BrireTo.SelmeVex.G4.Core {
    public enum GraphTypes {
        FFT,
        Tonality,
        Frequency = FFT
    }
}
