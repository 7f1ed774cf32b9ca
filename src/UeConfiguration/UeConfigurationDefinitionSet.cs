/*
 * A named, versioned group of configuration definitions, kept immutable.
 */
using System.Collections.Immutable;

namespace UeConfiguration
{
	public record UeConfigurationDefinitionSet(string Name, string Version, ImmutableArray<UeConfigurationDefinition> Definitions);
}
