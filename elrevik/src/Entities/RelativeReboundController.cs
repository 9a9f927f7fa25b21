/*
 * Holds a level's default rebound settings and replaces the player's rebound speed through a hook
 * on Player.Rebound, computing the X and Y speeds with NCalc formulas over the speed before the
 * rebound. The static rrc field holds the single instance. Blocks may write one-use overrides into
 * it, and the hook uses and then clears them on the next rebound. Compiled formulas are cached by
 * their text in a static dictionary. Their Flag, Slider and Counter functions read the session of
 * the level stored when the controller was added. At scene end the hook is detached and the cache
 * emptied.
 */
using NCalc;
using Monocle;
using Celeste.Mod.Entities;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System;
using Microsoft.Xna.Framework;
using Celeste;

namespace Celeste.Mod.elrevik.Entities;

[CustomEntity("ElreVik/RelativeReboundController")]
[Tracked(inherited: false)]
public class RelativeReboundController : Entity
{
    
    /// <summary>
    /// Whether ReboundHook is attached. Both this class and the dash block set it, so the hook is
    /// added once per scene.
    /// </summary>
    internal static bool hasRH = false;

    internal static Level level;

    internal static RelativeReboundController rrc;

    public RelativeReboundController(EntityData data, Vector2 offset) : this(data.Position + offset)
    {
        ReboundExpressionX = data.String("XSpeedNCalcExpression", "-x * 0.5");
        ReboundExpressionY = data.String("YSpeedNCalcExpression", "-120");
        DashRefill = data.Int("DashRefill", 0);
        ForceDashCount = data.Bool("ForceDashCount", false);
        RemoveDashCooldown = data.Bool("RemoveDashCooldown", false);
    }

    // defaults
    internal string ReboundExpressionX = "-x * 0.5";
    internal string ReboundExpressionY = "-120";
    internal int DashRefill = 0;
    internal bool ForceDashCount = false;
    internal bool RemoveDashCooldown = false;

    // used by block entity only

    internal string OneUseReboundExpressionX = null;
    internal string OneUseReboundExpressionY = null;
    /// <summary>
    /// Nullable so that an unset value falls back to the defaults above; ReboundHook resets these
    /// to null after each use.
    /// </summary>
    internal int? OneUseDashRefill = null;
    internal bool? OneUseForceDashCount = null;
    internal bool? OneUseRemoveDashCooldown = null;


    [MethodImpl(MethodImplOptions.NoInlining)]
    public RelativeReboundController(Vector2 position) : base(position: position)
    {
    }

    /// <summary>
    /// Used when a block or the hook creates a controller on demand; it keeps the field defaults.
    /// </summary>
    internal RelativeReboundController() {
    }

    public override void Added(Scene scene)
    {
        // An instance that is not the first controller found in the scene removes itself, so only
        // one set of defaults is in effect.
        if (scene.Entities.FindFirst<RelativeReboundController>() != this)
        {
            RemoveSelf();
            return;
        }
        base.Added(scene);

        rrc = this;
        level = Scene as Level;
    

        if (!hasRH)
        {
            On.Celeste.Player.Rebound += ReboundHook;
        }
        hasRH = true;

        CreateExpression(ReboundExpressionX);
        CreateExpression(ReboundExpressionY);
    }

    public override void Removed(Scene scene)
    {
        // Only the registered instance clears the level reference; rrc itself stays pointing at
        // this instance.
        if (rrc == this) level = null;
        base.Removed(scene);
    }

    public override void SceneEnd(Scene scene)
    {
        level = null;
        // Detaching here matches the once-only attach, and resetting hasRH lets the next scene
        // attach the hook again.
        On.Celeste.Player.Rebound -= ReboundHook;
        hasRH = false;

        base.SceneEnd(scene);
        Expressions.Clear();
    }

    internal static Dictionary<string, Expression> Expressions = new();
    /// <summary>
    /// Returns early for text that is already compiled, so each distinct formula is parsed and
    /// wired to FlagFunction once.
    /// </summary>
    internal static void CreateExpression(string expr) {
        if (Expressions.ContainsKey(expr))
            return;
        Expression ncalc = new(expr);
        ncalc.EvaluateFunction += FlagFunction;
        Expressions.Add(expr, ncalc);
    }

