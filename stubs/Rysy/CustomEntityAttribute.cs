// Stand-in for the Rysy editor's CustomEntity attribute: ties entity ids to a class.
using System;

namespace Rysy;

[AttributeUsage(AttributeTargets.Class)]
public sealed class CustomEntityAttribute : Attribute {
	public string[] Ids { get; }

	public CustomEntityAttribute(params string[] ids) => Ids = ids;
}
