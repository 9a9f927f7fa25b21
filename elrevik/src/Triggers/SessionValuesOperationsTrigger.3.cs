/*
 * Trigger that evaluates an NCalc expression through GenericNCalcExpressions and writes the result
 * to one session counter, slider or flag named by the "counter" attribute. It runs once on entry,
 * every frame while the player stays, or, in ControllerMode, every frame from Update whether or
 * not the player is inside. The expression is registered when the trigger is added and removed
 * when it leaves or the scene ends.
 */
using Celeste.Mod.Entities;
using Celeste.Mod.elrevik.Helpers;
using Microsoft.Xna.Framework;
using System;

namespace Celeste.Mod.elrevik.Triggers;

[CustomEntity("ElreVik/SessionValuesOperationsTrigger")]
public class SessionValuesOperationsTrigger : Trigger
{
	private enum Mode
	{
		Counter, Slider, Flag
	}

	private Mode mode = Mode.Counter;
	private bool OnlyOnEnter;
	private bool ControllerMode;
	private bool RemoveAfterFirstEnter;
	private string expression = "0";
	private string name;
	private Session session;

	public SessionValuesOperationsTrigger(EntityData data, Vector2 offset)
		: base(data, offset)
	{
		mode = data.Enum("Mode", Mode.Counter);
		name = data.Attr("counter", "");
		expression = data.Attr("expression", "0");
		OnlyOnEnter = data.Bool("onlyOnEnter", false);
		ControllerMode = data.Bool("ControllerMode", false);
		RemoveAfterFirstEnter = data.Bool("removeAfterFirstEnter", false);
	}

	public override void Added(Scene scene)
	{
		base.Added(scene);
		GenericNCalcExpressions.CreateExpression(expression);
	}

	public override void Removed(Scene scene)
	{
		base.Removed(scene);
		// Removal goes by expression text, so other triggers sharing that text lose the stored
		// instance too; Evaluate rebuilds it on their next use.
		EntityGone();
	}
	public override void SceneEnd(Scene scene)
	{
		base.SceneEnd(scene);
		EntityGone();
	}

	private void EntityGone()
	{
		GenericNCalcExpressions.RemoveExpression(expression);
	}

	public override void OnEnter(Player player)
	{
		// Captured before evaluating so DoExpr writes to this level's session.
		session = player.SceneAs<Level>()?.Session;
		base.OnEnter(player);

		// In ControllerMode, entry and stay do nothing, because Update does the work.
		if (OnlyOnEnter && !ControllerMode)
			DoExpr();
		// Removal comes after the entry evaluation, so an enter-only trigger still runs once.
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
		if (mode == Mode.Counter)
		{
			// A failed evaluation writes the fallback: 0 here, 0f for sliders, false for flags.
			session?.SetCounter(name, GenericNCalcExpressions.Evaluate(expression, 0));
		}
		else if (mode == Mode.Slider)
		{
			session?.SetSlider(name, GenericNCalcExpressions.Evaluate<float>(expression));
		}
		else if (mode == Mode.Flag)
		{
			session?.SetFlag(name, GenericNCalcExpressions.Evaluate<bool>(expression));
		}
	}
}
