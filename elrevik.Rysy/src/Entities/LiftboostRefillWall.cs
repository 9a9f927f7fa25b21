/*
 * Ties an editor entity name to this class through the attribute and exposes a static GetFields
 * that describes the entity's editable fields.
 */
using Rysy;
using Rysy.Gui.FieldTypes;
using Rysy.Helpers;
using Rysy.LuaSupport;

namespace Celeste.Mod.elrevik.Rysy.Entities;

[CustomEntity("ElreVik/LiftboostRefillWall")]
public class LiftboostRefillWall : LonnEntity {
	/// <summary>
	/// Each default's literal fixes its property's C# type, such as float for RespawnTime, int for
	/// FreezeFrames and double for XSpeed, so editing a literal's suffix changes that type.
	/// </summary>
	public static FieldList GetFields() => new(new {
		width = 16f,
		height = 16f,
		_separator_refill = new PaddingField("entities.ElreVik/LiftboostRefillWall.attributes.separator.refill", true),
		RespawnTime = 2f,
		FreezeFrames = 3,
		DashRefill = 0,
		StaminaRefill = 110,
		_separator_liftboost = new PaddingField("entities.ElreVik/LiftboostRefillWall.attributes.separator.liftboost", true),
		XSpeed = 247d,
		YSpeed = -69d,
		LiftboostTimer = 0.2,
		RedirectX = true,
		_separator_visuals = new PaddingField("entities.ElreVik/LiftboostRefillWall.attributes.separator.visuals", true),
		FillColor = "0510D1",
		OutlineColor = "#5F8DF7",
		ArrowColor = "FFFFFF",
		_separator_entity = new PaddingField("entities.ElreVik/LiftboostRefillWall.attributes.separator.entity", true),
		FieldMode = false
	});
}
