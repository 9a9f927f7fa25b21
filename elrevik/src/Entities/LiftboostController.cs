/*
 * Lets map data supply NCalc expressions for the player's lift boost on each axis, and only the
 * first controller in a scene keeps itself. Awake compiles both expressions and wires the Flag,
 * Slider and Counter functions to session data. It also raises the static Exists flag and hooks
 * the Player.LiftBoost getter once, routing it to ModLiftBoost. SceneEnd disposes that hook, and
 * Removed or SceneEnd clear Exists.
 */
using System;
using Microsoft.Xna.Framework;
using Celeste.Mod.Entities;
using Monocle;
using static Celeste.Mod.elrevik.elrevikModule;
using NCalc;
using MonoMod.RuntimeDetour;
using System.Reflection;
using System.Security;

namespace Celeste.Mod.elrevik.Entities;

[CustomEntity("ElreVik/LiftboostController")]
[Tracked(inherited: false)]
public class LiftboostController : Entity {
    internal static bool Exists;
    internal Expression LiftboostExprX;
    internal Expression LiftboostExprY;

    /// <summary>
    /// The default clamps x to [-250, 250] and y to [-130, 0], so x = 300 gives 250 and y = 40
    /// gives 0.
    /// </summary>
    internal string LiftboostExpressionX = "Max(-250, Min(250, x))";
    internal string LiftboostExpressionY = "Max(-130, Min(0, y))";

    public LiftboostController(EntityData data, Vector2 offset) {
        LiftboostExpressionX = data.String("LiftboostXNCalcExpression", "Max(-250, Min(250, x))");
        LiftboostExpressionY = data.String("LiftboostYNCalcExpression", "Max(-130, Min(0, y))");
    }

    public override void Added(Scene scene) {
        // FindFirst relies on the tracker enabled by [Tracked]. Every later controller removes
        // itself, so one pair of expressions stays in use.
        if (scene.Entities.FindFirst<LiftboostController>() != this) this.RemoveSelf();
        base.Added(scene);
    }

    public override void Awake(Scene scene) {
        base.Awake(scene);
        LiftboostExprX = new Expression(LiftboostExpressionX);
        LiftboostExprY = new Expression(LiftboostExpressionY);
        // Lets expressions call Flag("name"), Slider("name") and Counter("name") against the
        // current session.
        LiftboostExprX.EvaluateFunction += FlagFunction;
        LiftboostExprY.EvaluateFunction += FlagFunction;
        Exists = true;
        // The hook field is static and shared, so it is installed once and reused until SceneEnd
        // disposes it.
        if (liftBoostHook != null) return;
        MethodInfo origLiftboostGetter = typeof(Player).GetProperty("LiftBoost", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.GetGetMethod(true);
        liftBoostHook = new Hook(origLiftboostGetter, (OrigLiftBoost orig, Player player) => { return ModLiftBoost(orig, player); });
    }

    public override void Removed(Scene scene) {
        base.Removed(scene);
        Exists = false;
    }

    public override void SceneEnd(Scene scene) {
        liftBoostHook?.Dispose();
        liftBoostHook = null;
        base.SceneEnd(scene);
        Exists = false;
    }

    /// <summary>
    /// Each case evaluates its first argument to a string name. Other function names leave the
    /// result unset, so NCalc's own functions such as Max and Min still apply.
    /// </summary>
    private void FlagFunction(string name, FunctionArgs args) {
        switch (name) {
            case "Flag": {
                    var functionName = Convert.ToString(args.Parameters[0].Evaluate());
                    args.Result = SceneAs<Level>().Session.GetFlag(functionName);
                    break;
                }
            case "Slider": {
                    var functionName = Convert.ToString(args.Parameters[0].Evaluate());
                    args.Result = SceneAs<Level>().Session.GetSlider(functionName);
                    break;
                }
            case "Counter": {
                    var functionName = Convert.ToString(args.Parameters[0].Evaluate());
                    args.Result = SceneAs<Level>().Session.GetCounter(functionName);
                    break;
                }
        }
    }
}
