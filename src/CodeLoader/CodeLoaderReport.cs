/*
 * One progress report: a text message with its section and stage.
 */
namespace CodeLoader
{
	public record CodeLoaderReport(string Message, CodeLoaderStatus Status);
}
