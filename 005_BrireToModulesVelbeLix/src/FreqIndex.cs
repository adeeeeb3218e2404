/*
 * Indexes of the 39 test frequencies, F31_5 = 0 through F20000 = 38, with Count equal to
 * NUMTOTFREQS. The first 25 end at F8000, matching NUMLOWFREQS, and the last 14 match NUMHIFREQS.
 */
namespace BrireTo.Modules.VelbeLix
{
    public enum FreqIndex
    {
        F31_5,
        F63,
        F120,
        F160,
        F200,
        F250,
        F315,
        F400,
        F500,
        F630,
        F750,
        F800,
        F1000,
        F1250,
        F1500,
        F1600,
        F2000,
        F2500,
        F3000,
        F3150,
        F4000,
        F5000,
        F6000,
        F6300,
        F8000,
        F9000,
        F10000,
        F11000,
        F11200,
        F12000,
        F12500,
        F13000,
        F14000,
        F15000,
        F16000,
        F17000,
        F18000,
        F19000,
        F20000,
        Count
    }
}
