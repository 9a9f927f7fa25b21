using System.Linq;
using Elrevik.Editor;
using Xunit;

namespace Elrevik.Tests;

public class EditorFieldsTests {
	[Fact]
	public void LiftboostRefillWallListsFieldsInOrderWithLiteralTypes() {
		var fields = EditorHost.Describe("ElreVik/LiftboostRefillWall").Select(l => l.Split('\t')).ToList();
		Assert.Equal(new[] { "width", "height", "_separator_refill", "RespawnTime", "FreezeFrames", "DashRefill",
			"StaminaRefill", "_separator_liftboost", "XSpeed", "YSpeed", "LiftboostTimer", "RedirectX",
			"_separator_visuals", "FillColor", "OutlineColor", "ArrowColor", "_separator_entity", "FieldMode" },
			fields.Select(f => f[0]));
		string TypeOf(string name) => fields.Single(f => f[0] == name)[1];
		Assert.Equal("float", TypeOf("width"));
		Assert.Equal("int", TypeOf("FreezeFrames"));
		Assert.Equal("double", TypeOf("XSpeed"));
		Assert.Equal("bool", TypeOf("RedirectX"));
		Assert.Equal("string", TypeOf("FillColor"));
		Assert.Equal(4, fields.Count(f => f[1] == "separator" && f[0].StartsWith("_separator_")));
	}

	[Fact]
	public void UnknownIdSaysNoSuchEntity() =>
		Assert.Equal(new[] { "No entity with id 'Nope/Missing'." }, EditorHost.Describe("Nope/Missing"));
}
