/*
 * Parses comma-separated operation strings for session counters, sliders and flags, caches the
 * parsed arrays per exact string, and applies them to a Session in order. Each Apply method looks
 * up or parses its text, then runs the operations. Each parse method walks the text segment by
 * segment and passes every segment to a hand-written scanner that silently drops anything
 * malformed. Each cache keeps its entries until ClearCache empties it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Celeste.Mod.elrevik.Helpers;

internal static class SessionValuesParser
{
	/// <summary>
	/// Keyed by exact text, compared ordinally. Each kind has its own cache because the same text
	/// parses differently per kind.
	/// </summary>
	private static readonly Dictionary<string, ParsedCounterOperation[]> CounterCache = new(StringComparer.Ordinal);
	private static readonly Dictionary<string, ParsedSliderOperation[]> SliderCache = new(StringComparer.Ordinal);
	private static readonly Dictionary<string, ParsedFlagOperation[]> FlagCache = new(StringComparer.Ordinal);

	/// <summary>
	/// Empties all three caches, so every string is parsed again on next use.
	/// </summary>
	internal static void ClearCache()
	{
		CounterCache.Clear();
		SliderCache.Clear();
		FlagCache.Clear();
	}

	internal static void ApplyCounterOperations(string operations, Session session)
	{
		// Null or blank text, or no session, changes nothing.
		if (string.IsNullOrWhiteSpace(operations) || session == null)
			return;

		// The first call with a given string parses and stores it, even an empty array when
		// nothing parsed. Later calls reuse that array.
		if (!CounterCache.TryGetValue(operations, out var parsedOperations))
		{
			parsedOperations = ParseCounterOperations(operations);
			CounterCache[operations] = parsedOperations;
		}

		foreach (var operation in parsedOperations)
		{
			switch (operation.Type)
			{
				case CounterOperationType.Set:
					session.SetCounter(operation.Counter, operation.Value);
					break;
				case CounterOperationType.Add:
					// Each operation reads the value the previous one wrote, so "a+=1,a+=1" adds
					// 2.
					session.SetCounter(operation.Counter, session.GetCounter(operation.Counter) + operation.Value);
					break;
				case CounterOperationType.Subtract:
					session.SetCounter(operation.Counter, session.GetCounter(operation.Counter) - operation.Value);
					break;
			}
		}
	}

	/// <summary>
	/// After each ',' scanning restarts one past it. A trailing comma ends the loop, and empty
	/// segments are dropped by the scanner.
	/// </summary>
	private static ParsedCounterOperation[] ParseCounterOperations(string operations)
	{
		var results = new List<ParsedCounterOperation>();
		var argStart = 0;

		while (argStart < operations.Length)
		{
			var argEnd = operations.IndexOf(',', argStart);
			if (argEnd < 0)
				argEnd = operations.Length;

			TryParseCounterOperation(operations, argStart, argEnd, results);
			argStart = argEnd + 1;
		}

		return results.ToArray();
	}

	/// <summary>
	/// Accepts identifier, optional spaces, '=', '+=' or '-=', optional spaces, optional '-',
	/// digits, optional spaces. " score += 5 " becomes Add 5 to "score". Any other shape is
	/// skipped.
	/// </summary>
	private static void TryParseCounterOperation(string text, int start, int end, List<ParsedCounterOperation> result)
	{
		TrimWhitespace(text, ref start, ref end);
		if (start == end || !IsIdentifierStart(text[start]))
			return;

		var identifierEnd = start + 1;
		while (identifierEnd < end && IsIdentifierPart(text[identifierEnd]))
			identifierEnd++;

		// Marks the identifier's end before the cursor moves past spaces and the operator.
		var requestedValueEnd = identifierEnd;
		SkipWhitespace(text, ref identifierEnd, end);
		// A bare name such as "score" has no operator and is dropped.
		if (identifierEnd >= end)
			return;

		CounterOperationType type;
		switch (text[identifierEnd++])
		{
			case '=':
				type = CounterOperationType.Set;
				break;
			case '+':
				// '=' must follow '+' directly, so "+ =" is rejected.
				if (identifierEnd >= end || text[identifierEnd++] != '=')
					return;
				type = CounterOperationType.Add;
				break;
			case '-':
				if (identifierEnd >= end || text[identifierEnd++] != '=')
					return;
				type = CounterOperationType.Subtract;
				break;
			default:
				return;
		}

		SkipWhitespace(text, ref identifierEnd, end);
		var numberStart = identifierEnd;
		// One leading minus is allowed, so "a-=-3" subtracts -3.
		if (identifierEnd < end && text[identifierEnd] == '-')
			identifierEnd++;

		var digitsStart = identifierEnd;
		while (identifierEnd < end && IsDigit(text[identifierEnd]))
			identifierEnd++;
		// No digits, as in "a=-", drops the segment.
		if (identifierEnd == digitsStart)
			return;

		var numberEnd = identifierEnd;
		SkipWhitespace(text, ref identifierEnd, end);
		// Extra text after the number, as in "a=5x" or "a=5 6", drops the segment.
		if (identifierEnd != end)
			return;

		// Values beyond int range, such as "a=99999999999", fail here and are dropped.
		if (!int.TryParse(text.Substring(numberStart, numberEnd - numberStart), out var value))
			return;

		var counter = text.Substring(start, requestedValueEnd - start);
		result.Add(new ParsedCounterOperation(counter, type, value));
	}

	internal static void ApplySliderOperations(string operations, Session session)
	{
		if (string.IsNullOrWhiteSpace(operations) || session == null)
			return;

		if (!SliderCache.TryGetValue(operations, out var parsedOperations))
		{
			parsedOperations = ParseSliderOperations(operations);
			SliderCache[operations] = parsedOperations;
		}

		foreach (var operation in parsedOperations)
		{
			switch (operation.Type)
			{
				case SliderOperationType.Set:
					session.SetSlider(operation.Slider, operation.Value);
					break;
				case SliderOperationType.Add:
					session.SetSlider(operation.Slider, session.GetSlider(operation.Slider) + operation.Value);
					break;
				case SliderOperationType.Subtract:
					session.SetSlider(operation.Slider, session.GetSlider(operation.Slider) - operation.Value);
					break;
				case SliderOperationType.Multiply:
					session.SetSlider(operation.Slider, session.GetSlider(operation.Slider) * operation.Value);
					break;
				case SliderOperationType.Divide:
					// Float arithmetic: dividing by 0 yields infinity or NaN rather than throwing.
					session.SetSlider(operation.Slider, session.GetSlider(operation.Slider) / operation.Value);
					break;
			}
		}
	}

	private static ParsedSliderOperation[] ParseSliderOperations(string operations)
	{
		var results = new List<ParsedSliderOperation>();
		var argStart = 0;

		while (argStart < operations.Length)
		{
			var argEnd = operations.IndexOf(',', argStart);
			if (argEnd < 0)
				argEnd = operations.Length;

			TryParseSliderOperation(operations, argStart, argEnd, results);
			argStart = argEnd + 1;
		}

		return results.ToArray();
	}

	/// <summary>
	/// Same shape as counters, plus '*=' and '/=', but the value is any run of non-space characters
	/// read as a float, so "speed*=1.5" or "x=1e3" parse.
	/// </summary>
	private static void TryParseSliderOperation(string text, int start, int end, List<ParsedSliderOperation> result)
	{
		TrimWhitespace(text, ref start, ref end);
		if (start == end || !IsIdentifierStart(text[start]))
			return;

		var identifierEnd = start + 1;
		while (identifierEnd < end && IsIdentifierPart(text[identifierEnd]))
			identifierEnd++;

		var requestedValueEnd = identifierEnd;
		SkipWhitespace(text, ref identifierEnd, end);
		if (identifierEnd >= end)
			return;

		SliderOperationType type;
		switch (text[identifierEnd++])
		{
			case '=':
				type = SliderOperationType.Set;
				break;
			case '+':
				if (identifierEnd >= end || text[identifierEnd++] != '=')
					return;
				type = SliderOperationType.Add;
				break;
			case '-':
				if (identifierEnd >= end || text[identifierEnd++] != '=')
					return;
				type = SliderOperationType.Subtract;
				break;
			case '*':
				if (identifierEnd >= end || text[identifierEnd++] != '=')
					return;
				type = SliderOperationType.Multiply;
				break;
			case '/':
				if (identifierEnd >= end || text[identifierEnd++] != '=')
					return;
				type = SliderOperationType.Divide;
				break;
			default:
				return;
		}

		SkipWhitespace(text, ref identifierEnd, end);
		var numberStart = identifierEnd;
		while (identifierEnd < end && !char.IsWhiteSpace(text[identifierEnd]))
			identifierEnd++;

		var numberEnd = identifierEnd;
		SkipWhitespace(text, ref identifierEnd, end);
		if (numberStart == numberEnd || identifierEnd != end)
			return;

		// InvariantCulture makes '.' the decimal separator whatever the system locale. A ',' can't
		// appear anyway since it splits segments.
		if (!float.TryParse(text.Substring(numberStart, numberEnd - numberStart), NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
			return;

		var slider = text.Substring(start, requestedValueEnd - start);
		result.Add(new ParsedSliderOperation(slider, type, value));
	}

	internal static void ApplyFlagOperations(string operations, Session session)
	{
		if (string.IsNullOrWhiteSpace(operations) || session == null)
			return;

		if (!FlagCache.TryGetValue(operations, out var parsedOperations))
		{
			parsedOperations = ParseFlagOperations(operations);
			FlagCache[operations] = parsedOperations;
		}

		foreach (var operation in parsedOperations)
		{
			switch (operation.Type)
			{
				case FlagOperationType.SetTrue:
					session.SetFlag(operation.Flag, true);
					break;
				case FlagOperationType.SetFalse:
					session.SetFlag(operation.Flag, false);
					break;
				case FlagOperationType.Toggle:
					session.SetFlag(operation.Flag, !session.GetFlag(operation.Flag));
					break;
			}
		}
	}

	private static ParsedFlagOperation[] ParseFlagOperations(string operations)
	{
		var results = new List<ParsedFlagOperation>();
		var argStart = 0;

		while (argStart < operations.Length)
		{
			var argEnd = operations.IndexOf(',', argStart);
			if (argEnd < 0)
				argEnd = operations.Length;

			TryParseFlagOperation(operations, argStart, argEnd, results);
			argStart = argEnd + 1;
		}

		return results.ToArray();
	}

	/// <summary>
	/// Accepts an identifier alone (set true), with '!' (set false) or with '~' (toggle). "!done"
	/// clears "done". "! done" is dropped because a space can't start a name.
	/// </summary>
	private static void TryParseFlagOperation(string text, int start, int end, List<ParsedFlagOperation> result)
	{
		TrimWhitespace(text, ref start, ref end);
		if (start == end)
			return;

		var type = FlagOperationType.SetTrue;
		if (text[start] == '!')
		{
			type = FlagOperationType.SetFalse;
			start++;
		}
		else if (text[start] == '~')
		{
			type = FlagOperationType.Toggle;
			start++;
		}

		if (start == end || !IsIdentifierStart(text[start]))
			return;

		var identifierEnd = start + 1;
		while (identifierEnd < end && IsIdentifierPart(text[identifierEnd]))
			identifierEnd++;

		var flagEnd = identifierEnd;
		SkipWhitespace(text, ref identifierEnd, end);
		if (identifierEnd != end)
			return;

		var flag = text.Substring(start, flagEnd - start);
		result.Add(new ParsedFlagOperation(flag, type));
	}

	/// <summary>
	/// ASCII letters and '_' only, so non-ASCII names are never accepted.
	/// </summary>
	private static bool IsIdentifierStart(char c)
	{
		return (c is >= 'A' and <= 'Z') || (c is >= 'a' and <= 'z') || c == '_';
	}

	private static bool IsIdentifierPart(char c)
	{
		return IsIdentifierStart(c) || IsDigit(c);
	}

	private static bool IsDigit(char c)
	{
		return c is >= '0' and <= '9';
	}

	/// <summary>
	/// Moves pos forward past whitespace, never beyond end.
	/// </summary>
	private static void SkipWhitespace(string text, ref int pos, int end)
	{
		while (pos < end && char.IsWhiteSpace(text[pos]))
			pos++;
	}

	/// <summary>
	/// Narrows the half-open range [start, end) from both sides. start == end afterwards means a
	/// blank segment.
	/// </summary>
	private static void TrimWhitespace(string text, ref int start, ref int end)
	{
		SkipWhitespace(text, ref start, end);
		while (end > start && char.IsWhiteSpace(text[end - 1]))
			end--;
	}

	/// <summary>
	/// A parsed counter operation stored in the cache and replayed on every apply.
	/// </summary>
	private readonly struct ParsedCounterOperation
	{
		public readonly string Counter;
		public readonly CounterOperationType Type;
		public readonly int Value;

		public ParsedCounterOperation(string counter, CounterOperationType type, int value)
		{
			Counter = counter;
			Type = type;
			Value = value;
		}
	}

	private readonly struct ParsedSliderOperation
	{
		public readonly string Slider;
		public readonly SliderOperationType Type;
		public readonly float Value;

		public ParsedSliderOperation(string slider, SliderOperationType type, float value)
		{
			Slider = slider;
			Type = type;
			Value = value;
		}
	}

	private readonly struct ParsedFlagOperation
	{
		public readonly string Flag;
		public readonly FlagOperationType Type;

		public ParsedFlagOperation(string flag, FlagOperationType type)
		{
			Flag = flag;
			Type = type;
		}
	}

	private enum CounterOperationType : byte
	{
		Set,
		Add,
		Subtract
	}

	private enum FlagOperationType : byte
	{
		SetTrue,
		SetFalse,
		Toggle
	}

	private enum SliderOperationType : byte
	{
		Set,
		Add,
		Subtract,
		Multiply,
		Divide
	}
}
