// Stand-in for the Rysy editor's FieldList: turns an anonymous object into fields, in declaration order.
using System;
using System.Collections.Generic;
using System.Linq;
using Rysy.Gui.FieldTypes;

namespace Rysy.Helpers;

public sealed record Field(string Name, string Type, object Default);

public sealed class FieldList {
	public IReadOnlyList<Field> Fields { get; }

	public FieldList(object defaults) {
		Fields = defaults.GetType().GetProperties()
			.OrderBy(p => p.MetadataToken)
			.Select(p => ToField(p.Name, p.GetValue(defaults)))
			.ToList();
	}

	static Field ToField(string name, object value) => value switch {
		PaddingField padding => new Field(name, "separator", padding.Text),
		float => new Field(name, "float", value),
		int => new Field(name, "int", value),
		double => new Field(name, "double", value),
		bool => new Field(name, "bool", value),
		string => new Field(name, "string", value),
		_ => throw new NotSupportedException($"Field '{name}' has unsupported type {value?.GetType()}."),
	};
}
