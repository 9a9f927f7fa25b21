/*
 * Keeps one shared NCalc Expression per distinct expression text, with a reference count so
 * several triggers using the same text reuse one instance. CreateExpression and RemoveExpression
 * adjust that count. Evaluate runs the expression and converts its result. Every expression sends
 * its custom function calls to FlagFunction, which reads flags, sliders and counters from the
 * current level's session.
 */
using System;
using System.Collections.Generic;
using NCalc;

namespace Celeste.Mod.elrevik.Helpers;

internal class GenericNCalcExpressions
{
    /// <summary>
    /// Keyed by the exact expression text; static, so shared by every caller.
    /// </summary>
    private static Dictionary<string, ExpressionEntry> Expressions = [];

    internal static void CreateExpression(string expr)
    {
        if (!Expressions.TryGetValue(expr, out var entry))
        {
            var e = new Expression(expr);
            e.EvaluateFunction += FlagFunction;

            entry = new ExpressionEntry { Expression = e, References = 0 };
            Expressions.Add(expr, entry);
        }

        entry.References++;
    }

    internal static void RemoveExpression(string expr)
    {
        if (!Expressions.TryGetValue(expr, out var entry))
            return; // already removed

        entry.References--;

        if (entry.References <= 0)
            Expressions.Remove(expr);
    }

    /// <summary>
    /// Text that was never registered is created here on demand, which also adds a reference. Any
    /// exception from evaluation or conversion returns fallback. The fallback's type also fixes T,
    /// so with fallback 0f an integer result 3 is converted to 3f.
    /// </summary>
    internal static T Evaluate<T>(string expression, T fallback = default)
    {
        if (!Expressions.TryGetValue(expression, out var entry))
        {
            CreateExpression(expression);
            entry = Expressions[expression];
        }

        try
        {
            var result = entry.Expression.Evaluate();
            return result is T t ? t : (T)Convert.ChangeType(result, typeof(T));
        }
        catch
        {
            return fallback;
        }
    }

    private class ExpressionEntry
    {
        public Expression Expression;
        public int References;
    }

    private static void FlagFunction(string name, FunctionArgs args)
    {
        // Outside a Level, or with no session, the handler leaves the result unset.
        var level = Monocle.Engine.Scene as Level;
        var session = level?.Session;
        if (session == null)
            return;

        // Only Flag, Slider and Counter are handled; each evaluates its first argument and uses
        // it, as a string, as the session key.
        if (name == "Flag")
        {
            var flag = Convert.ToString(args.Parameters[0].Evaluate());
            args.Result = session.GetFlag(flag);
        }
        else if (name == "Slider")
        {
            var slider = Convert.ToString(args.Parameters[0].Evaluate());
            args.Result = session.GetSlider(slider);
        }
        else if (name == "Counter")
        {
            var counter = Convert.ToString(args.Parameters[0].Evaluate());
            args.Result = session.GetCounter(counter);
        }
    }
}
