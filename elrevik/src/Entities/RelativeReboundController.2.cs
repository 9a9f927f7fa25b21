/*
 * Changes the player's rebound off solids by evaluating NCalc expressions for the new speed, and
 * can also refill dashes and clear the dash cooldown. Dash blocks and the hook reach the scene's
 * controller through the static rrc field. Its mapped fields are defaults, and the one-use fields
 * let a dash block override them for a single rebound. When added, it attaches a detour on
 * Player.Rebound that runs the original method, then replaces Speed with expression results
 * computed from the speed saved beforehand. Expressions are compiled once per distinct text into a
 * static cache and can read the current level's session flags, sliders and counters.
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
[CustomEntity("ElreVik/RelativeReboundController")]
public class RelativeReboundController : Entity {
    /// <summary>
    /// Tracks whether ReboundHook is attached to Player.Rebound, so it isn't added twice.
    /// </summary>
    internal static bool hasRH = false;
    internal static Level level;
    /// <summary>
    /// Set in Added, and read by the hook and by dash blocks.
    /// </summary>
    internal static RelativeReboundController rrc;
    /// <summary>
    /// Compiled expressions keyed by their exact text, shared by every controller and block.
    /// </summary>
    internal static Dictionary<string, Expression> Expressions = [];
    //SETTER
    internal string ReboundExpressionX = "-x * 0.5";
    internal string ReboundExpressionY = "-120";
    internal int DashRefill = 0;
    internal bool ForceDashCount = false;
    internal bool RemoveDashCooldown = false;

    /// <summary>
    /// Null means not set, so the mapped default is used instead. A dash block fills these just
    /// before the rebound it causes.
    /// </summary>
    internal string OneUseReboundExpressionX = null;
    internal string OneUseReboundExpressionY = null;
    internal int? OneUseDashRefill = null;
    internal bool? OneUseForceDashCount = null;
    internal bool? OneUseRemoveDashCooldown = null;

    public RelativeReboundController(EntityData data, Vector2 offset) : this(data.Position + offset) {
        ReboundExpressionX = data.String("XSpeedNCalcExpression", "-x * 0.5");
        ReboundExpressionY = data.String("YSpeedNCalcExpression", "-120");
        DashRefill = data.Int("DashRefill", 0);
        ForceDashCount = data.Bool("ForceDashCount", false);
        RemoveDashCooldown = data.Bool("RemoveDashCooldown", false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public RelativeReboundController(Vector2 position) : base(position) {
    }

    internal RelativeReboundController() : base(Vector2.Zero) {
        ReboundExpressionX = "-x * 0.5";
        ReboundExpressionY = "-120";
        DashRefill = 0;
        ForceDashCount = false;
        RemoveDashCooldown = false;
    }

    public override void Added(Scene scene) {
        // A controller that isn't the first of its type found in the scene removes itself.
        if (scene.Entities.FindFirst<RelativeReboundController>() != this) {
            RemoveSelf();
        }

        base.Added(scene);
        rrc = this;
        level = Scene as Level;
        if (!hasRH) {
            On.Celeste.Player.Rebound += ReboundHook;
        }

        hasRH = true;
        CreateExpression(ReboundExpressionX);
        CreateExpression(ReboundExpressionY);
    }

    public override void Removed(Scene scene) {
        level = null;
        base.Removed(scene);
    }

    public override void SceneEnd(Scene scene) {
        level = null;
        // Detaching at scene end stops the hook from running in the next scene. hasRH is reset so
        // the next controller attaches it again.
        On.Celeste.Player.Rebound -= ReboundHook;
        hasRH = false;
        base.SceneEnd(scene);
    }

    internal static void CreateExpression(string expr) {
        // Text that is already cached is skipped, so each distinct expression is parsed into a
        // single Expression object.
        if (Expressions.ContainsKey(expr)) {
            return;
        }
        var e = new Expression(expr);
        e.EvaluateFunction += FlagFunction;
        Expressions.Add(expr, e);
    }

    /// <summary>
    /// Handles the custom NCalc functions Flag(name), Slider(name) and Counter(name), which read
    /// the session of the static level. Other function names are left unhandled.
    /// </summary>
    private static void FlagFunction(string name, FunctionArgs args) {
        if (name == "Flag") {
            string flag = Convert.ToString(args.Parameters[0].Evaluate());
            args.Result = level.Session.GetFlag(flag);
        } else if (name == "Slider") {
            string slider = Convert.ToString(args.Parameters[0].Evaluate());
            args.Result = level.Session.GetSlider(slider);
        } else if (name == "Counter") {
            string counter = Convert.ToString(args.Parameters[0].Evaluate());
            args.Result = level.Session.GetCounter(counter);
        }
    }

    /// <summary>
    /// Throws if CreateExpression has not run for this text.
    /// </summary>
    internal static Expression e(string expr) => Expressions[expr];

    internal static void ReboundHook(On.Celeste.Player.orig_Rebound orig, Player self, int direction) {
        var rrc = RelativeReboundController.rrc;
        if (rrc == null) {
            rrc = new RelativeReboundController();
            self.Scene.Add(rrc);
        } //RRC NULL
        // For each of the five settings, a one-use value that is set wins over the default.
        var RBEX = string.IsNullOrWhiteSpace(rrc.OneUseReboundExpressionX) ? rrc.ReboundExpressionX : rrc.OneUseReboundExpressionX;
        var RBEY = string.IsNullOrWhiteSpace(rrc.OneUseReboundExpressionY) ? rrc.ReboundExpressionY : rrc.OneUseReboundExpressionY;
        var DR = rrc.OneUseDashRefill == null ? rrc.DashRefill : rrc.OneUseDashRefill.Value;
        var FDC = rrc.OneUseForceDashCount == null ? rrc.ForceDashCount : rrc.OneUseForceDashCount.Value;
        var RDC = rrc.OneUseRemoveDashCooldown == null ? rrc.RemoveDashCooldown : rrc.OneUseRemoveDashCooldown.Value;

        // Cleared before the original runs, so an override applies to this rebound only.
        rrc.OneUseReboundExpressionX = rrc.OneUseReboundExpressionY = null;
        rrc.OneUseDashRefill = null;
        rrc.OneUseForceDashCount = rrc.OneUseRemoveDashCooldown = null;

        // Saved because orig overwrites Speed, and the expressions need the speed from before the
        // rebound.
        var speedBuf = self.Speed;
        orig(self, direction);
        if (RDC) {
            self.dashCooldownTimer = 0;
        }

        // The fallbacks match the default expressions and are used when evaluation throws.
        self.Speed.X = Evaluate(e(RBEX), speedBuf, self.Facing, speedBuf.X * -.5f);
        self.Speed.Y = Evaluate(e(RBEY), speedBuf, self.Facing, -120);

        // Keeps the variable-jump speed in line with the new vertical speed instead of the one the
        // original set.
        self.varJumpSpeed = self.Speed.Y;
        // Non-short-circuit OR of two bools. With DashRefill 1, Dashes 0 becomes 1, and Dashes 2
        // stays 2 unless ForceDashCount is set, in which case it drops to 1.
        if (self.Dashes < DR | FDC)
            self.Dashes = DR;
    }

    private static float Evaluate(Expression expr, Vector2 speed, Facings facing, float fallback) {
        try {
            expr.Parameters["x"] = speed.X;
            expr.Parameters["y"] = speed.Y;
            // Expressions see facing as 1 when facing right and -1 otherwise.
            expr.Parameters["facing"] = facing == Facings.Right ? 1 : -1;
            return Convert.ToSingle(expr.Evaluate());
        } catch {
            return fallback;
        }
    }
}
