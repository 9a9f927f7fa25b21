// Editor host: loads the plug-in like the editor would and lists an entity's fields.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Rysy.Helpers;
using Rysy.Mods;

namespace Elrevik.Editor;

public static class EditorHost {
	static readonly Lazy<Assembly> Plugin = new(() => {
		Assembly assembly = Assembly.Load("elrevik.Rysy");
		ModLoader.LoadModule(assembly);
		return assembly;
	});

	// One line per field: name, field type, default (a separator's default is its text).
	public static List<string> Describe(string entityId) {
		FieldList fields = ModLoader.GetFields(Plugin.Value, entityId);
		if (fields == null)
			return new List<string> { $"No entity with id '{entityId}'." };
		var lines = new List<string>();
		foreach (Field field in fields.Fields)
			lines.Add($"{field.Name}\t{field.Type}\t{Format(field.Default)}");
		return lines;
	}

	static string Format(object value) => value is bool b
		? (b ? "true" : "false")
		: Convert.ToString(value, CultureInfo.InvariantCulture);
}

public static class Program {
	public static void Main(string[] args) {
		foreach (string entityId in args) {
			Console.WriteLine($"== {entityId}");
			foreach (string line in EditorHost.Describe(entityId))
				Console.WriteLine(line);
		}
	}
}
