/*
 * One configuration value: its core, its key and its text value.
 */
using Neul.Primitives;

namespace UeConfiguration
{
	public record UeConfigurationKeyValueItem(FirmwareCoreLogical Core, string Key, string Value);
}
