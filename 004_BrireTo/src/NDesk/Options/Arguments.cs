/*
 * Option callback delegate, and whether an option takes no value, an optional value or a required
 * value.
 */
namespace NDesk.Options
{
	public delegate void OptionAction<TKey, TValue>(TKey key, TValue value);
	public enum OptionValueType
	{
		None,
		Optional,
		Required,
	};
}
