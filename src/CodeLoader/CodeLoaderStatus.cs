/*
 * Pairs the package section with its stage for a progress report.
 */
namespace CodeLoader
{
	public record CodeLoaderStatus(SectionType Section, SectionUpdateStatus Status);
}
