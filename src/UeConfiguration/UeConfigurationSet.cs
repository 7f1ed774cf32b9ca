/*
 * Configuration values with their definitions. Empty has a blank name and version and no
 * definitions or values; ReadPackage starts from it and replaces only Values.
 */
using System.Collections.Immutable;

namespace UeConfiguration
{
	public record UeConfigurationSet(UeConfigurationDefinitionSet Definitions, ImmutableArray<UeConfigurationKeyValueItem> Values)
	{
		public static UeConfigurationSet Empty { get; } = new UeConfigurationSet(
			new UeConfigurationDefinitionSet(string.Empty, string.Empty, ImmutableArray<UeConfigurationDefinition>.Empty),
			ImmutableArray<UeConfigurationKeyValueItem>.Empty);
	}
}
