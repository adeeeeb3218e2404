/*
 * Four kinds of test data, valued 0 to 3 in order.
 */
namespace BrireTo.Modules.VelbeLix
{
    public enum TestDataType
    {
        HearingLevel,
        FrequencyAccuracy,
        FrequencyModulation,
        NarrowBand
    };
}
