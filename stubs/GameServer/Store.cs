// Stand-in game server: all players and cities, in memory and (with --state FILE) in a JSON file between runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GameServer
{
	public class Store
	{
		public List<Player> Players = new List<Player>();
		public List<CityState> Cities = new List<CityState>();

		public Player ById(string id) { return id == null ? null : Players.FirstOrDefault(p => p.Id == id); }
		public Player ByDevice(string deviceId) { return string.IsNullOrEmpty(deviceId) ? null : Players.FirstOrDefault(p => p.DeviceId == deviceId); }
		public Player ByName(string name) { return string.IsNullOrEmpty(name) ? null : Players.FirstOrDefault(p => p.Name == name); }

		static readonly JsonSerializerOptions Options = new JsonSerializerOptions
		{
			IncludeFields = true,
			WriteIndented = true,
			Converters = { new PlainObjectConverter() },
		};

		public string Serialize() { return JsonSerializer.Serialize(this, Options); }

		public static Store Load(string file)
		{
			if (file == null || !File.Exists(file)) return new Store();
			return JsonSerializer.Deserialize<Store>(File.ReadAllText(file), Options) ?? new Store();
		}

		/// <summary>Writes text to file through a temporary file, so a crash never leaves half a file.</summary>
		public static void WriteFile(string file, string text)
		{
			string tmp = file + ".tmp";
			File.WriteAllText(tmp, text);
			File.Move(tmp, file, true);
		}

		/// <summary>Reads values typed object (settings, item powers...) back as plain long, double, string, bool, list, dictionary.</summary>
		class PlainObjectConverter : JsonConverter<object>
		{
			public override object Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
			{
				using var doc = JsonDocument.ParseValue(ref reader);
				return Json.Parse(doc.RootElement.GetRawText());
			}

			public override void Write(Utf8JsonWriter writer, object value, JsonSerializerOptions options)
			{
				writer.WriteRawValue(Json.Write(value));
			}
		}
	}
}
