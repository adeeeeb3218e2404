/*
 * Names three kinds of broadband data, valued 0 to 2 in declaration order.
 */
namespace BrireTo.Modules.VelbeLix
{
    public enum BroadBandDataType
	{
        Analog,
        Analog1000Hz,
        Fft
	}
}
