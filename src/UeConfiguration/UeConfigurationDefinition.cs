/*
 * Declares a configuration definition type that has no members.
 */
namespace UeConfiguration
{
	public class UeConfigurationDefinition
	{
	}
}
