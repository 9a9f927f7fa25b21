/*
 * Defines a breakable dash block that passes its own rebound settings to the shared rebound
 * controller each time it is dashed. On a dash hit it writes those settings into the controller's
 * one-use slots, sets its configured session flags, breaks, and returns Rebound. That result sends
 * the player into Player.Rebound, where the controller's hook uses the slots once. Awake makes
 * sure a controller and the hook exist, compiles both expressions into the shared cache, and
 * parses the flag list that the dash handler later applies.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using NCalc;
using MonoMod.RuntimeDetour;
using MonoMod.Utils;

namespace Celeste.Mod.elrevik.Entities;

[Tracked]
[CustomEntity("ElreVik/RROverrideDashBlock")]
public class RROverrideDashBlock : DashBlock {
    private string setBreakFlags;

    /// <summary>
    /// Default rebound speeds, where x is the player's horizontal speed before the rebound: at x =
    /// 240 the new X speed is -120, and Y is always -120.
    /// </summary>
    internal string ReboundExpressionX = "-x * 0.5";
    internal string ReboundExpressionY = "-120";
    internal int DashRefill = 0;
    internal bool ForceDashCount = false;
    internal bool RemoveDashCooldown = false;
    private bool DestroyAttached = false;
    /// <summary>
    /// Maps each flag name to the value to set on break, and is filled in Awake. A later duplicate
    /// name overwrites an earlier one.
    /// </summary>
    private Dictionary<string, bool> listBreakFlags = [];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public RROverrideDashBlock(EntityData data, Vector2 offset) : base(data, offset, new EntityID(Engine.Scene.ToString(), data.ID)) {

        // Sends dash hits to OnDashedOverride instead of the base DashBlock handler.
        OnDashCollide = OnDashedOverride;
        tileType = data.Char("tiletype", '\u0001');
        ReboundExpressionX = data.String("XSpeedNCalcExpression", "-x * 0.5");
        ReboundExpressionY = data.String("YSpeedNCalcExpression", "-120");
        DashRefill = data.Int("DashRefill", 0);
        ForceDashCount = data.Bool("ForceDashCount", false);
        RemoveDashCooldown = data.Bool("RemoveDashCooldown", false);
        DestroyAttached = data.Bool("DestroyAttached", false);
        setBreakFlags = data.String("setBreakFlags", "");
        // Because the block is not permanent, its break isn't recorded as gone, so it is present
        // again when the room reloads.
        base.permanent = false;
        base.canDash = true;
    }

    private DashCollisionResults OnDashedOverride(Player player, Vector2 direction) {
        var rrc = RelativeReboundController.rrc;
        if (rrc == null) {
            rrc = new RelativeReboundController();
            player.Scene.Add(rrc);
        }

        // The next Player.Rebound reads and clears these through the hook, so they apply only to
        // the rebound this hit causes.
        rrc.OneUseReboundExpressionX = ReboundExpressionX;
        rrc.OneUseReboundExpressionY = ReboundExpressionY;
        rrc.OneUseDashRefill = DashRefill;
        rrc.OneUseForceDashCount = ForceDashCount;
        rrc.OneUseRemoveDashCooldown = RemoveDashCooldown;
        // A red dash or summit launch still breaks the block even when dashing into it is
        // disabled.
        if (!canDash && player.StateMachine.State != Player.StRedDash && player.StateMachine.State != Player.StSummitLaunch) {
            return DashCollisionResults.NormalCollision;
        }

        if (!string.IsNullOrWhiteSpace(setBreakFlags)) {
            foreach (var item in listBreakFlags) {
                (player.Scene as Level)?.Session?.SetFlag(item.Key, item.Value);
            }
        }
        Break(player.Center, direction, true, true);
        if (DestroyAttached) {
            DestroyStaticMovers();
        }
        // Rebound makes the player rebound off the block, and the controller's hook replaces the
        // resulting speed.
        return DashCollisionResults.Rebound;
    }

    public override void Awake(Scene scene) {
        if (scene.Entities.FindFirst<RelativeReboundController>() == null) {
            scene.Add(new RelativeReboundController());
        }

        // Compiled here so the hook's lookup by expression text can find them.
        RelativeReboundController.CreateExpression(ReboundExpressionX);
        RelativeReboundController.CreateExpression(ReboundExpressionY);

        base.Awake(scene);
        //if there is an instance, chance are that, the hook is there
        if(!RelativeReboundController.hasRH) On.Celeste.Player.Rebound += RelativeReboundController.ReboundHook;
        // This static is shared with the controller so the hook is attached only once. The
        // controller's SceneEnd detaches the hook and resets this.
        RelativeReboundController.hasRH = true;
        if (!string.IsNullOrWhiteSpace(setBreakFlags)) {
            foreach (var s in setBreakFlags.Split(',', StringSplitOptions.RemoveEmptyEntries)) {
                var flag = s.Trim();
                if (string.IsNullOrWhiteSpace(flag)) {
                    continue;
                }

                bool value = true;
                // A leading '!' sets the flag to false, so "a, !b" gives a = true and b = false.
                if (flag.StartsWith("!")) {
                    value = false;
                    flag = flag.Substring(1);
                }

                if (!string.IsNullOrWhiteSpace(flag)) {
                    listBreakFlags[flag] = value;
                }
            }
        }
    }
}
