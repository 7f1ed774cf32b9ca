/*
 * Holds one firmware package as immutable data. Empty has chip Any and no images, keys or
 * front-end bytes, and the With methods return copies with one part replaced.
 */
using System.Collections.Immutable;
using Neul.Primitives;
using UeConfiguration;

namespace Neul.FirmwarePackageService
{
	/// <summary>
	/// A firmware package: the core images, the general configuration and the front-end data.
	/// </summary>
	public record PackageInfo(ChipType TargetChip,
		ImmutableDictionary<FirmwareCoreLogical, ImmutableArray<byte>> Images,
		UeConfigurationSet Configuration,
		ImmutableArray<byte> FrontEnd)
	{
		public static PackageInfo Empty { get; } = new PackageInfo(ChipType.Any,
			ImmutableDictionary<FirmwareCoreLogical, ImmutableArray<byte>>.Empty, UeConfigurationSet.Empty, ImmutableArray<byte>.Empty);

		/// <summary>
		/// The with-expression keeps every other part of this package; the original is unchanged.
		/// </summary>
		public PackageInfo WithConfiguration(UeConfigurationSet configuration) => this with { Configuration = configuration };

		public PackageInfo WithFrontEnd(ImmutableArray<byte> frontEnd) => this with { FrontEnd = frontEnd };
	}
}
