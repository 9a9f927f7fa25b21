/*
 * Keeps one NCalc Expression per expression text in a shared dictionary and evaluates it on
 * demand. Each expression gets Flag, Slider and Counter functions that read the current level's
 * session. Evaluate creates a missing entry itself, so CreateExpression is optional, and
 * RemoveExpression just drops the stored instance.
 */
using NCalc;
using System;
using System.Collections.Generic;

namespace Celeste.Mod.elrevik.Helpers;

class GenericNCalcExpressions
{
	internal static void CreateExpression(string expr)
	{
		if (Expressions.ContainsKey(expr))
			return;
		var cex = new Expression(expr);
		cex.EvaluateFunction += FlagFunction;
		Expressions.Add(expr, cex);
	}
	internal static void RemoveExpression(string expr)
	{
		if (!Expressions.ContainsKey(expr))
			return;
		Expressions.Remove(expr);
	}

	internal static T Evaluate<T>(string expression, T fallback = default)
	{
		// A missing or null entry is built here, so evaluating unregistered text still works.
		if (!Expressions.TryGetValue(expression, out var cex) || cex == null)
		{
			CreateExpression(expression);
			cex = Expressions[expression];
		}

		try
		{
			var result = cex.Evaluate();
			// A result of another type is converted, e.g. an integer result for Evaluate<float>.
			// Any evaluation or conversion error returns fallback instead.
			return result is T value ? value : (T)Convert.ChangeType(result, typeof(T));
		}
		catch
		{
			return fallback;
		}
	}

	private static void FlagFunction(string name, FunctionArgs args)
	{
		var scene = Engine.Scene;
		var session = (scene as Level)?.Session;
		// Outside a Level no result is set for any function.
		if (session == null)
			return;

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

	static readonly Dictionary<string, Expression> Expressions = new();
}
