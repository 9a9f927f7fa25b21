/*
 * Keeps one shared NCalc Expression per expression text, counts how many triggers use it, and
 * evaluates it into the caller's type. Each expression gets FlagFunction as its custom function
 * handler, which lets formulas read the current level's session through Flag, Slider, Counter and
 * LevelFlag calls.
 */
using Monocle;
using NCalc;
using System;
using System.Collections.Generic;

namespace Celeste.Mod.elrevik.Helpers;

internal class GenericNCalcExpressions
{
    private class ExpressionEntry
    {
        public Expression Expression;
        public int References;
    }

    /// <summary>
    /// Keyed by the exact expression text, so triggers with the same formula share one entry.
    /// </summary>
    private static Dictionary<string, ExpressionEntry> Expressions = new();

    internal static void CreateExpression(string expr)
    {
        if (!Expressions.TryGetValue(expr, out var entry))
        {
            var expression = new Expression(expr);
            expression.EvaluateFunction += FlagFunction;
            entry = new ExpressionEntry { Expression = expression, References = 0 };
            Expressions.Add(expr, entry);
        }

        // Every call counts, including the first, so a new entry starts at 1.
        entry.References++;
    }

    internal static void RemoveExpression(string expr)
    {
        if (!Expressions.TryGetValue(expr, out var entry))
        {
            return;
        }

        entry.References--;
        
        // An entry is dropped only when its count reaches zero; until then other holders keep
        // using it.
        if (entry.References <= 0)
        {
            Expressions.Remove(expr);
        }
    }

    internal static T Evaluate<T>(string expression, T fallback = default)
    {
        if (!Expressions.TryGetValue(expression, out var entry))
        {
            CreateExpression(expression);
            entry = Expressions[expression];
            //This entry was automatically created.
            //If you are using an expression in a passive place, you should add and refcount it beforehand to cache it and prevent recreating the expression for every check made.
        }
        try
        {
            object value = entry.Expression.Evaluate();
            // A result of another type goes through Convert.ChangeType, so a double 2.7 becomes 3
            // for an int counter. Any exception from evaluation or conversion returns the
            // fallback.
            return value is T typedValue
                ? typedValue
                : (T)Convert.ChangeType(value, typeof(T));
        }
        catch
        {
            //If something bad happens, just return the fallback value.
            return fallback;
        }
    }

    private static void FlagFunction(string name, FunctionArgs args)
    {
        Scene scene = Engine.Scene;
        Session session = (scene as Level)?.Session;

        // Outside a level, no result is provided for any function.
        if (session == null)
        {
            return;
        }

        // Names match case-sensitively. Each function takes one argument, which is evaluated and
        // turned into a string, for example Counter('coins'). Other names get no result from this
        // handler.
        if (name == "Flag")
        {
            string flagName = Convert.ToString(args.Parameters[0].Evaluate());
            args.Result = session.GetFlag(flagName);
        }
        else if (name == "Slider")
        {
            string sliderName = Convert.ToString(args.Parameters[0].Evaluate());
            args.Result = session.GetSlider(sliderName);
        }
        else if (name == "Counter")
        {
            string counter = Convert.ToString(args.Parameters[0].Evaluate());
            args.Result = session.GetCounter(counter);
        }
        else if (name == "LevelFlag")
        {
            string levelFlag = Convert.ToString(args.Parameters[0].Evaluate());
            args.Result = session.GetLevelFlag(levelFlag);
        }
    }
}
