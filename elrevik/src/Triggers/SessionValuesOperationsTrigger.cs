/*
 * Evaluates an NCalc expression and stores the result in one session counter, slider or flag,
 * chosen by Mode and named by the counter attribute. Awake registers the expression text with the
 * shared GenericNCalcExpressions cache, and the cache entry is released when the trigger is
 * removed or the scene ends. The expression runs once on entry, every frame the player stays
 * inside, or every frame regardless of the player in ControllerMode. A failed evaluation writes 0,
 * 0 or false.
 */
using Celeste.Mod.Entities;
using Celeste.Mod.elrevik.Helpers;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.elrevik.Triggers;

[CustomEntity("ElreVik/SessionValuesOperationsTrigger")]
public class SessionValuesOperationsTrigger : Trigger
{
    private enum Mode
    {
        Counter,
        Slider,
        Flag
    }

    private bool OnlyOnEnter;
    private bool ControllerMode;
    private string name;
    private Session session;
    private string expression = "0";
    private Mode mode = Mode.Counter;
    private bool RemoveAfterFirstEnter;

    public SessionValuesOperationsTrigger(EntityData data, Vector2 offset) : base(data, offset)
    {
        mode = data.Enum("Mode", Mode.Counter);
        // The same name attribute is used in every mode, sliders and flags included.
        name = data.Attr("counter", "");
        expression = data.Attr("expression", "0");
        OnlyOnEnter = data.Bool("onlyOnEnter", true);
        ControllerMode = data.Bool("ControllerMode", false);
        RemoveAfterFirstEnter = data.Bool("removeAfterFirstEnter", false);
    }

    public override void Awake(Scene scene)
    {
        base.Awake(scene);

        GenericNCalcExpressions.CreateExpression(expression);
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
        GenericNCalcExpressions.RemoveExpression(expression);
    }

    public override void OnEnter(Player player)
    {
        session = player.SceneAs<Level>()?.Session;
        base.OnEnter(player);
        // ControllerMode turns off the entry and stay paths, so the value is written only from
        // Update.
        if (OnlyOnEnter && !ControllerMode)
        {
            DoExpr();
        }

        if (RemoveAfterFirstEnter)
        {
            // Removing the trigger runs Removed, which drops its reference to the cached
            // expression.
            player.Scene.Remove(this);
        }
    }

    public override void OnStay(Player player)
    {
        base.OnStay(player);
        if (!OnlyOnEnter && !ControllerMode)
        {
            DoExpr();
        }
    }

    public override void Update()
    {
        // The session is read from the current scene, so ControllerMode can write before the
        // player has entered. Until a session is found, DoExpr writes nothing.
        if(session == null)
            session = (Engine.Scene as Level)?.Session;
        base.Update();
        if (ControllerMode)
        {
            DoExpr();
        }
    }

    private void DoExpr()
    {
        if (mode == Mode.Counter)
        {
            session?.SetCounter(name, GenericNCalcExpressions.Evaluate(expression,0));
        }

        else if (mode == Mode.Slider)
        {
            session?.SetSlider(name, GenericNCalcExpressions.Evaluate(expression,0f));
        }
        else if (mode == Mode.Flag)
        {
            session?.SetFlag(name, GenericNCalcExpressions.Evaluate(expression, false));
        }
    }
}
