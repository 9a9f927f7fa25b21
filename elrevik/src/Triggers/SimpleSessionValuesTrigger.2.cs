/*
 * A trigger that applies the counter, slider and flag operation strings from its entity data to
 * the level session through SessionValuesParser. It can run on entry, every frame while the player
 * is inside, or every Update in controller mode.
 */
using Celeste.Mod.Entities;
using Celeste.Mod.elrevik.Helpers;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.elrevik.Triggers;

[CustomEntity("ElreVik/SimpleSessionValuesTrigger")]
public class SimpleSessionValuesTrigger : Trigger
{
    private bool OnlyOnEnter = true;
    private bool ControllerMode = false;
    private bool RemoveAfterFirstEnter = false;

    private string flags;
    private string counters;
    private string sliders;

    private Session session = null;

    public SimpleSessionValuesTrigger(EntityData data, Vector2 offset)
        : base(data, offset)
    {
        counters = data.String("counters", "");
        flags = data.String("flags", "");
        sliders = data.String("sliders", "");
        OnlyOnEnter = data.Bool("onlyOnEnter", true);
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
        // Empties the parser's static caches for all triggers, not only this one's strings; later
        // calls just parse again.
        SessionValuesParser.ClearCache();
    }

    public override void OnEnter(Player player)
    {
        session = player.SceneAs<Level>()?.Session;
        base.OnEnter(player);
        if (OnlyOnEnter && !ControllerMode) DoExpr();
        if (RemoveAfterFirstEnter) player.Scene.Remove(this);
    }

    public override void OnStay(Player player)
    {
        base.OnStay(player);
        if (!OnlyOnEnter && !ControllerMode) DoExpr();
    }

    public override void Update()
    {
        // Controller mode can run before any entry, so the session is taken from the current scene
        // when none was captured.
        if (session == null) session = (Engine.Scene as Level)?.Session;
        base.Update();
        if (ControllerMode) DoExpr();
    }

    /// <summary>
    /// Counters go first, then sliders, then flags. Empty strings and a null session do nothing
    /// inside the parser.
    /// </summary>
    private void DoExpr()
    {
        SessionValuesParser.ApplyCounterOperations(counters, session);
        SessionValuesParser.ApplySliderOperations(sliders, session);
        SessionValuesParser.ApplyFlagOperations(flags, session);
    }
}
