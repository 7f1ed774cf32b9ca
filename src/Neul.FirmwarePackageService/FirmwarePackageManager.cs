using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Neul.Primitives;
using UeConfiguration;

namespace Neul.FirmwarePackageService
{
	public static class FirmwarePackageManager
	{
		/// <summary>
		/// Reads a JSON package file; enums go by name, byte data is base64 and a part left out is empty.
		/// </summary>
		public static PackageInfo ReadPackage(string path)
		{
			var options = new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } };
			JsonNode json = JsonNode.Parse(File.ReadAllText(path));
			var images = json["Images"].Deserialize<Dictionary<FirmwareCoreLogical, byte[]>>(options) ?? new();
			var values = json["Configuration"].Deserialize<UeConfigurationKeyValueItem[]>(options) ?? [];
			return new PackageInfo(json["TargetChip"].Deserialize<ChipType?>(options) ?? ChipType.Any,
				images.ToImmutableDictionary(image => image.Key, image => image.Value.ToImmutableArray()),
				UeConfigurationSet.Empty with { Values = values.ToImmutableArray() },
				(json["FrontEnd"].Deserialize<byte[]>() ?? []).ToImmutableArray());
		}
	}
}
