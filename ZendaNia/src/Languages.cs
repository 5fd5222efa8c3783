/*
 * Enumerates six languages, numbered 0 to 5 in declaration order.
 */
namespace ZendaNia
{
	public enum Languages
	{
		English,
		French,
		German,
		Spanish,
		Japanese,
		Chinese
	}
}
