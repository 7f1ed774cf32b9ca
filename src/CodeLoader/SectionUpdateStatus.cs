/*
 * Report stages: Active when a request goes out, Complete once answered OK.
 */
namespace CodeLoader
{
	public enum SectionUpdateStatus
	{
		Active,
		Complete
	}
}
