/*
 * Applies short rule lists to session values: counters, sliders and flags, each given as a
 * comma-separated list that SessionValuesParser parses. The timing matches the expression trigger:
 * once on entry, every frame inside, or every frame in ControllerMode. Removal or the end of the
 * scene clears the parser's shared caches.
 */
using Celeste.Mod.Entities;
using Celeste.Mod.elrevik.Helpers;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.elrevik.Triggers;

[CustomEntity("ElreVik/SimpleSessionValuesTrigger")]
public class SimpleSessionValuesTrigger : Trigger
{
    private bool OnlyOnEnter;
    private bool ControllerMode;
    private string flags;
    private string counters;
    private string sliders;
    private Session session;
    private bool RemoveAfterFirstEnter;

    public SimpleSessionValuesTrigger(EntityData data, Vector2 offset) : base(data, offset)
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
        // The caches are shared by every trigger, so the others parse their rule text again the
        // next time they run.
        SessionValuesParser.ClearCache();
    }

    public override void OnEnter(Player player)
    {
        session = player.SceneAs<Level>()?.Session;
        base.OnEnter(player);
        if (OnlyOnEnter && !ControllerMode)
        {
            DoExpr();
        }

        if (RemoveAfterFirstEnter)
        {
            // Removal runs Removed, which clears the parse caches.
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
        if (session == null)
        {
            session = (Engine.Scene as Level)?.Session;
        }

        base.Update();
        if (ControllerMode)
        {
            DoExpr();
        }
    }

    private void DoExpr()
    {
        // Counters are applied first, then sliders, then flags. With no session, each call returns
        // without changes.
        SessionValuesParser.ApplyCounterOperations(counters, session);
        SessionValuesParser.ApplySliderOperations(sliders, session);
        SessionValuesParser.ApplyFlagOperations(flags, session);
    }
}
