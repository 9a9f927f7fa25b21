/*
 * Trigger that applies the text operations in its counters, sliders and flags attributes to the
 * session through SessionValuesParser. Timing matches the expression trigger: on entry, while
 * staying, or every frame in ControllerMode.
 */
using Celeste.Mod.Entities;
using Celeste.Mod.elrevik.Helpers;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.elrevik.Triggers;

[CustomEntity("ElreVik/SimpleSessionValuesTrigger")]
public class SimpleSessionValuesTrigger : Trigger
{
	private bool OnlyOnEnter;
	private bool ControllerMode;
	private bool RemoveAfterFirstEnter;

	private string flags;
	private string counters;
	private string sliders;

	private Session session;

	public SimpleSessionValuesTrigger(EntityData data, Vector2 offset)
		: base(data, offset)
	{
		counters = data.String("counters", "");
		flags = data.String("flags", "");
		sliders = data.String("sliders", "");

		OnlyOnEnter = data.Bool("onlyOnEnter", false);
		ControllerMode = data.Bool("ControllerMode", false);
		RemoveAfterFirstEnter = data.Bool("removeAfterFirstEnter", false);
	}

	public override void Removed(Scene scene)
	{
		base.Removed(scene);
		EntityGone();
	}
	public override void SceneEnd(Scene scene)
	{
		base.SceneEnd(scene);
		EntityGone();
	}

	private void EntityGone()
	{
		// Clears the parser caches for every string, not just this trigger's; later uses parse
		// again.
		SessionValuesParser.ClearCache();
	}

	public override void OnEnter(Player player)
	{
		// Stored before applying so DoExpr writes to this level's session.
		session = player.SceneAs<Level>()?.Session;
		base.OnEnter(player);

		if (OnlyOnEnter && !ControllerMode)
			DoExpr();
		// Removal follows the entry pass, so the operations still run once.
		if (RemoveAfterFirstEnter)
			player.Scene.Remove(this);
	}

	public override void OnStay(Player player)
	{
		base.OnStay(player);

		if (!OnlyOnEnter && !ControllerMode)
			DoExpr();
	}

	public override void Update()
	{
		// Fills the session for ControllerMode, where the player may never enter.
		session ??= (Engine.Scene as Level)?.Session;
		base.Update();
		if (ControllerMode)
			DoExpr();
	}

	private void DoExpr()
	{
		// Counters, then sliders, then flags. Each call does nothing while session is null or its
		// text is blank.
		SessionValuesParser.ApplyCounterOperations(counters, session);
		SessionValuesParser.ApplySliderOperations(sliders, session);
		SessionValuesParser.ApplyFlagOperations(flags, session);
	}
}
