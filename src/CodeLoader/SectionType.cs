/*
 * The part a report concerns; connecting and erasing report as Unknown.
 */
namespace CodeLoader
{
	public enum SectionType
	{
		Unknown,
		Image,
		Configuration,
		FrontEnd
	}
}
