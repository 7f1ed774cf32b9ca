/*
 * Selects a port speed; its one value takes the configured data baud.
 */
namespace CodeLoader
{
	public enum CodeLoaderBaud
	{
		DataBaud
	}
}
