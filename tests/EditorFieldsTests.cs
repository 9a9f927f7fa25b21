/*
 * Checks the editor's field list through EditorHost.Describe. Each line is a field's name, type
 * and default, split by tabs; separators carry a translation key in place of a default. An unknown
 * id gives a single message line.
 */
using Elrevik.Editor;
using Xunit;

namespace Elrevik.Tests;

public class EditorFieldsTests {
	/// <summary>
	/// Assert.Equal compares element by element, so fields must keep their declared order, with
	/// each separator before its group.
	/// </summary>
	[Fact]
	public void LiftboostRefillWallListsFieldsInOrderWithLiteralTypesAndDefaults() =>
		Assert.Equal(new[] {
			"width\tfloat\t16", "height\tfloat\t16",
			"_separator_refill\tseparator\tentities.ElreVik/LiftboostRefillWall.attributes.separator.refill",
			"RespawnTime\tfloat\t2", "FreezeFrames\tint\t3", "DashRefill\tint\t0", "StaminaRefill\tint\t110",
			"_separator_liftboost\tseparator\tentities.ElreVik/LiftboostRefillWall.attributes.separator.liftboost",
			"XSpeed\tdouble\t247", "YSpeed\tdouble\t-69", "LiftboostTimer\tdouble\t0.2", "RedirectX\tbool\ttrue",
			"_separator_visuals\tseparator\tentities.ElreVik/LiftboostRefillWall.attributes.separator.visuals",
			"FillColor\tstring\t0510D1", "OutlineColor\tstring\t#5F8DF7", "ArrowColor\tstring\tFFFFFF",
			"_separator_entity\tseparator\tentities.ElreVik/LiftboostRefillWall.attributes.separator.entity",
			"FieldMode\tbool\tfalse" }, EditorHost.Describe("ElreVik/LiftboostRefillWall"));

	[Fact]
	public void UnknownIdSaysNoSuchEntity() =>
		Assert.Equal(new[] { "No entity with id 'Nope/Missing'." }, EditorHost.Describe("Nope/Missing"));
}