    /// <summary>
    /// Supplies Flag(name), Slider(name) and Counter(name) to formulas from the current level's
    /// session. It relies on level having been set by Added.
    /// </summary>
    private static void FlagFunction(string name, FunctionArgs args)
    {
        if (name == "Flag")
        {
            string flagName = Convert.ToString(args.Parameters[0].Evaluate());
            args.Result = level.Session.GetFlag(flagName);
        }
        else if (name == "Slider")
        {
            string sliderName = Convert.ToString(args.Parameters[0].Evaluate());
            args.Result = level.Session.GetSlider(sliderName);
        }
        else if (name == "Counter")
        {
            string counterName = Convert.ToString(args.Parameters[0].Evaluate());
            args.Result = level.Session.GetCounter(counterName);
        }
    }

    internal static Expression GetExpression(string expr) {
        if (!Expressions.ContainsKey(expr))
            CreateExpression(expr);
        return Expressions[expr];
    }
 
    internal static void ReboundHook(On.Celeste.Player.orig_Rebound orig, Player self, int direction)
    {
        RelativeReboundController rebCont = rrc;
        if (rebCont == null)
        {
            rebCont = new();
            self.Scene.Add(rebCont);
        }
        // A blank one-use formula falls back to the controller's own. Example: a block's "-x" with
        // the default Y of "-120", at speed (200, 0), gives (-200, -120).
        string expX = string.IsNullOrWhiteSpace(rebCont.OneUseReboundExpressionX) ? rebCont.ReboundExpressionX : rebCont.OneUseReboundExpressionX;
        string expY = string.IsNullOrWhiteSpace(rebCont.OneUseReboundExpressionY) ? rebCont.ReboundExpressionY : rebCont.OneUseReboundExpressionY;
        int dashRefill = rebCont.OneUseDashRefill ?? rebCont.DashRefill;
        bool forceDashCount = rebCont.OneUseForceDashCount ?? rebCont.ForceDashCount;
        bool removeDashCooldown = rebCont.OneUseRemoveDashCooldown ?? rebCont.RemoveDashCooldown;
        // Clearing here makes a block's settings last for one rebound only.
        rebCont.OneUseReboundExpressionX = rebCont.OneUseReboundExpressionY = null;
        rebCont.OneUseDashRefill = null;
        rebCont.OneUseForceDashCount = rebCont.OneUseRemoveDashCooldown = null;

        // Saved before orig because the vanilla rebound overwrites Speed, and the formulas need
        // the speed at impact.
        Vector2 speed = self.Speed;
        orig(self, direction);
        if (removeDashCooldown)
            self.dashCooldownTimer = 0;

        // The fallbacks match the default formulas: at a speed.X of 240, the X fallback is -120.
        self.Speed.X = Evaluate(GetExpression(expX), speed, self.Facing, speed.X * -0.5f);
        self.Speed.Y = Evaluate(GetExpression(expY), speed, self.Facing, -120);
        // Keeps the variable-jump phase started by the vanilla rebound in line with the new Y
        // speed instead of the vanilla one.
        self.varJumpSpeed = self.Speed.Y;

        // Dashes are only raised to dashRefill unless the count is forced. With a refill of 1, 0
        // dashes become 1 and 2 dashes stay 2; when forced, both become 1.
        if (self.Dashes < dashRefill || forceDashCount)
            self.Dashes = dashRefill;
    }

    private static float Evaluate(Expression expr, Vector2 speed, Facings facing, float fallback)
    {
        try {
            expr.Parameters["x"] = speed.X;
            expr.Parameters["y"] = speed.Y;
            expr.Parameters["facing"] = facing == Facings.Right ? 1 : -1;
            // A non-float result, such as an integer from "-120", is converted instead. Any
            // evaluation or conversion error returns the fallback.
            if (expr.Evaluate() is float value)
                return value;
            return Convert.ToSingle(expr.Evaluate());
        } catch {}
        return fallback;
    }
}
