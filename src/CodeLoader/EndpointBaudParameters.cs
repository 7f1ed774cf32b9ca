/*
 * Carries the baud rate that the endpoint opens its port at.
 */
namespace CodeLoader
{
	public record EndpointBaudParameters(int DataBaud);
}
