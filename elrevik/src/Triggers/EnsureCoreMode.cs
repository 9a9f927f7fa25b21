/*
 * Sets the level's core mode to ResultingMode, but only while the current mode equals
 * StartingMode. The trigger acts once on entry by default, on every frame inside when onlyOnEnter
 * is false, or on every frame regardless of the player in controller mode. removeAfterFirstEnter
 * drops it on the first entry.
 */
using System;
using Celeste;
using Celeste.Mod.Entities;
using Celeste.Mod.elrevik.Entities;
using Monocle;
using Microsoft.Xna.Framework;
using NCalc;

namespace Celeste.Mod.elrevik.Triggers;

[CustomEntity("ElreVik/EnsureCoreMode")]
public class EnsureCoreMode : Trigger {
    private bool OnlyOnEnter;

    private bool ControllerMode;

    private bool RemoveAfterFirstEnter;

    private Session.CoreModes StartingMode;

    private Session.CoreModes ResultingMode;

    private Level _level;
    public EnsureCoreMode(EntityData data, Vector2 offset)
        : base(data, offset) {
        OnlyOnEnter = data.Bool("onlyOnEnter", true);
        ControllerMode = data.Bool("ControllerMode");
        RemoveAfterFirstEnter = data.Bool("removeAfterFirstEnter");
        StartingMode = data.Enum("StartingMode", Session.CoreModes.None);
        ResultingMode = data.Enum("ResultingMode", Session.CoreModes.Hot);
    }

    public override void OnEnter(Player player) {
        _level = player.SceneAs<Level>();
        base.OnEnter(player);
        if (OnlyOnEnter && !ControllerMode) DoExpr();
        if (RemoveAfterFirstEnter) player.Scene.Remove(this);
    }

    public override void OnStay(Player player) {
        base.OnStay(player);
        if (!OnlyOnEnter && !ControllerMode) DoExpr();
    }

    public override void Update() {
        // In controller mode the level is taken from the current scene on the first Update,
        // because DoExpr needs it before any player has entered.
        if (_level == null) _level = Engine.Scene as Level;
        base.Update();
        if (ControllerMode) DoExpr();
    }

    private void DoExpr() {
        // Any other current mode is left alone. With StartingMode None and ResultingMode Hot, the
        // mode switches to Hot only from None.
        if (_level.CoreMode.Equals(StartingMode)) _level.CoreMode = ResultingMode;
    }
}
